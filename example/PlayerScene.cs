// Scene 2 "PlayerARView": the player's AR view (Vuforia camera, image targets, cloud recognition, the states received).
using Evleren.Ardent.UI;
using Evleren.Core;
using Evleren.Core.Networking;
using Evleren.Core.Objects;
using UnityEngine;
using UnityEngine.UI;
using Vuforia;

namespace Example
{
    /// <summary>Builds the player's AR view.</summary>
    public static class PlayerScene
    {
        /// <summary>Creates the scene's root objects.</summary>
        public static void Build()
        {
            Transform ui = Ui.Panel("PlayerUI", null).transform;
            PlayerUIController pui = ui.gameObject.AddComponent<PlayerUIController>();
            pui.markerDisplayText = Ui.Label("MarkerText", ui);
            Image message = Ui.Img("NewMessage", ui);
            message.sprite = new Sprite("message");
            pui.messageIndicator = message.gameObject;
            pui.messageIndicator.SetActive(false);
            Ui.Label("SessionLoading", ui, "Loading the session...").gameObject.AddComponent<GMLoadingScreen>();
            FillArView(pui, ui);
            Ui.Btn("Disconnect", ui, () => PlayerNetworkManager.Instance.Disconnect());

            pui.cameraZoom = ArCamera(true).GetComponent<CameraZoom>();
            Ui.Panel("ScanHint", null).AddComponent<MarkerTextController>().myText = "Point the camera at a marker";

            // Cloud recognition clones its first child for each target it recognises.
            GameObject cloud = new GameObject("CloudRecognition");
            cloud.AddComponent<CloudRecoBehaviour>();
            cloud.AddComponent<CloudRecognition>();
            GameObject template = new GameObject("CloudTarget");
            template.AddComponent<ImageTargetBehaviour>();
            template.AddComponent<Marker>();
            template.transform.SetParent(cloud.transform, false);
            template.SetActive(false);

            new GameObject("VisibilityHandler").AddComponent<VisibilityHandler>();
            new GameObject("ImageTargets").AddComponent<DatasetTargets>();
        }

        /// <summary>The AR view's state list and state text (UIController's part), shared with the GM's AR view.</summary>
        public static void FillArView(UIController _ui, Transform _parent)
        {
            _ui.viewStateList = Ui.SizedScroll("ARStates", _parent).content;
            _ui.viewStateButtonPrefab = Ui.ButtonTemplate("State");
            _ui.stateInfoText = Ui.Label("ARStateInfo", _parent);
            _ui.stateInfoText.gameObject.SetActive(false);
        }

        /// <summary>An AR camera: Vuforia (running only once enabled), focus handling and zoom.</summary>
        public static GameObject ArCamera(bool _active)
        {
            GameObject cam = new GameObject("ARCamera");
            Camera camera = cam.AddComponent<Camera>();
            cam.AddComponent<VuforiaBehaviour>().enabled = false;
            cam.AddComponent<VuforiaInit>();
            cam.AddComponent<CameraManager>();
            cam.AddComponent<CameraZoom>().zoomCamera = camera;
            cam.SetActive(_active);
            return cam;
        }
    }

    /// <summary>
    /// Plays Vuforia's dataset activation, which the app does not do itself: each time Vuforia starts, the image targets of
    /// the loaded dataset bundles (prefabs with a TrackableBehaviour and their Marker or PartyMarker) become trackables here.
    /// </summary>
    public class DatasetTargets : MonoBehaviour
    {
        void OnEnable() => VuforiaARController.Instance.RegisterVuforiaStartedCallback(Load);

        void OnDisable() => VuforiaARController.Instance.UnregisterVuforiaStartedCallback(Load);

        void Load()
        {
            foreach (AssetBundle bundle in AssetBundleHandler.Instance.loadedAssetBundles.ToArray())
            {
                foreach (string asset in bundle.GetAllAssetNames())
                {
                    if (bundle.LoadAsset(asset) is GameObject target && target.GetComponent<TrackableBehaviour>() != null && transform.Find(target.name) == null)
                    {
                        Instantiate(target, transform).name = target.name;
                        Debug.LogFormat("Image target ready: {0}", target.name);
                    }
                }
            }
        }
    }
}
