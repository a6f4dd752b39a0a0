using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Evleren.Ardent.UI;
using Evleren.Core.Networking;

/// <summary>
/// Base of the GM's and the player's UI for the AR view: lists the states received for the marker in view (tapping one
/// applies it) and shows a state's info text.
/// </summary>
public class UIController : MonoBehaviour
{
    [Header("AR View")]
    public CameraZoom cameraZoom;
    public RotateModelViewer rotateViewer;
    /// <summary>The state chosen in the GM's dropdowns (sent by GMUIManager.SendUpdatePacket).</summary>
    public ChosenStageData currentStageData;
    /// <summary>Parent of the state buttons.</summary>
    public Transform viewStateList;
    public GameObject viewStateButtonPrefab;
    public Text stateInfoText;

    private List<GameObject> m_viewStateButtons = new List<GameObject>();

    /// <summary>Rebuilds one button per state received for the marker in view; the state shown now is not tappable.</summary>
    public virtual void PopulateAvailableViewStatesAR()
    {
        foreach (GameObject button in m_viewStateButtons)
        {
            Destroy(button);
        }
        m_viewStateButtons.Clear();

        VisibilityHandler visHandler = PlayerNetworkManager.Instance != null ? PlayerNetworkManager.Instance.visHandler
            : GMNetworkManager.Instance != null ? GMNetworkManager.Instance.visHandler : null;
        VisibilityHandler.VisibilityStoredData storedData;
        if (visHandler == null || viewStateList == null || string.IsNullOrEmpty(visHandler.m_currentMarkerName)
            || !visHandler.receivedVisibilityData.TryGetValue(visHandler.m_currentMarkerName, out storedData))
        {
            return;
        }

        string markerName = visHandler.m_currentMarkerName;
        foreach (ChosenStageData state in storedData.stageVisibilityData)
        {
            Button button = Instantiate(viewStateButtonPrefab, viewStateList).GetComponent<Button>();
            button.GetComponentInChildren<Text>().text = state.stateName;
            button.interactable = state != visHandler.m_currentStageData;
            button.onClick.AddListener(() => visHandler.ToggleVisData(markerName, state));
            m_viewStateButtons.Add(button.gameObject);
        }

        SetContentSize contentSize = viewStateList.GetComponent<SetContentSize>();
        if (contentSize != null)
        {
            contentSize.ResizeDelay();
        }
    }

    /// <summary>Shows a state's info text.</summary>
    public void DisplayStateText(string _stateInfo)
    {
        stateInfoText.text = string.IsNullOrEmpty(_stateInfo) ? "No existing text for this state" : _stateInfo;
        stateInfoText.gameObject.SetActive(true);
    }
}
