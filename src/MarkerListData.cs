/*
 * Shows prefabName on the entry's child Text. Set prefabName, then call UpdateData after Awake has
 * found the Text.
 */
using UnityEngine;
using UnityEngine.UI;

public class MarkerListData : MonoBehaviour
{
    Text m_buttontext;

    [HideInInspector]
    public string prefabName;

    public void Awake()
    {
        m_buttontext = GetComponentInChildren<Text>();
    }

    public void UpdateData()
    {
        m_buttontext.text = prefabName;
    }
}
