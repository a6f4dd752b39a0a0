using UnityEngine;

namespace Evleren.Ardent.UI
{
    /// <summary>
    /// Zoom of the AR view as the camera's field of view; ResetData puts it back to the default.
    /// </summary>
    public class CameraZoom : MonoBehaviour
    {
        public Camera zoomCamera;
        public float defaultZoom = 60f;
        /// <summary>The current field of view.</summary>
        public float zoom = 60f;

        /// <summary>Puts the zoom back to the default.</summary>
        public void ResetData()
        {
            zoom = defaultZoom;
            if (zoomCamera != null)
            {
                zoomCamera.fieldOfView = zoom;
            }
        }
    }
}
