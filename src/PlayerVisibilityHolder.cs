/*
 * Lets the GM send one player a reveal state for the current stage. UpdateInfo stores the player
 * and shows their name and IP. UpdateDropdown fills the dropdown with the reveal states that pass
 * the tag filter, and keeps a matching list so a dropdown index maps straight to its state.
 * SendUpdatePacket reads that index, looks up the marker for the current stage's prefab and sends
 * the state to the player's IP.
 */
using Evleren.Ardent.Data;
using Evleren.Core.Networking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PlayerVisData
{
    public string playerName;
    public string IP;
    public byte ID;

    public PlayerVisData()
    {

    }
};

public class PlayerVisibilityHolder : MonoBehaviour
{
    public PlayerVisData playerVis = new PlayerVisData();

    public Text displayText;
    public Dropdown drop;
    public ScrollRect scrollContent;

    List<ChosenStageData> myRevealData = new List<ChosenStageData>();

    private void OnEnable()
    {
        
    }

    public void UpdateInfo(PlayerVisData _myVis)
    {
        // Keeps the caller's object rather than a copy, so later changes to it show up when
        // sending.
        playerVis = _myVis;

        displayText.text = string.Format("Player:{0}\nIP:{1}", playerVis.playerName, playerVis.IP);
    }

    public void UpdateDropdown(List<ChosenStageData> _revealData, List<Tag> _tagFilterList)
    {
        myRevealData = new List<ChosenStageData>();

        List<string> dropDataNames = new List<string>();

        foreach (ChosenStageData data in _revealData)
        {
            bool foundTag = false;

            //If we have tags in which to filter the allow reveal members for a certain tag
            if (_tagFilterList.Count > 0)
            {
                // A state is kept if any of its tags equals any filter tag; for example, filters
                // {A} and tags {B, A} keep it. With no filters, every state is kept.
                foreach (Tag dataTag in data.tags)
                {
                    foreach (Tag tagFilter in _tagFilterList)
                    {
                        if (tagFilter.Equals(dataTag))
                        {
                            foundTag = true;
                            break;
                        }
                    }
                    if (foundTag)
                    {
                        break;
                    }
                }
                if (!foundTag)
                {
                    continue;
                }
            }
            // Name and state are added together so dropdown option i and myRevealData[i] always
            // refer to the same state.
            dropDataNames.Add(data.stateName);
            myRevealData.Add(data);
        }

        drop.ClearOptions();
        drop.AddOptions(dropDataNames);

        scrollContent.content.GetComponent<SetContentSize>().ResizeDelay(0.1f); // Update scroll display
    }

    public void SendUpdatePacket()
    {
        //Needs:
        //IP so we know who to update
        //MarkerName
        //Index of the child to show
        ChosenStageData data = myRevealData[drop.value];

        string marker = GMData.Instance.sessionInit.currentSessionData.GetMarkerNameFromPrefab(GMData.Instance.currentStageTransform.prefabUsed);

        Debug.LogFormat("Sending Updata packet to all players. Marker ID Sent: {0}. State Name: {1}. Sending State: {2}.",
    marker, data.stateName, data.myState);

        // The IP picks which player receives the update.
        GMNetworkManager.Instance.SendVisibilityUpdate(playerVis.IP, marker, data);
    }
}
