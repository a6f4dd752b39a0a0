/*
 * Switches the AR camera's focus mode on touch: while any finger is down it uses macro focus, and
 * once all fingers are lifted it returns to triggered autofocus. Vuforia start and pause events,
 * subscribed in Start and removed in OnDestroy, restore autofocus and free unused assets and
 * memory.
 */
using System;
using UnityEngine;
using Vuforia;

namespace Evleren.Core
{
    public class CameraManager : MonoBehaviour
    {
        /// <summary>
        /// These two flags make each focus change happen once per touch or release instead of on
        /// every FixedUpdate.
        /// </summary>
        private bool updatedAutoFocus = false;
        private bool updatedMacroFocus = false;
        public Camera arCamera { get; private set; }

        private void OnDestroy()
        {
            VuforiaBehaviour.Instance.StartEvent -= OnVuforiaStarted;
            VuforiaBehaviour.Instance.OnApplicationPauseEvent -= OnVuforiaPaused;
        }

        private void Awake()
        {
            arCamera = GetComponent<Camera>();
        }

        private void Start()
        {
            VuforiaBehaviour.Instance.StartEvent += OnVuforiaStarted;
            VuforiaBehaviour.Instance.OnApplicationPauseEvent += OnVuforiaPaused;
        }

        private void OnEnable()
        {
            CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO);
        }

        private void OnVuforiaPaused(bool paused)
        {
            if (!paused)
            {
                CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO);
            }
            else
            {
                // On pause, unused assets are unloaded and a garbage collection is forced.
                // Resuming only restores the focus mode.
                Resources.UnloadUnusedAssets();
                System.GC.Collect();
            }
        }

        private void OnVuforiaStarted()
        {
            CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO);
            Resources.UnloadUnusedAssets();
            System.GC.Collect();
        }

        private void FixedUpdate()
        {
            if (Input.touches.Length > 0 && !updatedMacroFocus)
            {
                updatedAutoFocus = false;
                updatedMacroFocus = true;

                CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_MACRO);
            }
            else if (!updatedAutoFocus && Input.touches.Length == 0)
            {
                CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO);

                updatedAutoFocus = true;
                updatedMacroFocus = false;
            }
        }
    }
}
