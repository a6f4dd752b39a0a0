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
    } 
}
