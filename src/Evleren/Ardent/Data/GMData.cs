/*
 * Holds the game master's session state as a singleton component. It unpacks the session file
 * through the SessionInitialiser on the same object, waits for any download to finish, and then
 * starts hosting with the network manager's client limit. Stage lookups read the unpacked session
 * data, so InitSessionData must have run first.
 */
using UnityEngine;
using UnityEngine.SceneManagement;


using System.Collections;
using System.Collections.Generic;

using Evleren.Core.Networking;
using Evleren.Ardent.UI;
using WaitForSeconds = UnityEngine.WaitForSeconds;

namespace Evleren.Ardent.Data
{
    public class GMData : MonoBehaviour
    {
        public static GMData Instance;
        [HideInInspector] public SessionInitialiser sessionInit;
        [HideInInspector] public Session.StageTransform currentStageTransform;
        [HideInInspector] public List<ArdentMessage> messageLog = new List<ArdentMessage>();
        public GameObject clientInfoPrefab;
        public List<GameObject> activeMarkerObjects = new List<GameObject>();
        private void Awake()
        {
            if(Instance != null)
            {
                // Only the first instance to awake stays as Instance. A later one removes this
                // component and never fetches a SessionInitialiser.
                DestroyImmediate(this);
                return;
            }
            else
            {
                Instance = this;
            }

            sessionInit = GetComponent<SessionInitialiser>();            
        }

        public IEnumerator InitSessionData()
        {
            sessionInit.sessionName = "SessionData.bin";

            if(!sessionInit.UnpackSessionData())
            {
                // When this runs as a coroutine on this component, it is not resumed after the
                // next yield, so Host is never reached after a failed unpack.
                StopAllCoroutines();
            }
            
            yield return new WaitWhile(() => { return sessionInit.isDownloading == true; });

            GMNetworkManager.Instance.Host(GMNetworkManager.Instance.maxClients);
        }

        public void UpdateCurrentTransformData(string _stageName)
        {
            // Stays null when no stage name matches, because the case-insensitive search in
            // Session returns null.
            currentStageTransform = sessionInit.currentSessionData.GetStageTransformFromStageName(_stageName);
        }

        public List<string> GetCurrentSessionTransforms()
        {
            return sessionInit.currentSessionData.GetStageNames();
        }
    }
}
