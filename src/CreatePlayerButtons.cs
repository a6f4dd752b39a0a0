/*
 * Rebuilds one visibility holder per player under this transform. Start builds them once, and each
 * CreateVis call first destroys the holders it recorded, so repeated calls never stack duplicates.
 */
using Evleren.Ardent.Data;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CreatePlayerButtons : MonoBehaviour
{
    public GameObject playerVisibilityPrefab;

    public List<GameObject> instantiatedVisData = new List<GameObject>();

    private void Start()
    {
        CreateVis();
    }

    public void CreateVis()
    {
        // Only holders recorded in this list are removed; other children of this transform are
        // kept.
        foreach (GameObject vis in instantiatedVisData)
        {
            Destroy(vis);
        }
        instantiatedVisData.Clear();

        // One holder per player of the GM's session, offering the current stage's reveal states filtered by the selected tags.
        Session.StageTransform stage = GMData.Instance.currentStageTransform ?? GMData.Instance.sessionInit.currentSessionData.GetFirstStageTransform();
        foreach (PlayerVisData player in GMUIManager.Instance.playerData)
        {
            PlayerVisibilityHolder holder = Instantiate(playerVisibilityPrefab, transform).GetComponent<PlayerVisibilityHolder>();
            holder.UpdateInfo(player);
            // With no current stage set, every holder lists reveal states from the session's first
            // stage.
            holder.UpdateDropdown(stage.revealData, GMUIManager.Instance.selectedTagFilters);
            instantiatedVisData.Add(holder.gameObject);
        }
    } 
}
