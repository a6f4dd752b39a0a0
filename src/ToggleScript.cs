/*
 * On Start, caches this object's Toggle component and clears the stored toggle states; togg stays
 * null until Start has run.
 */
using Evleren.Ardent.Data;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ToggleScript : MonoBehaviour
{
    Toggle togg;

    public FillDropdownData fillDrop;

    int index;    

    void Start()
    {
        togg = GetComponent<Toggle>();
        CreateToggleData();
    }

    public void SwapToggleOver()
    {
        
    }

    public void ToggleToggle()
    {

    }

    List<bool> storedToggles = new List<bool>();

    void CreateToggleData()
    {
        storedToggles.Clear();
    }

    public void SendToggleData()
    {
        
    }
}
