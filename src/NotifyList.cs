/*
 * Two components whose enable and disable callbacks have empty bodies, so adding either to an
 * object changes nothing at runtime.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Evleren.Core.Networking;
using Evleren.Ardent.Data;
using Evleren.Core.FirebaseFriends.Data;

public class NotifyPlayerList : MonoBehaviour
{
    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }
}

public class NotifyServerList : MonoBehaviour
{
    //Called on enable
    private void OnEnable()
    {
    }

    //Called on disable
    private void OnDisable()
    {
    }
}
