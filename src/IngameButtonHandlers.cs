/*
 * Handlers for the in-game home and option buttons. Both have empty bodies, so pressing either
 * button has no effect.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Evleren.Core;
using Evleren.Core.Networking;
using Evleren.Core.FirebaseFriends.Data;

public class IngameButtonHandlers : MonoBehaviour
{
    public void OnHomeButtonPressed()
    {

    }

    public void OnOptionButtonPressed()
    {

    }
}
