/*
 * Runs its setup only once, on the first enable, and sets the flag before walking the GM's player
 * list so later enables skip it.
 */
using Evleren.Ardent.Data;
using UnityEngine;
using UnityEngine.UI;

public class CreatePlayerInfo : MonoBehaviour
{

    public GameObject playerInfoPref;

    bool m_hasMade;

    private void OnEnable()
    {
        if (!m_hasMade)
        {
            CreateInfo();
        }
    }

    private void CreateInfo()
    {
        m_hasMade = true;
        foreach (PlayerVisData data in GMUIManager.Instance.playerData)
        {
            GMData dat = GMData.Instance;
        }
    }

}
