using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows dialogue boxes and error messages, each a panel with a title, a message and a close button. A dialogue box's
/// action runs when it is closed; boxes asked for while one is open wait their turn.
/// </summary>
public class ErrorHandler : MonoBehaviour
{
    public static ErrorHandler Instance;

    [Header("Dialogue Box")]
    public GameObject dialogueBox;
    public Text dialogueTitle;
    public Text dialogueMessage;
    public Button dialogueCloseButton;

    [Header("Error Message")]
    public GameObject errorBox;
    public Text errorTitle;
    public Text errorMessage;
    public Button errorCloseButton;

    private Action m_onClose;
    private Queue<Action> m_waitingBoxes = new Queue<Action>();

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
        dialogueCloseButton.onClick.AddListener(CloseDialogueBox);
        errorCloseButton.onClick.AddListener(CloseErrorMessage);
    }

    /// <summary>Shows a dialogue box; the action runs when it is closed.</summary>
    public void DisplayDialogueBox(string _title, string _message, Action _onClose = null)
    {
        if (dialogueBox.activeSelf)
        {
            m_waitingBoxes.Enqueue(() => DisplayDialogueBox(_title, _message, _onClose));
            return;
        }
        dialogueTitle.text = _title;
        dialogueMessage.text = _message;
        m_onClose = _onClose;
        dialogueBox.SetActive(true);
    }

    /// <summary>Closes the dialogue box, runs its action, then shows the next waiting box.</summary>
    public void CloseDialogueBox()
    {
        Action onClose = m_onClose;
        m_onClose = null;
        dialogueBox.SetActive(false);
        if (onClose != null)
        {
            onClose();
        }
        if (!dialogueBox.activeSelf && m_waitingBoxes.Count > 0)
        {
            m_waitingBoxes.Dequeue()();
        }
    }

    /// <summary>Shows an error message.</summary>
    public void DisplayErrorMessage(string _title, string _message)
    {
        Debug.LogWarningFormat("{0}: {1}", _title, _message);
        errorTitle.text = _title;
        errorMessage.text = _message;
        errorBox.SetActive(true);
    }

    /// <summary>Closes the error message.</summary>
    public void CloseErrorMessage()
    {
        errorBox.SetActive(false);
    }
}
