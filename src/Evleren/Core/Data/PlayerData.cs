/*
 * Holds the player's session state as a singleton. It takes the selected character from
 * AppManager, unpacks the session data, waits for any download, and then enables Vuforia. It also
 * sends the character to the game master through the player network manager.
 */
using UnityEngine;


using System.Collections;
using System.Collections.Generic;

using Session = global::Session;
using Evleren.Core.Networking;

namespace Evleren.Core.Data
{
    public class PlayerData : MonoBehaviour
    {
        public static PlayerData Instance;
        public SessionInitialiser sessionInit;
        public List<ArdentMessage> messageLog = new List<ArdentMessage>();
        public List<GameObject> activeMarkerObjects = new List<GameObject>();
        public GameObject hostInfoPrefab;
        [HideInInspector] public List<PlayerCharacter> partyCharacters = new List<PlayerCharacter>();
        public CharacterDownloader charDownload { get; private set; }
        public PlayerCharacter myCharacter { get; set; }

        private void Awake()
        {
            if(Instance != null)
            {
                // A later instance removes only this component and returns, leaving the first one
                // as Instance.
                DestroyImmediate(this);
                return;
            }
            else
            {
                Instance = this;
            }

            sessionInit = GetComponent<SessionInitialiser>();
            charDownload = GetComponent<CharacterDownloader>();

            // AppManager.Instance must already exist when this Awake runs.
            myCharacter = AppManager.Instance.mySelectedChar;
        }

        public IEnumerator InitSessionData()
        {
            sessionInit.UnpackSessionData();
            
            yield return new WaitWhile(() => { return sessionInit.isDownloading == true; });
            
            Vuforia.VuforiaBehaviour.Instance.enabled = true;
        }

        public void SendCharToGM()
        {
            // Nothing is sent when no character is selected or the character names no asset
            // bundle.
            if(myCharacter != null && !string.IsNullOrEmpty(myCharacter.assetBundleName))
            {
                PlayerNetworkManager.Instance.SendCharacter(myCharacter);
            }
        }
    }
}
