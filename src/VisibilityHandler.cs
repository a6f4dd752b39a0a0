using System.Collections.Generic;
using UnityEngine;
using Evleren.Ardent.UI;
using Evleren.Core.Data;
using Evleren.Core.Networking;
using Evleren.Ardent.Data;
using UnityEngine.UI;

public class VisibilityHandler : MonoBehaviour
{
    public Dictionary<string, VisibilityStoredData> receivedVisibilityData = new Dictionary<string, VisibilityStoredData>();

    //Gets Set from ViewStateSelectorAR
    public ChosenStageData m_currentStageData { get; private set; }

    public string m_currentMarkerName { get; private set; }



    void Awake()
    {
        if (PlayerNetworkManager.Instance != null)
        { 
            PlayerNetworkManager.Instance.visHandler = this; 
        }
        else
        {
            GMNetworkManager.Instance.visHandler = this;
        }
    }

    /// <summary>
    /// How the class ToggleVisDataClass is added to or updated within the database
    /// Includes Creating, Joining, Updating, and Destroying Markers 
    /// </summary>
    /// <param name="_markerID"></param>
    /// <param name="_incomingStageData"></param>
    public void UpdateRecievedVisibility(string _markerID, ChosenStageData _incomingStageData)
    {
        //If we already have vis data from this marker
        if (receivedVisibilityData.ContainsKey(_markerID))
        {
            //... and we don't already have the currently recieved data
            bool hasData = false;
            //... then, loop through the data to see if we happen to have this particular info
            foreach (ChosenStageData visData in receivedVisibilityData[_markerID].stageVisibilityData)
            {
                //if we do...
                if (visData == _incomingStageData)
                {
                    //Set hasData to true and exit loop
                    hasData = true;
                    break;
                }
            }
            //if we don't have the received data...
            if (!hasData)
            {
                //Add this data to the existing list
                receivedVisibilityData[_markerID].stageVisibilityData.Add(_incomingStageData);
                Debug.LogWarning("Did not have data for incoming visibility information. Creating new entry.");
            }
            //either way, set the current index
            receivedVisibilityData[_markerID].currentStateVisIndex = receivedVisibilityData[_markerID].stageVisibilityData.IndexOf(_incomingStageData);
        }

     
        //this is a completely new piece of data - no Stage has this MarkerID
        else if (!string.IsNullOrEmpty(_markerID))
        {
            VisibilityStoredData newEntry = new VisibilityStoredData
            {
                currentStateVisIndex = 0,
                stageVisibilityData = new List<ChosenStageData> { _incomingStageData },
                viewStateSelector = null
            };

            receivedVisibilityData.Add(_markerID, newEntry);

            receivedVisibilityData[_markerID].currentStateVisIndex = receivedVisibilityData[_markerID].stageVisibilityData.IndexOf(_incomingStageData);
            Debug.LogWarningFormat("No Data stored for this marker: {0}. Creating new data.", _markerID);
        }

        //continuation of above
        if (PlayerData.Instance != null)
        {
            PlayerUIController.Instance.PopulateAvailableViewStatesAR();
            //If PD has a session that can retrieve  the correct marker data
            if (PlayerData.Instance.sessionInit.currentSessionData.GetStageTransform(_markerID) != null)
            {
                //set the stage to visible
                PlayerData.Instance.sessionInit.currentSessionData.GetStageTransform(_markerID).isVisible = true;
            }
        }

        else if (GMData.Instance != null)
        {
            GMUIManager.Instance.PopulateAvailableViewStatesAR();
            //If GMData has a session that can retrieve  the correct marker data
            if (GMData.Instance.sessionInit.currentSessionData.GetStageTransform(_markerID) != null)
            {
                //set the stage to visible
                GMData.Instance.sessionInit.currentSessionData.GetStageTransform(_markerID).isVisible = true;
            }
        }
    }

    /// <summary>
    /// Called from ViewStateSelector receiving new Toggles, or ApproachMarker Toggles
    /// </summary>
    /// <param name="_markerID"></param>
    /// <param name="_data"></param>
    public void ToggleVisData(string _markerID, ChosenStageData _data)
    {
        m_currentStageData = _data;
        m_currentMarkerName = _markerID;

        Debug.LogFormat("Toggling Vis data in PlayerData. MarkerID: {0}", _markerID);

        Session.StageTransform mySessionData = null;

        if (PlayerData.Instance != null)
        {
            mySessionData = PlayerData.Instance.sessionInit.currentSessionData.GetStageTransform(_markerID);
        }

        else
        {
            mySessionData = GMData.Instance.sessionInit.currentSessionData.GetStageTransform(_markerID);
        }

        //Loading in viewselector and toggling visibility
        ViewStateSelector viewStateSelector = null;
        VisibilityStoredData storedData;
        if (receivedVisibilityData.TryGetValue(_markerID, out storedData))
        {
            viewStateSelector = storedData.viewStateSelector;
        }

        if (viewStateSelector == null)
        {
            Debug.LogErrorFormat("Couldn't find ViewStateSelector. It's likely not been seen by the user yet. MarkerID: {0}.", _markerID);
            return;
        }

        ///This has Parent function calls 
        viewStateSelector.ToggleVisData(_data.myState, _data.chosenIndex, _data.interactableIndexes);
        viewStateSelector.gameObject.transform.localRotation = Quaternion.Euler(new Vector3(0f,180f + _data.stateRotation, 0f));

        if (PlayerUIController.Instance != null)
        {
            if (_data.stateInfo != string.Empty)
            {
                PlayerUIController.Instance.DisplayStateText(_data.stateInfo);
            }

            //Display available viewstates
            PlayerUIController.Instance.PopulateAvailableViewStatesAR();
        }
        else
        {
            if (_data.stateInfo != string.Empty)
            {
                GMUIManager.Instance.DisplayStateText(_data.stateInfo);
            }

            GMUIManager.Instance.PopulateAvailableViewStatesAR();
        }

    }

    /// <summary>
    /// Handles what the PlayerData runs at the beginning of each session
    /// Going through and adding data from DB based on default state for each marker
    /// </summary>
    public void InitDefaultData()
    {
        Session data = PlayerData.Instance.sessionInit.currentSessionData;

        foreach (var kvp in data.GetStageTransforms())
        {
            string markerName = kvp.Key;

            for (int i = 0; i < kvp.Value.approachData.Count; i++)
            {
                UpdateRecievedVisibility(markerName, kvp.Value.approachData[i]);
            }

            for (int i = 0; i < kvp.Value.viewData.Count; i++)
            {
                UpdateRecievedVisibility(markerName, kvp.Value.viewData[i]);
            }
        }
    }

    public void ReApplyCurrentViewState()
    {
        if (!string.IsNullOrEmpty(m_currentMarkerName) && m_currentStageData != null)
        {
            ToggleVisData(m_currentMarkerName, m_currentStageData);
        }
    }

    public void RemoveCurrentStoredData()
    {
        m_currentStageData = null;
        m_currentMarkerName = string.Empty;
    }

    /// <summary>
    /// Created to be contained within class above, this class holds currentViewStateIndex and ApproachIndex
    /// </summary>
    public class VisibilityStoredData
    {
        public int currentStateVisIndex;
        public List<ChosenStageData> stageVisibilityData;
        public ViewStateSelector viewStateSelector;
    }
}
