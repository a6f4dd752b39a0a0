using Evleren.Ardent.Data;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class FillDropdownData : MonoBehaviour
{
    public Dropdown drop;

    VisState m_dropdownVisState;

    List<string> tempDropdownList = new List<string>();
    List<ChosenStageData> m_tempStageData = new List<ChosenStageData>();

    public void InitData()
    {
        drop = GetComponent<Dropdown>();
        tempDropdownList.Clear();
        WaitForDownload();
    }

    void WaitForDownload()
    {
        //We need to wait before we can fill our datasets
        while (GMUIManager.Instance.isDownloadingObject)
        {
        }
        FillDropdownContent();
    }

    void FillDropdownContent()
    {
        //We need to check if any markers exist, and see what prefabs they are used for.
        //So when we create our stage, we need to do so within the scene stage transforms

        //Pretty inefficient way of doing this, but it does avoid the editor messing up.
        tempDropdownList.Clear();

        Session data = GMData.Instance.sessionInit.currentSessionData;

        foreach (var stage in data.GetStageTransforms())
        {
            tempDropdownList.Add(stage.Value.name);
        }

        drop.ClearOptions();
        drop.AddOptions(tempDropdownList);
    }

    public void SelectPrefab()
    {
        if (tempDropdownList.Count == 0)
            InitData();

        string name = tempDropdownList[drop.value];
        Debug.LogFormat("Selecting Stage: {0}", name);
        GMUIManager.Instance.ChangeCurrentSelectedStage(name);
    }

    public void FillDropdownStates(VisState _dropdownVisState)
    {
        if (drop == null)
            drop = GetComponent<Dropdown>();

        tempDropdownList.Clear();

        Session.StageTransform stageTransform = GMData.Instance.currentStageTransform;

        switch (_dropdownVisState)
        {
            case VisState.e_Approach:
                m_tempStageData = stageTransform.approachData;
                break;
            case VisState.e_View:
                m_tempStageData = stageTransform.viewData;
                break;
            case VisState.e_Reveal:
                m_tempStageData = stageTransform.revealData;
                break;
            case VisState.e_Resolve:
                m_tempStageData = stageTransform.resolveData;
                break;
        }

        foreach (var child in m_tempStageData)
        {
            tempDropdownList.Add(child.stateName);
        }

        drop.ClearOptions();
        drop.AddOptions(tempDropdownList);

        if (drop.options.Count <= 0) { GMUIManager.Instance.AVRRButtons[(int)_dropdownVisState].GetComponent<Button>().interactable = false; }
        else { GMUIManager.Instance.AVRRButtons[(int)_dropdownVisState].GetComponent<Button>().interactable = true; }
    }

    public void UpdateViewState()
    {
        if (drop.value >= m_tempStageData.Count)
        {
            Debug.LogWarning("Index out of Range");
            return;
        }

        GMUIManager.Instance.rotateViewer.FitToScreen();

        //The index of our dropdown should match the index of our data
        ChosenStageData data = m_tempStageData[drop.value];

        //We now have our data we need to set that one as active
        if (GMUIManager.Instance.currSelectedPrefab != null)
        {
            GMUIManager.Instance.currSelectedPrefab.GetComponent<ViewStateSelector>().ToggleVisData(data);
        }
        GMUIManager.Instance.currentStageData = data;
    }
}
