/*
 * Copies the session's isDownloading flag into this object's active state on each fixed step,
 * reading the GM data when present and the player data otherwise.
 */
using Evleren.Ardent.Data;
using UnityEngine;
using UnityEngine.UI;

public class GMLoadingScreen : MonoBehaviour
{

    bool m_isDownloading = false;

    private void FixedUpdate()
    {
        if (GMData.Instance != null)
        {
            gameObject.SetActive(GMData.Instance.sessionInit.isDownloading);
        }
        else if (Evleren.Core.Data.PlayerData.Instance != null)
        {
            gameObject.SetActive(Evleren.Core.Data.PlayerData.Instance.sessionInit.isDownloading);
        }
        
    }
}
