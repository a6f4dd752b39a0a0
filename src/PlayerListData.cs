/*
 * Writes a given string into the entry's child Text, which Awake finds once.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlayerListData : MonoBehaviour
{
    Text textComp;

    public void Awake()
    {
        textComp = GetComponentInChildren<Text>();
    }

    public void UpdateData(string _data)
    {
        textComp.text = _data;
    }
}
