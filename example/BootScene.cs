// Scene 0 "Boot": the app-lifetime objects, never unloaded (AppManager with the role prefabs, dialogue boxes, asset bundles,
// downloads and their loading bars).
using System;
using Evleren.Ardent.Data;
using Evleren.Core;
using Evleren.Core.Data;
using Evleren.Core.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>Builds the boot scene.</summary>
    public static class BootScene
    {
        /// <summary>Creates the scene's root objects; AppManager first, as the others' Awake use it.</summary>
        public static void Build()
        {
            AppManager app = new GameObject("AppManager").AddComponent<AppManager>();
            // Beta mode is on only when ARDENT_BETA is exactly "1". An unset variable gives null,
            // and any other text such as "true" also leaves isBeta false.
            app.isBeta = Environment.GetEnvironmentVariable("ARDENT_BETA") == "1";
            // Both role prefabs get a SessionInitialiser. They differ in their data component
            // (GMData with a client-info template, or PlayerData with a host-info button template)
            // and in their network manager, and only the player prefab gets a CharacterDownloader.
            app.gmPrefab = Ui.Template("GM", _go =>
            {
                // Each client-info entry is just a Text label called "Text" under the ClientInfo
                // object.
                _go.AddComponent<GMData>().clientInfoPrefab = Ui.Template("ClientInfo", _c => Ui.Label("Text", _c.transform));
                _go.AddComponent<SessionInitialiser>();
                _go.AddComponent<GMNetworkManager>();
            });
            app.playerPrefab = Ui.Template("Player", _go =>
            {
                _go.AddComponent<PlayerData>().hostInfoPrefab = Ui.ButtonTemplate("HostInfo");
                _go.AddComponent<SessionInitialiser>();
                _go.AddComponent<CharacterDownloader>();
                _go.AddComponent<PlayerNetworkManager>();
            });

            DownloadAsset download = new GameObject("DownloadAsset").AddComponent<DownloadAsset>();
            // BundleObjects is handed to DownloadAsset as InstanceTarget. It is then parented
            // under DownloadAsset with worldPositionStays false, so its local position, rotation
            // and scale stay at their defaults.
            download.InstanceTarget = new GameObject("BundleObjects");
            download.InstanceTarget.transform.SetParent(download.transform, false);
            new GameObject("AssetBundleHandler").AddComponent<AssetBundleHandler>();

            DownloadManager downloads = new GameObject("Downloads").AddComponent<DownloadManager>();
            downloads.mobileCanvas = Ui.Make<Canvas>("MobileCanvas", downloads.transform);
            downloads.mobileLoadScreen = LoadScreen(downloads.mobileCanvas.transform);
            // Each canvas gets its own loading screen from a separate LoadScreen call. The PC
            // canvas is switched off right after it is made, so only the mobile screen shows until
            // something activates the PC one.
            downloads.pcCanvas = Ui.Make<Canvas>("PCCanvas", downloads.transform);
            downloads.pcCanvas.gameObject.SetActive(false);
            downloads.pcLoadScreen = LoadScreen(downloads.pcCanvas.transform);

            // ErrorHandler gets two parallel hidden panels, each with a title, a message and a
            // close button: DialogueBox with OK, and ErrorBox with Close.
            ErrorHandler errors = new GameObject("ErrorHandler").AddComponent<ErrorHandler>();
            GameObject box = Ui.Panel("DialogueBox", errors.transform, false);
            errors.dialogueBox = box;
            errors.dialogueTitle = Ui.Label("DialogueTitle", box.transform);
            errors.dialogueMessage = Ui.Label("DialogueMessage", box.transform);
            errors.dialogueCloseButton = Ui.Btn("OK", box.transform);
            // The box variable is reused, but dialogueBox already holds the first panel, so this
            // reassignment leaves it unchanged.
            box = Ui.Panel("ErrorBox", errors.transform, false);
            errors.errorBox = box;
            errors.errorTitle = Ui.Label("ErrorTitle", box.transform);
            errors.errorMessage = Ui.Label("ErrorMessage", box.transform);
            errors.errorCloseButton = Ui.Btn("Close", box.transform);
        }

        /// <summary>A loading screen: bars (background Image, "Fill" Image, percentage Text) made under "Bars", and a debug text.</summary>
        static LoadingBar LoadScreen(Transform _canvas)
        {
            // Each call builds its own screen, bar template and Bars panel, so the two canvases
            // share no bar objects.
            LoadingBar bar = Ui.Make<LoadingBar>("LoadingScreen", _canvas);
            bar.debugText = Ui.Label("DebugText", bar.transform);
            bar.targetRect = Ui.Panel("Bars", bar.transform).transform;
            bar.barPrefab = Ui.Template("LoadingBar", _b =>
            {
                _b.AddComponent<Image>();
                Ui.Img("Fill", _b.transform);
                Ui.Label("Percent", _b.transform);
            });
            return bar;
        }
    }
}
