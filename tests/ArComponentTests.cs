/*
 * Builds the AR view's components on bare GameObjects and checks how they react as frames run.
 * Touched sets Input.touches to a number of fingers, runs a tenth of a second so the camera's
 * focus logic sees it, then reads the focus mode. The cloud test hangs an inactive template target
 * under the recognition object. Each result is expected to become a copy of that template named
 * after the result. ShowsWhileDownloading flips a session's isDownloading flag and watches the
 * loading screen's active state.
 */
using Evleren.Ardent.Data;
using Evleren.Ardent.UI;
using Evleren.Core;
using Evleren.Core.Data;
using Evleren.Core.Objects;
using Example;
using UnityEngine;
using Vuforia;
using Xunit;
using Focus = Vuforia.CameraDevice.FocusMode;

namespace Tests
{
    /// <summary>The AR view's components: camera focus, Vuforia's start, cloud recognition, loading screen, marker text.</summary>
    public class ArComponentTests : World
    {
        public override void Dispose()
        {
            // Input.touches is static, so fingers left down here would change focus in later
            // tests.
            Input.touches = new Touch[0];
            base.Dispose();
        }

        static Focus Touched(int _fingers)
        {
            // Only the array length matters here: one element means one finger down, an empty
            // array means none.
            Input.touches = new Touch[_fingers];
            Engine.RunFor(0.1f);
            return CameraDevice.Instance.CurrentFocusMode;
        }

        [Fact]
        public void TheArCameraStartsVuforiaAndFocusesMacroOnlyWhileTouched()
        {
            // A new process: Vuforia is not initialised until VuforiaInit wakes.
            typeof(VuforiaRuntime).GetProperty("HasInitialized").SetValue(VuforiaRuntime.Instance, false);
            // Focus follows touches even before Vuforia has started: macro while touched,
            // trigger-auto once released.
            PlayerScene.ArCamera(true);
            Assert.Equal(Focus.FOCUS_MODE_MACRO, Touched(1));
            Assert.Equal(Focus.FOCUS_MODE_TRIGGERAUTO, Touched(0));
            Assert.Equal(Focus.FOCUS_MODE_MACRO, Touched(1));

            // Enabling the behaviour starts Vuforia. Starting sets focus back to trigger-auto,
            // even though the last step left a finger down.
            VuforiaBehaviour.Instance.enabled = true;
            Assert.True(VuforiaARController.Instance.HasStarted);
            Assert.Equal(Focus.FOCUS_MODE_TRIGGERAUTO, CameraDevice.Instance.CurrentFocusMode);

            Touched(0);
            Assert.Equal(Focus.FOCUS_MODE_MACRO, Touched(1));
            // Pause(false) resumes, and resuming also sets focus back to trigger-auto while a
            // finger is still down.
            VuforiaBehaviour.Instance.Pause(false);
            Assert.Equal(Focus.FOCUS_MODE_TRIGGERAUTO, CameraDevice.Instance.CurrentFocusMode);
        }

        [Fact]
        public void ACloudResultIsTrackedFromTheFirstChildAndRecognitionRestartsOnceStopped()
        {
            PlayerScene.ArCamera(true).GetComponent<VuforiaBehaviour>().enabled = true;
            // The CloudTarget child is a template and stays inactive. Results are expected to
            // appear as new children of the recognition object.
            GameObject cloud = new GameObject("CloudRecognition", typeof(CloudRecoBehaviour), typeof(CloudRecognition));
            GameObject template = new GameObject("CloudTarget", typeof(ImageTargetBehaviour));
            new GameObject("Stage").transform.SetParent(template.transform);
            template.transform.SetParent(cloud.transform, false);
            template.SetActive(false);
            Engine.RunFor(0.1f);

            Assert.Equal(1, CloudRecoBehaviour.Recognise("tavern stage", "tavern"));
            // The copy is named after the result's target name, reports TRACKED, and keeps the
            // template's Stage child.
            Transform target = cloud.transform.Find("tavern");
            Assert.Equal(TrackableBehaviour.Status.TRACKED, target.GetComponent<TrackableBehaviour>().CurrentStatus);
            Assert.NotNull(target.Find("Stage"));

            // A result that comes after scanning stopped switches recognition back on.
            CloudRecoBehaviour reco = cloud.GetComponent<CloudRecoBehaviour>();
            reco.CloudRecoEnabled = false;
            // The result is delivered straight to the handler, with empty metadata, while
            // recognition is switched off.
            cloud.GetComponent<CloudRecognition>().OnNewSearchResult(new TargetFinder.TargetSearchResult { TargetName = "forest", MetaData = "" });
            Assert.True(reco.CloudRecoEnabled);
            Assert.NotNull(cloud.transform.Find("forest"));
        }

        static void ShowsWhileDownloading(SessionInitialiser _session, bool _hidesForGood)
        {
            // The flag is set before the screen exists, so the screen's first frames already see a
            // download running.
            _session.isDownloading = true;
            GameObject screen = new GameObject("SessionLoading", typeof(GMLoadingScreen));
            Engine.RunFor(0.1f);
            Assert.True(screen.activeSelf);
            _session.isDownloading = false;
            Engine.RunFor(0.1f);
            Assert.False(screen.activeSelf);
            if (_hidesForGood)
            {
                // Once hidden its FixedUpdate no longer runs: a later download does not show it again.
                _session.isDownloading = true;
                Engine.RunFor(0.1f);
                Assert.False(screen.activeSelf);
            }
        }

        [Fact]
        public void TheLoadingScreenShowsWhileThePlayersOrTheGMsSessionDownloads()
        {
            new GameObject("AppManager", typeof(AppManager));
            // For the player's session the screen is also checked to stay hidden after it has
            // hidden once.
            ShowsWhileDownloading(new GameObject("Player", typeof(SessionInitialiser), typeof(PlayerData)).GetComponent<SessionInitialiser>(), true);
            // Clears the flag reached through PlayerData.Instance, so only the GM session's flag
            // changes in the second case.
            PlayerData.Instance.sessionInit.isDownloading = false;
            // For the GM's session the hidden-for-good step is not run.
            ShowsWhileDownloading(new GameObject("GM", typeof(SessionInitialiser), typeof(GMData)).GetComponent<SessionInitialiser>(), false);
        }

        [Fact]
        public void MarkerTextShowsOnTheArViewWhenEnabled()
        {
            PlayerUIController pui = Ui.Panel("PlayerUI", null).AddComponent<PlayerUIController>();
            pui.markerDisplayText = Ui.Label("MarkerText", pui.transform);
            GameObject hint = Ui.Panel("ScanHint", null, false);
            hint.AddComponent<MarkerTextController>().myText = "Point the camera at a marker";

            // Activating the hint copies its text into the player UI's marker label.
            hint.SetActive(true);
            Assert.Equal("Point the camera at a marker", pui.markerDisplayText.text);
        }
    }
}
