// Stand-in for PTC's Vuforia Engine (namespace Vuforia; the real one is a native Unity package, not available here).
// The camera is replaced by typed input: VuforiaBehaviour.ShowMarker shows a marker or takes it away,
// CloudRecoBehaviour.Recognise hands in a cloud-recognition result.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vuforia
{
    #region Runtime and camera

    /// <summary>Vuforia's start-up.</summary>
    public class VuforiaRuntime
    {
        /// <summary>The runtime.</summary>
        public static VuforiaRuntime Instance { get; } = new VuforiaRuntime();

        /// <summary>Whether InitVuforia has run.</summary>
        public bool HasInitialized { get; private set; }

        /// <summary>Initialises Vuforia; it starts once a VuforiaBehaviour is enabled too.</summary>
        public void InitVuforia()
        {
            if (!HasInitialized)
            {
                HasInitialized = true;
                Debug.Log("Vuforia initialised");
                VuforiaARController.Instance.Refresh();
            }
        }
    }

    /// <summary>Vuforia on the AR camera (runs while initialised, enabled and active); holds the simulated camera view.</summary>
    public class VuforiaBehaviour : MonoBehaviour
    {
        internal static readonly HashSet<string> s_shown = new HashSet<string>();
        [NonSerialized] private bool m_running;

        /// <summary>The last VuforiaBehaviour woken (kept after destruction, so removing event handlers still works).</summary>
        public static VuforiaBehaviour Instance { get; private set; }

        /// <summary>Names of the markers in front of the camera.</summary>
        public static IReadOnlyCollection<string> ShownMarkers => s_shown;

        /// <summary>Raised each time Vuforia starts.</summary>
        [field: NonSerialized] public event Action StartEvent;

        /// <summary>Raised when the application pauses (true) or resumes (false).</summary>
        [field: NonSerialized] public event Action<bool> OnApplicationPauseEvent;

        internal bool Running => this != null && m_running;

        /// <summary>
        /// Simulated camera: shows the marker named so (true) or takes it away (false). While Vuforia runs, active trackables
        /// of that TrackableName report TRACKED, or NO_POSE. Returns how many trackables changed.
        /// </summary>
        public static int ShowMarker(string _name, bool _found)
        {
            lock (Engine.Gate)
            {
                if (_found)
                {
                    s_shown.Add(_name);
                }
                else
                {
                    s_shown.Remove(_name);
                }
                if (!VuforiaARController.Instance.HasStarted)
                {
                    Debug.LogWarningFormat("Vuforia is not running: marker {0} is seen once it runs", _name);
                }
                return TrackableBehaviour.Sync();
            }
        }

        /// <summary>Simulates the application pausing or resuming.</summary>
        public void Pause(bool _paused) => OnApplicationPauseEvent?.Invoke(_paused);

        internal void RaiseStart() => StartEvent?.Invoke();

        void Awake() => Instance = this;

        void OnEnable() => SetRunning(true);

        void OnDisable() => SetRunning(false);

        void SetRunning(bool _running)
        {
            m_running = _running;
            VuforiaARController.Instance.Refresh();
        }
    }

    /// <summary>Vuforia's state and its started callbacks.</summary>
    public class VuforiaARController
    {
        private readonly List<Action> m_startedCallbacks = new List<Action>();

        /// <summary>The controller.</summary>
        public static VuforiaARController Instance { get; } = new VuforiaARController();

        /// <summary>Whether Vuforia runs.</summary>
        public bool HasStarted { get; private set; }

        /// <summary>Adds a callback run each time Vuforia starts, and at once if it runs already.</summary>
        public void RegisterVuforiaStartedCallback(Action _callback)
        {
            m_startedCallbacks.Add(_callback);
            if (HasStarted)
            {
                _callback?.Invoke();
            }
        }

        /// <summary>Removes a started callback.</summary>
        public void UnregisterVuforiaStartedCallback(Action _callback) => m_startedCallbacks.Remove(_callback);

        internal void Refresh()
        {
            VuforiaBehaviour vb = VuforiaBehaviour.Instance;
            bool run = VuforiaRuntime.Instance.HasInitialized && vb != null && vb.Running;
            if (run == HasStarted)
            {
                return;
            }
            HasStarted = run;
            Debug.Log(run ? "Vuforia started" : "Vuforia stopped");
            if (run)
            {
                vb.RaiseStart();
                Safe.Each(m_startedCallbacks, _a => _a?.Invoke());
            }
            // The camera catches up next frame: shown markers are found, or all are lost when stopped.
            Engine.Post(() =>
            {
                TrackableBehaviour.Sync();
                CloudRecoBehaviour.SyncAll();
            });
        }
    }

    /// <summary>The device camera.</summary>
    public class CameraDevice
    {
        /// <summary>Focus modes.</summary>
        public enum FocusMode { FOCUS_MODE_NORMAL, FOCUS_MODE_TRIGGERAUTO, FOCUS_MODE_MACRO }

        /// <summary>The camera.</summary>
        public static CameraDevice Instance { get; } = new CameraDevice();

        /// <summary>The focus mode last set.</summary>
        public FocusMode CurrentFocusMode { get; private set; }

        /// <summary>Sets the focus mode.</summary>
        public bool SetFocusMode(FocusMode _mode)
        {
            CurrentFocusMode = _mode;
            return true;
        }
    }

    static class Safe
    {
        /// <summary>Calls _call on a copy of the list; an exception is logged and the rest still run.</summary>
        internal static void Each<T>(List<T> _list, Action<T> _call)
        {
            foreach (T x in _list.ToArray())
            {
                try
                {
                    _call(x);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    #endregion

    #region Trackables

    /// <summary>Receives a trackable's status changes.</summary>
    public interface ITrackableEventHandler
    {
        /// <summary>Called when the status changes.</summary>
        void OnTrackableStateChanged(TrackableBehaviour.Status _previousStatus, TrackableBehaviour.Status _newStatus);
    }

    /// <summary>A marker Vuforia can track.</summary>
    public class TrackableBehaviour : MonoBehaviour
    {
        /// <summary>Tracking status.</summary>
        public enum Status { NO_POSE, LIMITED, DETECTED, TRACKED, EXTENDED_TRACKED }

        private static readonly List<TrackableBehaviour> s_all = new List<TrackableBehaviour>();
        [SerializeField] private string m_trackableName;
        [NonSerialized] private List<ITrackableEventHandler> m_handlers = new List<ITrackableEventHandler>();

        /// <summary>The marker's name.</summary>
        public string TrackableName { get => m_trackableName; set => m_trackableName = value; }

        /// <summary>Current status.</summary>
        [field: NonSerialized] public Status CurrentStatus { get; private set; }

        /// <summary>Adds a handler of status changes.</summary>
        public void RegisterTrackableEventHandler(ITrackableEventHandler _handler)
        {
            if (!m_handlers.Contains(_handler))
            {
                m_handlers.Add(_handler);
            }
        }

        /// <summary>Brings the active trackables in line with the camera view; returns how many changed.</summary>
        internal static int Sync()
        {
            int changed = 0;
            s_all.RemoveAll(_t => _t == null);
            foreach (TrackableBehaviour t in s_all.ToArray())
            {
                if (t == null || !t.isActiveAndEnabled)
                {
                    continue;
                }
                bool seen = VuforiaARController.Instance.HasStarted && VuforiaBehaviour.s_shown.Contains(t.TrackableName ?? "");
                if (seen != (t.CurrentStatus != Status.NO_POSE))
                {
                    changed++;
                    t.SetStatus(seen ? Status.TRACKED : Status.NO_POSE);
                }
            }
            return changed;
        }

        internal void SetStatus(Status _status)
        {
            Status previous = CurrentStatus;
            CurrentStatus = _status;
            Safe.Each(m_handlers, _h => _h.OnTrackableStateChanged(previous, _status));
        }

        void Awake() => s_all.Add(this);

        void OnEnable() => Engine.Post(() => Sync());

        void OnDestroy() => s_all.Remove(this);
    }

    /// <summary>An image target (a field type only).</summary>
    public interface ImageTarget { }

    /// <summary>A trackable image target.</summary>
    public class ImageTargetBehaviour : TrackableBehaviour, ImageTarget { }

    #endregion

    #region Trackers and cloud recognition

    /// <summary>Base of the trackers.</summary>
    public abstract class Tracker { }

    /// <summary>Tracks image targets; owns the cloud target finder.</summary>
    public class ObjectTracker : Tracker
    {
        /// <summary>Finder of cloud targets.</summary>
        public TargetFinder TargetFinder { get; } = new TargetFinder();
    }

    /// <summary>Hands out the trackers.</summary>
    public class TrackerManager
    {
        private readonly ObjectTracker m_objectTracker = new ObjectTracker();

        /// <summary>The manager.</summary>
        public static TrackerManager Instance { get; } = new TrackerManager();

        /// <summary>The tracker of the given type (only ObjectTracker exists).</summary>
        public T GetTracker<T>() where T : Tracker => m_objectTracker as T;
    }

    /// <summary>Cloud recognition's target finder: turns results into tracked targets.</summary>
    public class TargetFinder
    {
        /// <summary>Initialisation outcome.</summary>
        public enum InitState { INIT_SUCCESS, INIT_ERROR_NO_NETWORK_CONNECTION, INIT_ERROR_SERVICE_NOT_AVAILABLE }

        /// <summary>Search outcome.</summary>
        public enum UpdateState { UPDATE_NO_MATCH, UPDATE_RESULTS_AVAILABLE, UPDATE_ERROR_AUTHORIZATION_FAILED }

        /// <summary>A cloud-recognition result.</summary>
        public struct TargetSearchResult
        {
            /// <summary>Name of the recognised target.</summary>
            public string TargetName;
            /// <summary>Metadata stored with the target.</summary>
            public string MetaData;
        }

        private readonly List<TrackableBehaviour> m_tracked = new List<TrackableBehaviour>();

        /// <summary>
        /// Tracks a result: clones _template beside it as a target named after the result (activated once named, so its
        /// scripts' Awake read the name) and returns the clone's trackable (an ImageTargetBehaviour if it had none).
        /// </summary>
        public TrackableBehaviour EnableTracking(TargetSearchResult _result, GameObject _template)
        {
            bool wasActive = _template.activeSelf;
            _template.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(_template, _template.transform.parent);
            _template.SetActive(wasActive);
            copy.name = _result.TargetName;
            TrackableBehaviour target = copy.GetComponent<TrackableBehaviour>() ?? copy.AddComponent<ImageTargetBehaviour>();
            target.TrackableName = _result.TargetName;
            target.enabled = true;
            copy.SetActive(true);
            m_tracked.Add(target);
            return target;
        }

        /// <summary>Stops tracking the enabled results (reported lost), destroying their objects if asked.</summary>
        public void ClearTrackables(bool _destroyGameObjects = true)
        {
            foreach (TrackableBehaviour t in m_tracked.FindAll(_t => _t != null))
            {
                if (t.CurrentStatus != TrackableBehaviour.Status.NO_POSE)
                {
                    t.SetStatus(TrackableBehaviour.Status.NO_POSE);
                }
                t.enabled = false;
                if (_destroyGameObjects)
                {
                    UnityEngine.Object.Destroy(t.gameObject);
                }
            }
            m_tracked.Clear();
        }
    }

    /// <summary>Receives cloud recognition's events.</summary>
    public interface ICloudRecoEventHandler
    {
        /// <summary>Cloud recognition is ready.</summary>
        void OnInitialized(TargetFinder _targetFinder);
        /// <summary>Initialisation failed.</summary>
        void OnInitError(TargetFinder.InitState _initError);
        /// <summary>A search failed.</summary>
        void OnUpdateError(TargetFinder.UpdateState _updateError);
        /// <summary>Scanning started (true) or stopped (false).</summary>
        void OnStateChanged(bool _scanning);
        /// <summary>A target was recognised.</summary>
        void OnNewSearchResult(TargetFinder.TargetSearchResult _targetSearchResult);
    }

    /// <summary>Cloud recognition: initialises once Vuforia runs and the keys are set, scans while CloudRecoEnabled.</summary>
    public class CloudRecoBehaviour : MonoBehaviour
    {
        private static readonly List<CloudRecoBehaviour> s_all = new List<CloudRecoBehaviour>();
        [NonSerialized] private List<ICloudRecoEventHandler> m_handlers = new List<ICloudRecoEventHandler>();
        [SerializeField] private bool m_cloudRecoEnabled = true;
        [NonSerialized] private bool m_initialized, m_scanning;

        /// <summary>Client keys of the cloud database.</summary>
        public string AccessKey, SecretKey;

        /// <summary>Whether recognition scans.</summary>
        public bool CloudRecoEnabled
        {
            get => m_cloudRecoEnabled;
            set
            {
                m_cloudRecoEnabled = value;
                Refresh();
            }
        }

        static TargetFinder Finder => TrackerManager.Instance.GetTracker<ObjectTracker>().TargetFinder;

        /// <summary>Adds a handler; it hears OnInitialized and OnStateChanged(true) at once when they already happened.</summary>
        public void RegisterEventHandler(ICloudRecoEventHandler _handler)
        {
            if (m_handlers.Contains(_handler))
            {
                return;
            }
            m_handlers.Add(_handler);
            if (!m_initialized)
            {
                Refresh();
                return;
            }
            _handler.OnInitialized(Finder);
            if (m_scanning)
            {
                _handler.OnStateChanged(true);
            }
        }

        /// <summary>
        /// Simulated cloud recognition: the target is shown to the camera and each scanning CloudRecoBehaviour hands
        /// the result to its handlers. Returns how many were scanning.
        /// </summary>
        public static int Recognise(string _metaData, string _targetName)
        {
            lock (Engine.Gate)
            {
                VuforiaBehaviour.ShowMarker(_targetName, true);
                var result = new TargetFinder.TargetSearchResult { TargetName = _targetName, MetaData = _metaData };
                List<CloudRecoBehaviour> scanning = s_all.FindAll(_c => _c != null && _c.m_scanning);
                scanning.ForEach(_c => Safe.Each(_c.m_handlers, _h => _h.OnNewSearchResult(result)));
                TrackableBehaviour.Sync();
                return scanning.Count;
            }
        }

        internal static void SyncAll() => Safe.Each(s_all, _c => _c.Refresh());

        private void Refresh()
        {
            bool running = this != null && isActiveAndEnabled && VuforiaARController.Instance.HasStarted;
            if (running && !m_initialized)
            {
                if (string.IsNullOrEmpty(AccessKey) || string.IsNullOrEmpty(SecretKey))
                {
                    Safe.Each(m_handlers, _h => _h.OnInitError(TargetFinder.InitState.INIT_ERROR_SERVICE_NOT_AVAILABLE));
                    return;
                }
                m_initialized = true;
                Safe.Each(m_handlers, _h => _h.OnInitialized(Finder));
            }
            bool scan = running && m_initialized && m_cloudRecoEnabled;
            if (scan != m_scanning)
            {
                m_scanning = scan;
                Safe.Each(m_handlers, _h => _h.OnStateChanged(scan));
            }
        }

        void Awake() => s_all.Add(this);

        void OnEnable() => Refresh();

        void OnDisable() => Refresh();

        void OnDestroy() => s_all.Remove(this);
    }

    #endregion
}
