/*
 * Shows a stage's 3D object on a recognized marker, for both player and GM. Vuforia status changes
 * arrive through OnTrackableStateChanged and are routed to found or lost handling. On a find, the
 * stage transform is looked up by marker name. If the stage is visible, a pooled instance is
 * attached to the marker, its ViewStateSelector is handed to the shared VisibilityHandler, the
 * current state is applied and the instance is scaled. A loss starts a one-second delay before the
 * instance goes back to the pool; a find inside that second cancels the delay and keeps the
 * instance. PlayerData.Instance being non-null selects the player path, otherwise the GM path.
 */
using UnityEngine;
using Vuforia;
using Evleren.Core.Data;
using Evleren.Core.Networking;
using Evleren.Ardent.UI;
using Evleren.Ardent.Data;
using System.Collections;

namespace Evleren.Core.Objects
{
    public class Marker : MonoBehaviour, ITrackableEventHandler
    {
        #region Serialized variables
        [SerializeField] private GameObject loadedPrefab;                   //The loaded in asset bundle prefab that is being retrieved the first search for it
        #endregion

        private GameObject m_markerObjectInst;			                    //Instance of the object that should be displayed using the given marker.
        private TrackableBehaviour m_trackableBehaviour;		            //Vuforia's marker behaviour object. Used to determine what is happening with the given object: found, lost, etc.  
        private Vector3 m_originalScale;                                    //Stored scale of the stage object eventually passed into the stage's viewstateselector for it to handle.
        /// <summary>
        /// Cached on the first find; each find registers it once the marker has visibility data.
        /// </summary>
        private ViewStateSelector m_viewData;                               //Instance of the selector pulled off the instance when found.
        private Coroutine m_poolerDelay;                                    //Delay in case marker is found again while trying to remove the object.

        /// <summary>
        /// The string name of the given marker,
        /// </summary>
        public string markerName { get; private set; }			
    	
    	/// <summary>
    	/// Adds a handler to the target that was specfied on marker initialization
    	/// </summary>
        void Awake()
        {
            // A TrackableBehaviour on the same GameObject is required. Its TrackableName becomes
            // the key into session and visibility data.
            m_trackableBehaviour = GetComponent<TrackableBehaviour>();
            m_trackableBehaviour.RegisterTrackableEventHandler(this);
            markerName = m_trackableBehaviour.TrackableName;
        }

        #region ITrackableEventHandler Implementation
        /// <summary>
        /// Implmentation of the Vuforia Marker isTracking implementations, throwing into the correct function per status
        /// </summary>
        /// <param name="previousStatus"></param>
        /// <param name="newStatus"></param>
        public void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus)
        {
            // Only DETECTED and TRACKED count as found; every other status, including extended
            // tracking, is handled as lost.
            switch (newStatus)
            {
                case TrackableBehaviour.Status.DETECTED:
                case TrackableBehaviour.Status.TRACKED:
                    OnTrackingFound();
                    break;
                default:
                    OnTrackingLost();
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Vuforia's OnTrackingFound Implementation, enters with a tracking ID, and we get the prefab instance based on the tracking ID's string name, placing
        /// it into the Stage object's OnTrackingFound.
        /// The OnTracking Lost will return it to the pool, based on it's resourcePath and current unique instanceID.
        /// </summary>
        private void OnTrackingFound()
        {
            // Found again within the removal delay: the pending removal is cancelled and the
            // existing instance is kept without repeating setup.
            if(m_poolerDelay != null)
            {
                StopCoroutine(m_poolerDelay);
                m_poolerDelay = null;
                return;
            }
            // Found again while still shown (DETECTED, then TRACKED): the instance is kept.
            if (m_markerObjectInst != null) return;
            Debug.LogFormat("FOUND Trackable with name {0}", m_trackableBehaviour.TrackableName);

            Session.StageTransform _myTransform = null;
            if (PlayerData.Instance != null)
            {
                _myTransform = PlayerData.Instance.sessionInit.currentSessionData.GetStageTransform(markerName);
            }
            else
            {
                _myTransform = GMData.Instance.sessionInit.currentSessionData.GetStageTransform(markerName);
            }
            if(_myTransform == null)
            {
                Debug.LogWarningFormat("Current session doesn't have information using given marker. Marker used: {0}.", markerName);
                // OnTrackingLost returns at once here, because nothing has been spawned.
                OnTrackingLost();
                return;
            }

            //If visibility state has been set to active for this stage, retrieve it from pooler or AB manager.
            if(!_myTransform.isVisible)
            {
                // The stage stays hidden until a visibility update from the host sets isVisible.
                Debug.Log("Stage transform is not set to visible");
                return;
            }

            // The loaded prefab is cached per marker and registered once in the pooler's
            // prefabReferences under prefabUsed.
            if(loadedPrefab == null)
            {
                AssetBundleHandler.Instance.LoadObject(_myTransform.prefabUsed, (toReturn) =>
                {
                    loadedPrefab = toReturn;
                });
                if (!AppManager.Instance.objectPooler.prefabReferences.ContainsKey(_myTransform.prefabUsed))
                    AppManager.Instance.objectPooler.prefabReferences.Add(_myTransform.prefabUsed, loadedPrefab);
                m_markerObjectInst = AppManager.Instance.objectPooler.GetPrefabInstance(loadedPrefab, false);
            }
            else
            {
                m_markerObjectInst = AppManager.Instance.objectPooler.GetPrefabInstance(loadedPrefab, false);
            }

            //Setting to marker
            m_markerObjectInst.transform.SetParent(gameObject.transform, true);
            // Parented to the marker, then moved to its local origin so the object sits centred on
            // the marker.
            m_markerObjectInst.transform.localPosition = Vector3.zero;

            VisibilityHandler _visHandler = null;

            //Setting visibility states if we have just pulled an offline object, regardless of if we are GM or player
            if (PlayerNetworkManager.Instance != null)
            {
                // A player manager's handler is used when one exists, otherwise the GM manager's.
                _visHandler = PlayerNetworkManager.Instance.visHandler;
            }
            else if(GMData.Instance != null)
            {
                _visHandler = GMNetworkManager.Instance.visHandler;
            }

            if (m_viewData == null)
            {
                m_viewData = m_markerObjectInst.GetComponent<ViewStateSelector>();
                if(m_viewData == null)
                {
                    Debug.LogErrorFormat("Unable to get ViewStateSelector from game object. Attempted Object: {0}. Marker Name: {1}", m_markerObjectInst.name, markerName);
                    return;
                }
            }

            //If we don't have a marker stored, it means that a GM hasn't sent a state associated with the marker yet, so we have nothing to toggle
            if (_visHandler.receivedVisibilityData.ContainsKey(markerName))
            {
                // Registering the selector lets later network updates toggle this stage at once
                // (see ClientOnVisibilityUpdateData); a first find may have come before any data.
                _visHandler.receivedVisibilityData[markerName].viewStateSelector = m_viewData;

                VisibilityHandler.VisibilityStoredData _visStorage = _visHandler.receivedVisibilityData[markerName];
                // The current state is the stored entry at currentStateVisIndex.
                ChosenStageData _recievedVisData = _visStorage.stageVisibilityData[_visStorage.currentStateVisIndex];
                _visHandler.ToggleVisData(markerName, _recievedVisData);
            }

            //Assigning object instance to stage references, populating the ar view stage creator
            if (PlayerData.Instance != null) 
            {
                // Added so the active-object list matches what is on screen; DelayCoroutine
                // removes it on loss.
                PlayerData.Instance.activeMarkerObjects.Add(m_markerObjectInst);     
                PlayerUIController.Instance.cameraZoom.ResetData();
            } 
            else
            { 
                GMData.Instance.activeMarkerObjects.Add(m_markerObjectInst);
                GMUIManager.Instance.cameraZoom.ResetData();
            }

            //Scale the marker object
            float _scaleParam;
            // The approach state gives a uniform scale of 0.1, any other play state gives 0.2.
            if (m_viewData.playModeSelectedState == VisState.e_Approach)
            {
                _scaleParam = 0.1f;
            }
            else
            {
                _scaleParam = 0.2f;
            }

            //Will convert scale into small object if needed
            m_viewData.originalScale = new Vector3(_scaleParam, _scaleParam, _scaleParam);
            // The chosen scale is also stored on the selector as its original scale.
            m_markerObjectInst.transform.localScale = m_viewData.originalScale;
        }

    	/// <summary>
    	/// Called when a target goes out of view.
    	/// Releases prefab instance back into the object pool.
    	/// Removes items from character lists.
    	/// </summary>
        void OnTrackingLost()
        {
            // Nothing to remove when no instance was spawned, for example when the stage is not
            // visible.
            if (m_markerObjectInst == null) return;

            // Restarts the delay, so the removal timing counts from the latest loss.
            if(m_poolerDelay != null)
            {
                StopCoroutine(m_poolerDelay);
            }

            m_poolerDelay = StartCoroutine(DelayCoroutine());
        }

    	/// <summary>
    	/// Coroutine that delays hiding an object if the tracker is reset within a certain amount of time.
    	/// </summary>
        IEnumerator DelayCoroutine()
        {
            // One second of grace, so a marker that flickers out of view does not lose its object.
            yield return new WaitForSeconds(1.0f);

            if (loadedPrefab != null)
            {
                // Goes back to the pool only when a prefab was loaded for it.
                AppManager.Instance.objectPooler.ReturnToPool(loadedPrefab, m_markerObjectInst);
            }

            if (PlayerData.Instance != null)
            {
                PlayerData.Instance.activeMarkerObjects.Remove(m_markerObjectInst);
                // Cleared only after Remove, so the list removes the actual instance.
                m_markerObjectInst = null;
                PlayerNetworkManager.Instance.visHandler.RemoveCurrentStoredData();

                // The available view states are rebuilt after the stored data for the lost marker
                // is removed.
                PlayerUIController.Instance.PopulateAvailableViewStatesAR();
            }
            else if (GMData.Instance != null)
            {
                GMData.Instance.activeMarkerObjects.Remove(m_markerObjectInst);
                m_markerObjectInst = null;
                GMNetworkManager.Instance.visHandler.RemoveCurrentStoredData();

                GMUIManager.Instance.PopulateAvailableViewStatesAR();
            }

            Debug.LogFormat("LOST Trackable with name {0}", m_trackableBehaviour.TrackableName);

            // Clearing the handle makes the next find do full setup instead of the early return
            // used to cancel a removal.
            if(m_poolerDelay != null)
            {
                m_poolerDelay = null;
            }
        }
    }
}
