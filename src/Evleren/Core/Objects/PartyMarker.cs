/*
 * Shows the player's party on an AR image target. When the tracker reports the target found,
 * character prefabs are loaded from asset bundles, taken from the object pool and laid out in a
 * row under one holder object parented to the marker. When it is lost, a coroutine returns them to
 * the pool after one second, and a find inside that second cancels it and keeps the current party.
 * If a prefab cannot be loaded, the party's asset bundles are downloaded with tracking turned off
 * and loading is tried again. m_characterPrefabs and m_instancedCharacters are kept in the same
 * order, so each instance can be returned to its own prefab's pool.
 */
using Evleren.Ardent.Data;
using Evleren.Ardent.UI;
using Evleren.Core.Data;
using Evleren.Core.Networking;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using Vuforia;

namespace Evleren.Core.Objects
{
    public class PartyMarker : MonoBehaviour, ITrackableEventHandler
    {
        TrackableBehaviour m_trackableBehaviour;

        Vector3 m_originalScale;

        [HideInInspector]
        public float scalar = 0.2f;

        [HideInInspector]
        public float playerOffset = 0.5f;

        ViewStateSelector m_viewData;

        /// <summary>
        /// Handle of the running delayed-removal coroutine; non-null means the party is still shown
        /// but due to be removed, and OnTrackingFound uses it to cancel instead of rebuilding.
        /// </summary>
        Coroutine m_poolerDelay;

        public string markerName { get; private set; }

        /// <summary>
        /// One loaded prefab per party character, in the order of PlayerData's party list; index i
        /// matches index i of m_instancedCharacters.
        /// </summary>
        private List<GameObject> m_characterPrefabs = new List<GameObject>();

        /// <summary>
        /// Pooled instances currently placed; empty means no party is shown, which lets
        /// OnTrackingFound build one.
        /// </summary>
        private List<GameObject> m_instancedCharacters = new List<GameObject>();

        private GameObject m_PartyRef;

        private GameObject m_partyHolder
        {
            // Creates the holder on first use, or again after it is destroyed, and parents it to
            // this marker; the assignment goes through the setter so m_PartyRef is set before
            // SetParent reads it.
            get {
                if(m_PartyRef == null)
                {
                    m_partyHolder = new GameObject() { name = "PartyHolder" };
                    m_PartyRef.transform.SetParent(this.transform);
                }
                return m_PartyRef;
            }
            set { m_PartyRef = value; }
        }

        void Awake()
        {
            m_trackableBehaviour = GetComponent<TrackableBehaviour>();
            // Registration makes Vuforia call OnTrackableStateChanged for this target, which needs
            // a TrackableBehaviour on the same GameObject.
            m_trackableBehaviour.RegisterTrackableEventHandler(this);
            markerName = m_trackableBehaviour.TrackableName;
        }

        public void OnTrackableStateChanged(
                                        TrackableBehaviour.Status previousStatus,
                                        TrackableBehaviour.Status newStatus)
        {
            // Only DETECTED and TRACKED count as found; any other status starts the delayed
            // removal.
            if (newStatus == TrackableBehaviour.Status.DETECTED ||
                newStatus == TrackableBehaviour.Status.TRACKED)
            {
                OnTrackingFound();
            }
            else
            {
                OnTrackingLost();
            }
        }

        private void OnTrackingFound()
        {
            // With an empty party nothing is shown, and a pending removal is not cancelled either.
            if (PlayerData.Instance.partyCharacters.Count == 0)
            {
                return;
            }

            // Lost less than a second ago: cancelling the delay keeps the characters already
            // placed, so nothing is rebuilt.
            if (m_poolerDelay != null)
            {
                StopCoroutine(m_poolerDelay);
                m_poolerDelay = null;
                return;
            }

            // Found again while still shown (DETECTED, then TRACKED): the party is kept.
            if (m_instancedCharacters.Count > 0) return;

            Debug.LogFormat("FOUND Trackable with name {0}", m_trackableBehaviour.TrackableName);

            // Prefabs are reloaded on first show or when the network manager flags a changed
            // party.
            if (m_characterPrefabs.Count == 0 || PlayerNetworkManager.Instance.refreshParty)
            {
                InitPrefabs();
            }

            // Registered as active here and unregistered in DelayCoroutine.
            PlayerData.Instance.activeMarkerObjects.Add(m_partyHolder);

            PlayerUIController.Instance.cameraZoom.ResetData();

            InstantiateAndOffset();
        }

        public void ClearPartyData()
        {
            InitPrefabs();
        }

        /// <summary>
        /// Returns any placed characters, then reloads prefabs for the whole party. It stops at the
        /// first prefab that cannot be loaded, leaving the list partly filled, and starts the
        /// bundle download, which calls back in here on success.
        /// </summary>
        private void InitPrefabs()
        {
            if (PlayerData.Instance.partyCharacters.Count == 0)
            {
                return;
            }
            ///Replacing other currently used party characters, the placed ones go back to their pools
            ReturnInstancedCharacters();
            m_characterPrefabs.Clear();
            foreach (var charData in PlayerData.Instance.partyCharacters)
            {
                GameObject charPrefab = null;
                // charPrefab is non-null at the check below only if LoadObject runs the callback
                // before it returns.
                AssetBundleHandler.Instance.LoadObject(charData.prefabName, toReturn => { charPrefab = toReturn; });

                if (charPrefab != null)
                {
                    m_characterPrefabs.Add(charPrefab);
                }

                else
                {
                    Debug.LogWarningFormat("Failed to load given party character: {0}", charData.characterName);
                    StartCoroutine(GatherPartyAssetBundles());
                    return;
                }
            }

            // Resets the holder to the marker's origin with no rotation and uniform scale scalar,
            // so character positions are measured from the marker's centre.
            m_partyHolder.transform.SetParent(this.transform);
            m_partyHolder.transform.rotation = Quaternion.identity;
            m_partyHolder.transform.localPosition = Vector3.zero;
            m_partyHolder.transform.localScale = new Vector3(scalar, scalar, scalar);

            // Cleared only once every prefab has loaded, so a failed load leaves the refresh
            // pending.
            PlayerNetworkManager.Instance.refreshParty = false;
        }

        private IEnumerator GatherPartyAssetBundles()
        {
            Debug.Log("Downloading Player Character Asset Bundles");
            // Tracking is off during the download so no found or lost events arrive while prefabs
            // are missing; it is turned back on whether or not the download succeeds.
            VuforiaBehaviour.Instance.enabled = false;

            List<string> assetBundlesNeeded = new List<string>();
            // Characters can share a bundle, so each bundle name is requested once.
            foreach (PlayerCharacter character in PlayerData.Instance.partyCharacters)
            {
                if (!assetBundlesNeeded.Contains(character.assetBundleName))
                    assetBundlesNeeded.Add(character.assetBundleName);
            }

            bool isDownloading = true;
            bool hasFailed = false;

            StartCoroutine(DownloadAsset.Instance.DownloadGetDatabaseMultiple(assetBundlesNeeded, () =>
            {
                Debug.LogFormat("Downloaded {0} Assetbundles", assetBundlesNeeded.Count);

                isDownloading = false;
                return;
            },
                            assetName =>
                            {
                                ErrorHandler.Instance.DisplayErrorMessage("Asset Bundle Download Failure",
                                    $"Failed to download Asset Bundles. Bundle File: {assetName}");
                                hasFailed = true;
                                isDownloading = false;
                                return;
                            }));

            // The callbacks only set flags; this polls them each frame until one of them has run.
            yield return new WaitWhile(() => isDownloading == true);

            VuforiaBehaviour.Instance.enabled = true;
            // After a failure the party waits for the marker's next find, which tries again.
            if (!hasFailed)
            {
                InitPrefabs();
            }
        }

        private void InstantiateAndOffset()
        {
            // Characters alternate right and left of centre, moving outward; even counts use i+1
            // instead of i. With playerOffset 0.5 and three prefabs the x positions are 0, -0.5,
            // 1.0; with two they are 0.5, -1.0.
            int offsetMult = 1;
            //if odd set to zero
            int evenCountOffset = m_characterPrefabs.Count % 2 == 0 ? 1 : 0;
            //Just Instance, No mask. That is already baked in.
            for (int i = 0; i < m_characterPrefabs.Count; i++)
            {
                // Instances are taken in prefab order, which ReturnInstancedCharacters relies on
                // to pair them by index.
                GameObject tempInst = AppManager.Instance.objectPooler.GetPrefabInstance(m_characterPrefabs[i], false);
                m_instancedCharacters.Add(tempInst);
                tempInst.transform.SetParent(m_partyHolder.transform, true);
                tempInst.transform.localPosition = new Vector3((playerOffset) * (i + evenCountOffset) * offsetMult, 0f, 0f);
                // World rotation of 180 degrees about Y, set regardless of the marker's
                // orientation.
                tempInst.transform.rotation = Quaternion.Euler(new Vector3(0, 180f, 0));
                offsetMult *= -1;
                tempInst.transform.localScale = Vector3.one;
            };
        }

        void OnTrackingLost()
        {
            // Restarting on repeated lost events keeps one pending removal and times the second
            // from the latest loss.
            if (m_poolerDelay != null)
            {
                StopCoroutine(m_poolerDelay);
            }

            m_poolerDelay = StartCoroutine(DelayCoroutine());
        }

        private void ReturnInstancedCharacters()
        {
            //Clear instantiated list in PartyMarker object
            if (m_instancedCharacters.Count > 0)
            {
                //Go through Instatiated List, searching each index for the matching character model
                for (int i = 0; i < m_characterPrefabs.Count; i++)
                {
                    //Return Instanced gameobject to it's respective prefab's pool
                    AppManager.Instance.objectPooler.ReturnToPool(m_characterPrefabs[i], m_instancedCharacters[i]);
                }
                m_instancedCharacters.Clear();
            }
        }

        private IEnumerator DelayCoroutine()
        {
            // Grace period: a find within this second stops the coroutine before anything is
            // removed.
            yield return new WaitForSeconds(1f);

            ReturnInstancedCharacters();

            if (PlayerData.Instance.activeMarkerObjects.Contains(m_partyHolder))
            {
                PlayerData.Instance.activeMarkerObjects.Remove(m_partyHolder);
            }

            Debug.LogFormat("LOST Trackable with name {0}", m_trackableBehaviour.TrackableName);

            // Clearing the handle marks that no removal is pending, so the next find rebuilds the
            // party.
            if (m_poolerDelay != null)
            {
                m_poolerDelay = null;
            }
        }
    }
}
