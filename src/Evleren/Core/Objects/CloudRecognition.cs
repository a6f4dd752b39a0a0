/*
 * Runs Vuforia cloud recognition. Start configures the CloudRecoBehaviour on the same GameObject
 * and registers this object for its events. Each search result is tracked using the first child as
 * the image-target template. The scanning flag from OnStateChanged decides whether recognition is
 * switched back on after a result.
 */
using UnityEngine;
using Vuforia;

namespace Evleren.Core.Objects
{
    public class CloudRecognition : MonoBehaviour, ICloudRecoEventHandler
    {
        #region PRIVATE_MEMBER_VARIABLES
        private CloudRecoBehaviour m_CloudRecoBeh;
        private bool m_IsScanning = false;
        private string m_targetMetaData;
        private ObjectTracker m_imageTracker;

        const string AccessKey = "YOUR_CLOUD_RECO_ACCESS_KEY";
        const string SecretID = "YOUR_CLOUD_RECO_SECRET_KEY";

        private GameObject m_imageTargetPrefab;

        #endregion

        #region MONOBEHAVIOUR_METHODS

        private void Start() 
        {
            m_CloudRecoBeh = GetComponent<CloudRecoBehaviour>();
            m_CloudRecoBeh.AccessKey = AccessKey;
            m_CloudRecoBeh.SecretKey = SecretID;
            m_CloudRecoBeh.RegisterEventHandler(this);
            // The first child is reused as the template for every recognized target, so it must
            // exist.
            m_imageTargetPrefab = transform.GetChild(0).gameObject;
        }
        #endregion

        #region ICloudRecoEventHandler_IMPLEMENTATION
        public void OnInitialized()
        {
            // The tracker is cached here; OnStateChanged and OnNewSearchResult use it, so they
            // rely on initialization having happened first.
            m_imageTracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
            Debug.Log("Cloud Reco initialized");
        }

        public void OnInitError(TargetFinder.InitState _initError) 
        {
            Debug.Log("Cloud Reco init error " + _initError.ToString());
        }

        public void OnUpdateError(TargetFinder.UpdateState _updateError)
        {
            Debug.LogWarning("Cloud Reco update error " + _updateError.ToString());
        }

        public void OnStateChanged(bool _scanning)
        {
            m_IsScanning = _scanning;

            if (_scanning)
            {            
                // clear all known trackables
                m_imageTracker.TargetFinder.ClearTrackables(false);
            }
        }
        public void OnNewSearchResult(TargetFinder.TargetSearchResult targetSearchResult)
        {
            m_targetMetaData = targetSearchResult.MetaData;

            Debug.Log("Meta data given is: " + m_targetMetaData);

            // Creates a tracked target for the result from the template object.
            m_imageTracker.TargetFinder.EnableTracking(targetSearchResult, m_imageTargetPrefab);

            // If scanning has stopped, cloud recognition is switched back on so further targets
            // can be found.
            if (m_IsScanning == false)
            {
                m_CloudRecoBeh.CloudRecoEnabled = true;
            }
        }
        #endregion

        /// <summary>
        /// This overload forwards to the parameterless one.
        /// </summary>
        public void OnInitialized(TargetFinder targetFinder)
        {
            OnInitialized();
        }
    }
}
