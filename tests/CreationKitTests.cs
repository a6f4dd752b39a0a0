/*
 * Runs the creation kit through the same text commands as the other tests, signed in through
 * Firebase Auth. It checks the screen, the storage files under the test home and the Realtime
 * Database entries. Screen reads under Engine.Gate, See polls for text, and Settle waits out the
 * Uploading blocker. Kit and Live find the CampaignManager and named objects among the engine's
 * live objects. Stored maps a file name into the signed-in user's storage folder, and Db reads a
 * value under that user's session data. Most tests start with OpenKitSignedIn, which signs in,
 * opens the kit once its dataset bundles are listed, and optionally creates a campaign.
 */
using System;
using System.IO;
using System.Linq;
using Evleren.Core.FirebaseFriends;
using Firebase.Auth;
using Firebase.Database;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The creation kit (scenes 5 and 4): campaigns, sessions, encounters, viewable states, tags and markers.</summary>
    public class CreationKitTests : World
    {
        #region Helpers

        static string Screen()
        {
            // Holds Engine.Gate while reading, so the read does not overlap work done under the
            // same lock on other threads.
            lock (Engine.Gate)
            {
                return Example.Program.Screen();
            }
        }

        /// <summary>Runs frames until the screen shows the text; returns the screen.</summary>
        static string See(string _text, float _seconds = 10f)
        {
            // Waits up to ten seconds by default, since uploads and downloads finish over many
            // frames.
            Until(() => Screen().Contains(_text), _seconds);
            return Screen();
        }

        /// <summary>Waits while the upload blocker shows (it blocks the screen).</summary>
        static void Settle() => Until(() => !Screen().Contains("Uploading"));

        /// <summary>
        /// FirebaseFriends.user is null after sign-out, so Uid, Stored and Db only work while a
        /// user is signed in.
        /// </summary>
        static string Uid => FirebaseFriends.user.UserId;

        /// <summary>
        /// First throws when no live object carries a CampaignManager, for example before the kit
        /// has been opened.
        /// </summary>
        static CampaignManager Kit => Engine.LiveObjects().Select(_g => _g.GetComponent<CampaignManager>()).First(_c => _c != null);

        static GameObject Live(string _name) => Engine.LiveObjects().FirstOrDefault(_g => _g.name == _name);

        /// <summary>
        /// Files land in home/firebase/storage/userData/&lt;uid&gt;/, and the tests look for
        /// uploads there.
        /// </summary>
        string Stored(string _path) => Path.Combine(Home, "firebase", "storage", "userData", Uid, _path);

        /// <summary>
        /// Blocks on the read. Value is null when nothing is stored at the path, which the rename
        /// and removal checks rely on.
        /// </summary>
        static object Db(string _path) => FirebaseDatabase.DefaultInstance.GetReference($"users/{Uid}/CampaignCreation/SessionData/{_path}").GetValueAsync().Result.Value;

        /// <summary>The sprites of the marker grid's buttons.</summary>
        static string Grid()
        {
            // Each grid child is one marker button, and its sprite name is that marker. Names are
            // joined in child order, for example "tavern forest".
            Transform grid = EncounterDragDrop.Instance.gridList.Content;
            return string.Join(" ", Enumerable.Range(0, grid.childCount).Select(_i => grid.GetChild(_i).GetComponent<UnityEngine.UI.Image>().sprite.name));
        }

        /// <summary>Starts the kit's menu on a device where a user signed in before (the device keeps the sign-in).</summary>
        void StartSignedIn()
        {
            // Points persistentDataPath at the kit device's folder first, so the sign-in made by
            // creating the user belongs to the device that StartDevice then starts.
            Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(Home, "devices", "kit")).FullName;
            // Creating a user in Firebase Auth also signs it in, and Wait blocks until that is
            // done.
            FirebaseAuth.DefaultInstance.CreateUserWithEmailAndPasswordAsync("ann@example.org", "Secret123!").Wait();
            StartDevice("kit", true);
        }

        /// <summary>Opens the kit as a signed-in user and makes a campaign.</summary>
        void OpenKitSignedIn(string _campaign = "Saga")
        {
            StartSignedIn();
            Act("tap Open Creation Kit");
            See("[Create New Campaign]");
            // The marker test needs the dataset image bundles, so opening waits until at least one
            // is known.
            Until(() => Kit.datasetImageBundles.Count > 0);
            // A null name skips the campaign, for tests that create their own.
            if (_campaign != null)
            {
                Act($"type NewCampaignName {_campaign}", "tap Create New Campaign");
            }
        }

        /// <summary>Starts a new encounter from the tavern bundle's prefab.</summary>
        void NewTavernEncounter(string _prefab)
        {
            // Tapping the tavern bundle downloads it, and See waits until its prefabs are listed.
            Act("tap Manage Encounters", "tap Create New Encounter", "tap tavern");
            See("[tavern_cellar]");
            Act("tap " + _prefab);
        }

        #endregion

        #region Opening, campaigns, sessions, unsaved changes

        [Fact]
        public void TheKitOpensEmptyWhenNothingIsStoredExitsToItsMenuAndAFailedDownloadReloadsTheMenu()
        {
            // A fresh kit device: sign up, sign in and choose a username, to reach the kit menu
            // from nothing.
            StartDevice("kit", true);
            Act("type SignUpEmail ann@example.org", "type SignUpPassword Secret123!", "type SignUpVerify Secret123!", "tap Sign Up");
            See("Account Confirmation Sent");
            Act("tap OK", "type LoginEmail ann@example.org", "type LoginPassword Secret123!", "tap Sign In");
            See("Username:");
            Act("type Username Ann", "tap Continue");
            See("[Open Creation Kit]");
            string local = Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "CampaignCreation")).FullName;
            // A stale local file that opening the kit is expected to clear.
            File.WriteAllText(Path.Combine(local, "old.bin"), "stale");

            Act("tap Open Creation Kit");
            string screen = See("[Create New Campaign]");
            // Opening the kit deletes the local campaign files before it downloads. With nothing
            // stored, the campaign list is empty and the kit's own menu canvas is not shown.
            Assert.False(File.Exists(Path.Combine(local, "old.bin")));
            Assert.DoesNotContain("KitMenuCanvas", screen);
            Assert.Empty(Kit.m_campaignList);

            // Sessions that change after the kit was left (saved on another device) leave its menu alone.
            Act("type NewCampaignName Saga", "tap Create New Campaign");
            Settle();
            screen = Act("tap Exit To Menu");
            // Writes a session straight into the database after the kit was left, as another
            // device would.
            FirebaseDatabase.DefaultInstance.GetReference($"users/{Uid}/CampaignCreation/SessionData/Elsewhere/sessionName").SetValueAsync("Elsewhere").Wait();
            // Half a second later the screen has not changed.
            Assert.Equal(screen, Act("wait 0.5"));
            Assert.Contains("[Open Creation Kit]", screen);
            Assert.DoesNotContain("KitCanvas:", screen);
            // Deletes the local CampaignData.bin so a folder of that name can be created in its
            // place below.
            File.Delete(Path.Combine(local, "CampaignData.bin"));

            // The stored file can't be written over a folder of the same name: the download fails.
            Directory.CreateDirectory(Path.GetDirectoryName(Stored("CampaignData.bin")));
            // Any stored file will do here. The failure comes from the local folder with the same
            // name, not from the file's content.
            File.WriteAllBytes(Stored("CampaignData.bin"), new byte[8]);
            Directory.CreateDirectory(Path.Combine(local, "CampaignData.bin"));
            Act("tap Open Creation Kit");
            // The failed download leaves the kit menu in place, with the error shown and no kit
            // canvas.
            screen = See("Campaign Data download Failure");
            Assert.Contains("[Open Creation Kit]", screen);
            Assert.DoesNotContain("KitCanvas:", screen);

            Act("tap Close", "tap Sign Out");
            Assert.Null(FirebaseFriends.user);
            Assert.Contains("[Sign In]", Screen());
        }

        [Fact]
        public void CampaignsAreCreatedEditedDeletedAndComeBackAfterARestart()
        {
            OpenKitSignedIn(null);
            string screen = Act("type NewCampaignName Saga", "type NewCampaignDescription Epic", "tap Create New Campaign");
            Assert.Contains("EditCampaignName: \"Saga\"", screen);
            Assert.Contains("EditCampaignDescription: \"Epic\"", screen);
            // A newly created campaign counts as saved, so Save stays off until something is
            // edited.
            Assert.Contains("[Save Campaign] (off)", screen);

            // A 20,000-character description checks that long text survives a save, a restart and
            // a reload unchanged.
            string tale = new string('e', 20000);
            Act("type EditCampaignName Saga Two", "type EditCampaignDescription " + tale, "tap Save Campaign");
            Settle();
            Act("tap Campaigns", "type NewCampaignName Side", "tap Create New Campaign");
            Settle();
            // Delete removes the current campaign, Side, and returns to the list where Saga Two
            // remains.
            screen = Act("tap Delete Campaign");
            Assert.Contains("[Saga Two]", screen);
            Assert.DoesNotContain("[Side]", screen);
            Settle();

            // A new process on the same kit device. The campaigns come back from storage without
            // typing any sign-in.
            Engine.Reset();
            NewProcess();
            StartDevice("kit", true);
            Act("tap Open Creation Kit");
            screen = See("[Saga Two]");
            Assert.DoesNotContain("[Side]", screen);
            screen = Act("tap Saga Two", "tap Edit Campaign");
            Assert.Contains($"EditCampaignDescription: \"{tale}\"", screen);
        }

        [Fact]
        public void SessionsAreSavedRenamedAndRemovedInStorageAndTheDatabase()
        {
            OpenKitSignedIn();
            string screen = Act("tap Create New Session");
            // A new session opens with the default name "New Session" in the edit field.
            Assert.Contains("EditSessionName: \"New Session\"", screen);
            Act("type EditSessionName Intro", "type EditSessionDescription At the inn", "tap Save Session");
            See("[Intro]");
            Settle();
            // Saving writes the session both to the database under its name and to a .bin file in
            // storage.
            Assert.Equal("Intro", Db("Intro/sessionName"));
            Assert.True(File.Exists(Stored("Intro.bin")));
            Act("tap Create New Session", "type EditSessionName Finale", "tap Save Session");
            See("[Finale]");
            Settle();

            Act("tap Intro", "type EditSessionName Prologue", "tap Save Session");
            screen = See("[Prologue]");
            Settle();
            // Renaming removes the old database entry and file and writes the new file. It is
            // polled because uploads and deletes finish over several frames.
            Until(() => Db("Intro") == null && !File.Exists(Stored("Intro.bin")) && File.Exists(Stored("Prologue.bin")));
            Assert.DoesNotContain("[Intro]", screen);

            // A name another session holds is refused: nothing is saved, renamed or deleted, and the edit stays.
            byte[] prologue = File.ReadAllBytes(Stored("Prologue.bin"));
            Act("tap Finale", "type EditSessionName Prologue", "tap Save Session");
            See("There is already a session in this campaign with that name");
            // The one-second wait gives any save the refusal might have started time to show up.
            screen = Act("tap OK", "wait 1");
            Assert.Contains("EditSessionName: \"Prologue\"", screen);
            Assert.Equal(prologue, File.ReadAllBytes(Stored("Prologue.bin")));
            Assert.True(Db("Finale/sessionName") != null && File.Exists(Stored("Finale.bin")));

            // Tapping Finale with the refused edit still pending asks about unsaved changes.
            // Discard drops the edit before Remove Session.
            Act("tap Finale", "tap Discard", "tap Remove Session");
            Until(() => Db("Finale") == null && !Screen().Contains("[Finale]"));
            // After the removal only Prologue is left among the campaign's sessions.
            Assert.Equal(new[] { "Prologue" }, Kit.currentCampaign.GetSessionList().Keys);

            // A session removed from the database elsewhere leaves the campaign five seconds after it is opened.
            Act("tap Campaigns");
            // Removes Prologue from the database directly while the campaign list is showing.
            FirebaseDatabase.DefaultInstance.GetReference($"users/{Uid}/CampaignCreation/SessionData/Prologue").RemoveValueAsync().Wait();
            screen = Act("tap Saga");
            Assert.DoesNotContain("[Prologue]", screen);
            // Polls for up to ten seconds, enough to cover the delay before the removed session
            // leaves.
            Until(() => Kit.currentCampaign.GetSessionList().Count == 0, 10f);
        }

        [Fact]
        public void UnsavedEditsEnableSaveAndAskBeforeMovingAway()
        {
            OpenKitSignedIn();
            string screen = Act("type EditCampaignName Saga Two");
            // Any edit to the campaign name switches Save on.
            Assert.DoesNotContain("[Save Campaign] (off)", screen);

            screen = Act("tap Manage Encounters");
            Assert.Contains("You have unsaved changes.", screen);
            // Cancel closes the prompt and stays on the campaign page with the edit kept.
            screen = Act("tap Cancel");
            Assert.DoesNotContain("You have unsaved changes.", screen);
            Assert.DoesNotContain("[Create New Encounter]", screen);
            Assert.Contains("EditCampaignName: \"Saga Two\"", screen);

            // Discard moves on, restores the stored name, and clears the unsaved flag.
            screen = Act("tap Manage Encounters", "tap Discard");
            Assert.Contains("[Create New Encounter]", screen);
            Assert.Equal("Saga", Kit.currentCampaign.CampaignName);
            Assert.False(Kit.campaignUnsaved);
        }

        [Fact]
        public void AnOldCampaignFileLoadsWithoutStagesAndIsSavedInTheCurrentVersion()
        {
            StartSignedIn();
            // Version 20181001: name, description and sessions only (no encounters, no creation time).
            MemoryStream file = new MemoryStream();
            BinaryWriter f = new BinaryWriter(file);
            // Outer layout: an Int32 version and a campaign count, then each campaign as an Int32
            // byte length followed by those bytes.
            f.Write(20181001);
            f.Write(2);
            foreach (string name in new[] { "Old Saga", "Old Tale" })
            {
                MemoryStream campaign = new MemoryStream();
                BinaryWriter c = new BinaryWriter(campaign);
                c.Write(20181001);
                foreach (string text in new[] { name, name + " of 2018" })
                {
                    // Each string is a UInt16 length and then one UInt16 per char. For example,
                    // "Old Saga" writes 8 and then eight code units.
                    c.Write((ushort)text.Length);
                    text.ToList().ForEach(_ch => c.Write((ushort)_ch));
                }
                // An Int32 zero closes each campaign record.
                c.Write(0);
                f.Write((int)campaign.Length);
                f.Write(campaign.ToArray());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Stored("CampaignData.bin")));
            File.WriteAllBytes(Stored("CampaignData.bin"), file.ToArray());

            Act("tap Open Creation Kit");
            See("[Old Tale]");
            string screen = Act("tap Old Saga", "tap Edit Campaign");
            Assert.Contains("EditCampaignDescription: \"Old Saga of 2018\"", screen);
            Assert.Empty(Kit.currentCampaign.stageTransforms);
            // The old file has no creation time, yet the loaded campaign's timeCreated is
            // non-zero.
            Assert.NotEqual(0, Kit.currentCampaign.timeCreated);

            Act("type EditCampaignDescription Retold", "tap Save Campaign");
            Settle();
            // The first four bytes of the re-saved file hold the current
            // CampaignManager.saveVersionDate.
            Assert.Equal(CampaignManager.saveVersionDate, BitConverter.ToInt32(File.ReadAllBytes(Stored("CampaignData.bin")), 0));
        }

        #endregion

        #region Encounters, viewable states, tags, markers

        [Fact]
        public void EncountersComeFromTheSheetsBundlesAndAreSavedReopenedAndRemoved()
        {
            OpenKitSignedIn();
            string screen = Act("tap Manage Encounters", "tap Create New Encounter");
            Assert.Contains("[forest]", screen);
            Act("tap tavern");
            screen = See("[tavern_cellar]");
            Assert.Contains("[tavern_common_room]", screen);
            // amb_master is left off the prefab list, and its instance exists but stays inactive.
            Assert.DoesNotContain("amb_master", screen);
            Assert.False(Live("amb_master(Clone)").activeSelf);
            // The downloaded bundle is cached under the bundle name with "android" appended.
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "AssetBundles", "tavernandroid")));

            screen = Act("tap tavern_cellar");
            Assert.Contains("EncounterName: \"Tavern Cellar\"", screen);
            // A new encounter has no states yet, so its state button is printed off.
            Assert.Contains("[No Available Stages for this State] (off)", screen);
            // The chosen prefab's model is placed under ModelViewer.
            Assert.NotNull(Live("ModelViewer").transform.Find("tavern_cellar(Clone)"));

            Act("type EncounterName Cellar", "tap Save Encounter", "tap Manage Encounters", "tap Cellar");
            See("EncounterName: \"Cellar\"");
            // Reopening the encounter loads its model again over later frames.
            Until(() => Live("tavern_cellar(Clone)") != null);
            screen = Act("tap Delete Encounter");
            Assert.DoesNotContain("[Cellar]", screen);
            Assert.Contains("[Create New Encounter]", screen);
            // Deleting the encounter removes its stage transform from the campaign.
            Assert.Empty(Kit.currentCampaign.stageTransforms);
        }

        [Fact]
        public void ViewableStatesKeepTheirObjectsInteractablesTextRotationAndTags()
        {
            OpenKitSignedIn();
            NewTavernEncounter("tavern_common_room");
            string screen = See("EncounterName: \"tavern_common_room\"");
            // The state fields stay off until a state exists.
            Assert.Contains("StateName: \"No State Selected\" (off)", screen);

            screen = Act("tap Create New Viewable State", "toggle Lit Windows", "toggle Barkeep", "type StateName Sign",
                         "type StateInfo A creaking sign", "type StateRotation 45", "toggle Hostile", "tap Show Model");
            Assert.Contains("(x) Lit Windows", screen);
            Transform model = Live("tavern_common_room(Clone)").transform;
            Assert.True(model.Find("Approach/Windows").gameObject.activeSelf);
            // Only the toggled objects show: Windows is on, Sign is off, and Barkeep among the
            // interactables is on.
            Assert.False(model.Find("Approach/Sign").gameObject.activeSelf);
            Assert.True(model.Find("Interactables/Barkeep").gameObject.activeSelf);

            Act("tap View", "tap Create New Viewable State", "toggle Bar Brawl", "type StateName Brawl", "toggle Trap", "tap Save Encounter");
            // One stage is saved. Its first state went to the approach list, and the View tap put
            // the second state into the view list.
            Session.StageTransform stage = Assert.Single(Kit.currentCampaign.stageTransforms);
            ChosenStageData sign = Assert.Single(stage.approachData);
            Assert.Equal(("Sign", "A creaking sign", 1, 45f), (sign.stateName, sign.stateInfo, sign.chosenIndex, sign.stateRotation));
            Assert.Equal(new[] { 0 }, sign.interactableIndexes);
            // Each tag pairs a value with its type: Hostile is a Mood, Trap is a Danger.
            Assert.Equal(new Tag("Hostile", "Mood"), Assert.Single(sign.tags));
            Assert.Equal(new Tag("Trap", "Danger"), Assert.Single(Assert.Single(stage.viewData).tags));

            screen = Act("tap Manage Encounters", "hover tavern_common_room");
            // Hovering an encounter lists each state's name and its tags as "type : value".
            Assert.Contains("State Name: Sign", screen);
            Assert.Contains("Mood : Hostile", screen);
            Assert.Contains("State Name: Brawl", screen);

            // Opened again, the new model shows its first state at once.
            Act("tap tavern_common_room");
            Transform reopened = Live("tavern_common_room(Clone)").transform;
            // Reopening builds a new model instance rather than reusing the first.
            Assert.NotSame(model, reopened);
            Assert.True(reopened.Find("Approach/Windows").gameObject.activeSelf && reopened.Find("Interactables/Barkeep").gameObject.activeSelf);
        }

        [Fact]
        public void EmptyOrNonNumericRotationIsZeroAndRemovingAStateMovesToTheNextOrDisablesTheFields()
        {
            OpenKitSignedIn();
            NewTavernEncounter("tavern_common_room");
            string screen = Act("tap Create New Viewable State", "type StateName First", "type StateRotation 30", "type StateRotation");
            // Clearing the rotation field shows it as 0.
            Assert.Contains("StateRotation: \"0\"", screen);
            Act("tap Create New Viewable State", "type StateName Second", "type StateRotation 12.5", "type StateRotation east", "tap Save Encounter");
            // Both states save 0. An emptied field and the non-numeric "east" each replace the
            // number typed before them.
            Assert.Equal(new[] { 0f, 0f }, Kit.currentCampaign.stageTransforms[0].approachData.Select(_s => _s.stateRotation));

            // Deleting the selected state moves the fields to the next state, Second.
            screen = Act("tap First", "tap Delete State");
            Assert.DoesNotContain("[First]", screen);
            Assert.Contains("StateName: \"Second\"", screen);
            // Deleting the last state disables the fields and the Delete State button.
            screen = Act("tap Delete State");
            Assert.Contains("StateName: \"No State Selected\" (off)", screen);
            Assert.Contains("[Delete State] (off)", screen);
        }

        [Fact]
        public void StageTagsAreAddedListedByValueAndRemovedByTapping()
        {
            OpenKitSignedIn();
            NewTavernEncounter("tavern_cellar");
            // Tags typed in the stage's own field are saved with the type Location, as the final
            // check shows.
            string screen = Act("type AddTagInputField Cobbled", "tap Add Tag", "type AddTagInputField Damp", "tap Add Tag");
            Assert.Contains("[Cobbled]", screen);
            Assert.Contains("[Damp]", screen);

            // The group's name less "Edit" is the type, even when the type ends in one of its letters.
            GameObject mood = Example.Ui.Panel("MoodEdit", null);
            Example.Ui.Field("AddTagInputField", mood.transform).text = "Gloomy";
            // Engine.Run runs the call through the engine, as a tap on the group's button would.
            Engine.Run(() => Kit.AddStageTransformTag(mood));

            // Tapping a listed tag removes it before the save.
            screen = Act("tap Cobbled", "type EncounterName Cellar", "tap Save Encounter");
            Assert.DoesNotContain("[Cobbled]", screen);
            // Saved tags keep their order of adding, each with its type.
            Assert.Equal(new[] { new Tag("Damp", "Location"), new Tag("Gloomy", "Mood") }, Kit.currentCampaign.stageTransforms[0].tags);
        }

        [Fact]
        public void MarkersAreAssignedByDraggingEncountersAndSavedForTheGM()
        {
            OpenKitSignedIn();
            NewTavernEncounter("tavern_cellar");
            Act("type EncounterName Cellar", "tap Save Encounter", "tap Create New Session", "type EditSessionName Night");
            // Dropping an encounter on the marker grid opens the dataset picker.
            string screen = Act("drag Cellar MarkerGrid");
            Assert.Contains("[ardentmarkers]", screen);
            Act("tap ardentmarkers");
            screen = See("[ruins]");
            Assert.Contains("[tavern]", screen);
            Assert.DoesNotContain("[party]", screen);
            Act("tap tavern", "drag Cellar MarkerGrid", "tap ardentmarkers");
            screen = See("[ruins]");
            // Only the text after ImageTargetPicker is checked, because the grid itself still
            // shows tavern. The picker no longer offers a marker that is already assigned.
            Assert.DoesNotContain("[tavern]", screen.Substring(screen.IndexOf("ImageTargetPicker")));
            Act("tap forest");
            // The grid lists markers in the order they were assigned.
            Assert.Equal("tavern forest", Grid());

            // A cancelled drag redraws the grid; a marker already used is refused.
            screen = Act("drag Cellar SessionEncounters");
            // Dropping on SessionEncounters cancels: no picker opens and the grid is redrawn
            // unchanged.
            Assert.DoesNotContain("DataSetPicker", screen);
            Assert.Equal("tavern forest", Grid());
            // Calling the finish step directly with the used tavern marker is refused, so the
            // session still has two stages.
            EncounterDragDrop.Instance.AssignMarkerFinish("tavern");
            Assert.Equal(2, Kit.currentSession.GetStageTransforms().Count);

            // Tapping tavern in the grid removes it before the session is saved.
            Act("tap tavern", "tap Save Session");
            Assert.Equal("forest", Grid());
            // Waits until the stored file exists and no upload is still showing.
            Until(() => File.Exists(Stored("Night.bin")) && !Screen().Contains("Uploading"));
            // Reads the stored session back through the kit's own loader, passing its folder, its
            // name and its byte length.
            Session night = CampaignManager.BinaryLoadSessionData(Path.GetDirectoryName(Stored("Night.bin")), "Night", (int)new FileInfo(Stored("Night.bin")).Length);
            Session.StageTransform stage = night.GetStageTransform("forest");
            Assert.Single(night.GetStageTransforms());
            // The remaining stage keeps the encounter's name, its prefab and bundle, and the
            // dataset its marker came from.
            Assert.Equal(("Cellar", "tavern_cellar", "tavern", "ardentmarkers"), (stage.name, stage.prefabUsed, stage.assetBundleUsed, stage.datasetName));
        }

        #endregion
    }
}
