/*
 * Keeps a reference to the reveal states passed to UpdateDropdown; the caller's list is shared,
 * not copied.
 */
using Evleren.Ardent.Data;
using Evleren.Core.Networking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ViewabelStateButton : MonoBehaviour
{
    List<ChosenStageData> myRevealData = new List<ChosenStageData>();

    public void UpdateDropdown(List<ChosenStageData> _revealData)
    {
        myRevealData = _revealData;
    }   
}
