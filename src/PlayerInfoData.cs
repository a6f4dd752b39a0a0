using Evleren.Core.Data;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PlayerInfoData : MonoBehaviour
{
    public Text txt;
    public Dropdown drop;

    [HideInInspector]
    public GameObject myMarker;

    public PlayerVisData myVis;

    List<string> tempDropdownList = new List<string>();

    public void UpdateInfo()
    {
        txt.text = "Name: " + myVis.playerName + '\n' + "IP: " + myVis.IP + '\n' + "ID: " + myVis.ID;

        CreateDropDownData();
    }

    private void CreateDropDownData()
    {
        //In order to create a dropdown, we need to find our session data
        tempDropdownList.Clear();

        //Find it's childs
        int childCount = myMarker.transform.childCount;

        drop.ClearOptions();

        //Add each name to our list
        for (int i = 0; i < childCount; i++)
        {
            tempDropdownList.Add(myMarker.transform.GetChild(i).name);
        }

        //Fill our drop down with this data
        drop.AddOptions(tempDropdownList);
    }

    public void SendPacketUpdate()
    {
        Debug.Log("Updating Player State: " + myMarker.name + ". Child to be toggled is child: " + drop.value
            );
    }
}
