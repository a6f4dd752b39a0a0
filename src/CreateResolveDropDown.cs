using Evleren.Ardent.Data;
using Evleren.Core.Data;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CreateResolveDropDown : MonoBehaviour
{
    public Dropdown drop;

    List<string> tempStringList = new List<string>();

    private void OnEnable()
    {
        UpdateObject();
    }

    public void UpdateObject()
    {
        Debug.Log("Updating Resolve");
        //The UI Manager will contain the variable assigned by the UI buttons.
        GameObject curr = GMUIManager.Instance.currSelectedPrefab;

        //Clear our data
        drop.ClearOptions();

        tempStringList.Clear();

        //For each child in our container put it's name into a string.
        for (int i = 0, length = curr.transform.childCount; i < length; i++)
        {
            string name = curr.transform.GetChild(i).name;
            tempStringList.Add(name);
        }

        //Have the dropdown list read our data.
        drop.AddOptions(tempStringList);
    }

    //So once we want to send out an update we need to determine what we need to.
    //So we need to determine what prefab is in this dropdown and toggle whatever value
    //We have in the resolve drop down
    public void SendUpdatePacket()
    {
        int index = 0;

        GameObject curr = GMUIManager.Instance.currSelectedPrefab;

        //For each child
        for (int i = 0, length = curr.transform.childCount; i < length; i++)
        {
            //Get it's name
            string name = curr.transform.GetChild(i).name;

            //If it's the same as the name chosen within this dropdown
            if (string.Equals(drop.options[drop.value].text, name))
            {
                //We now have the index of our child. This will allow us to determine what prefab has been selected
                index = i;
                break;
            }
        }

        string marker = GMData.Instance.sessionInit.currentSessionData.GetMarkerNameFromPrefab(GMUIManager.Instance.currSelectedPrefab.gameObject.name);

        Debug.LogFormat("Sending Resolve: Marker name: {0}. Child to toggle: {1}. Vis status: {2}.",
            marker, index, true);
    }
}
