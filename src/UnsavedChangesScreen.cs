using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The creation kit's "unsaved changes" panel (this GameObject): Discard drops the edits and runs the navigation that was
/// held back, Cancel keeps the edits and stays.
/// </summary>
public class UnsavedChangesScreen : MonoBehaviour
{
    public Button discardButton;
    public Button cancelButton;
    /// <summary>Whose unsaved flags Discard clears.</summary>
    public CampaignManager campaignManager;

    private List<Action> m_discardActions = new List<Action>();

    void Awake()
    {
        discardButton.onClick.AddListener(Discard);
        cancelButton.onClick.AddListener(Cancel);
    }

    /// <summary>Holds the actions to run if the edits are discarded.</summary>
    public void GiveDiscardActions(List<Action> _actions)
    {
        m_discardActions = new List<Action>(_actions);
    }

    /// <summary>Drops the edits, closes, then runs the held actions.</summary>
    public void Discard()
    {
        List<Action> actions = m_discardActions;
        m_discardActions = new List<Action>();
        gameObject.SetActive(false);
        if (campaignManager != null)
        {
            campaignManager.encounterUnsaved = false;
            campaignManager.sessionUnsaved = false;
            campaignManager.campaignUnsaved = false;
        }
        actions.ForEach(_action => _action());
    }

    /// <summary>Keeps the edits and closes.</summary>
    public void Cancel()
    {
        m_discardActions.Clear();
        gameObject.SetActive(false);
    }
}
