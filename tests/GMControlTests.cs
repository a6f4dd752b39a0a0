/*
 * Drives the GM's control scene through the SessionWorld harness. InGame hosts a session, joins
 * one player, starts the game and returns the GM UI; each test then acts on the screen with text
 * commands and checks what was shown, sent, stored or logged. Sent messages are collected in Got
 * and counted by message code, so tests that need a fresh count clear Got first.
 */
using System.IO;
using System.Linq;
using Evleren.Ardent.Data;
using Evleren.Core;
using Evleren.Core.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Vuforia;
using Xunit;

namespace Tests
{
    /// <summary>The GM's control screen with a player in the game, and the GM's side of messages and rejoining.</summary>
    public class GMControlTests : SessionWorld
    {
        /// <summary>
        /// Client of the player joined by InGame, kept so tests can disconnect it or send from it
        /// as that player.
        /// </summary>
        NetworkClient m_ayla;

        /// <summary>The GM started the game with Ayla (playing Bram) in the lobby.</summary>
        GMUIManager InGame()
        {
            // The first party data message shows the join reached the GM before Start Game is
            // tapped. The start counts as done once the GM UI exists and one session data message
            // went out.
            Host();
            m_ayla = Join("127.0.0.21", "Ayla", "Bram");
            Until(() => Count(NetworkSendCodes.PartyData) == 1);
            Act("tap Start Game");
            Until(() => GMUIManager.Instance != null && Count(NetworkSendCodes.SessionData) == 1);
            return GMUIManager.Instance;
        }

        /// <summary>
        /// Sends from the GM screen append to this file, and tests search it for their text.
        /// </summary>
        static string EventLog() => File.ReadAllText(Path.Combine(Application.persistentDataPath, "EventLog.txt"));

        [Fact]
        public void TheControlScreenListsThePlayersAndShowsTheFirstStage()
        {
            GMUIManager gm = InGame();
            string screen = Act("screen");
            // The first stage in the session opens selected, with Approach as the active tab and
            // its first state chosen. The content list shows the player's character before the
            // Game Master entry.
            Assert.Contains("\"Night Raid\"\n    MarkerImage: image forest\n    Stages: <Forest Clearing> of {Forest Clearing | Cellar}", screen);
            Assert.Contains("[Approach] *", screen);
            Assert.Contains("ApproachStates: <Far off>", screen);
            Assert.Contains("Content:\n        [Bram]\n        [Game Master]", screen);
            Assert.Equal("Far off", gm.currentStageData.stateName);
            // The shown prefab is an instance named after the stage's prefab with Unity's (Clone)
            // suffix.
            Assert.Equal("forest_clearing(Clone)", gm.currSelectedPrefab.name);
            Assert.Equal("Treeline", Parts(gm.currSelectedPrefab));
        }

        [Fact]
        public void PickingAStageShowsItsPrefabAndFillsItsStateListsAndPickingAStatePreviewsIt()
        {
            GMUIManager gm = InGame();
            GameObject forest = gm.currSelectedPrefab;
            // Switching stage deactivates the previous instance, and the new one is parented under
            // the instance holder.
            string screen = Act("pick Stages Cellar");
            Assert.Equal("tavern_cellar(Clone)", gm.currSelectedPrefab.name);
            Assert.Same(gm.instanceHolder.transform, gm.currSelectedPrefab.transform.parent);
            Assert.False(forest.activeSelf);
            // The cellar's Approach and View tabs show as off, and Reveal is selected with its
            // first state.
            Assert.Contains("[Approach] (off)\n      [View] (off)\n      [Reveal] *\n      [Resolve]\n", screen);
            Assert.Contains("RevealStates: <Secret door>", screen);
            // Picking a state changes which parts of the prefab are shown, here the barrels and
            // trapdoor.
            Assert.Equal(("Secret door", "Barrels,Trapdoor"), (gm.currentStageData.stateName, Parts(gm.currSelectedPrefab)));

            Act("pick Stages Forest Clearing", "tap View", "pick ViewStates Night camp");
            Assert.Equal(("Night camp", "Clearing,Campfire"), (gm.currentStageData.stateName, Parts(gm.currSelectedPrefab)));
            // Called while the View tab is active, the resolve dropdown's update logs an
            // out-of-range message and leaves the current state unchanged.
            gm.resolveDrop.UpdateViewState();
            Assert.True(Logged("Index out of Range"));
            Assert.Equal("Night camp", gm.currentStageData.stateName);
        }

        [Fact]
        public void TagFiltersListEachTagOnceAndFilterThePlayersRevealStates()
        {
            GMUIManager gm = InGame();
            // Each tag is listed once, and every filter starts unticked.
            Assert.Contains("TagFilters:\n      Content:\n        ( ) Goblin\n        ( ) Chest\n", Act("screen"));
            Act("toggle Chest");
            Assert.Equal(new[] { new Tag("Chest", "Item") }, gm.selectedTagFilters);
            // Returning to the forest stage rebuilds the player reveal list through the Chest
            // filter, leaving only Loot.
            string screen = Act("pick Stages Cellar", "pick Stages Forest Clearing");
            Assert.Contains("PlayerRevealStates: <Loot> of {Loot}\n", screen);
            // The reveal sent is the one listed.
            Act("tap Send Reveal");
            Until(() => Count(NetworkSendCodes.VisibilityUpdate) == 1);
            Assert.Equal("Loot", Last<ChosenViewableState>(NetworkSendCodes.VisibilityUpdate).stateName);
        }

        [Fact]
        public void AStateGoesToEveryPlayerOrToOneOrToTheGmAndEachSendIsLogged()
        {
            GMUIManager gm = InGame();
            // Send To All sends the current approach state: view state 0, the stage's marker and
            // its rotation of 30.
            Act("tap Send To All");
            Until(() => Count(NetworkSendCodes.VisibilityUpdate) == 1);
            ChosenViewableState state = Last<ChosenViewableState>(NetworkSendCodes.VisibilityUpdate);
            Assert.Equal(("Far off", 0, "forest", 30f), (state.stateName, state.viewState, state.markerID, state.stateRotation));
            Assert.Contains("Global Visibility Update at", EventLog());

            Act("tap Send Reveal");
            Until(() => Count(NetworkSendCodes.VisibilityUpdate) == 2);
            state = Last<ChosenViewableState>(NetworkSendCodes.VisibilityUpdate);
            // The reveal state carries view state 2 and one chosen interactable, index 1.
            Assert.Equal(("Ambush", 2, 1), (state.stateName, state.viewState, state.chosenInteractables.Single()));
            // Tapping a character sends to that player's client and logs the player's name and
            // address with the state.
            Act("tap Bram");
            Until(() => Count(NetworkSendCodes.VisibilityUpdate) == 3);
            Assert.Contains("Player Name: Ayla\nPlayer IP Address: 127.0.0.21\nState Name: Far off", EventLog());

            // Tapping Game Master sends nothing, so the count stays at 3. The state is instead
            // stored in the GM's own received visibility data under the marker, and that stage is
            // marked visible.
            Act("tap Game Master");
            Assert.Equal(3, Count(NetworkSendCodes.VisibilityUpdate));
            Assert.Equal("Far off", GMNetworkManager.Instance.visHandler.receivedVisibilityData["forest"].stageVisibilityData.Single().stateName);
            Assert.True(GMData.Instance.sessionInit.currentSessionData.GetStageTransform("forest").isVisible);
        }

        [Fact]
        public void StateTextShowsTheInfoOrSaysThereIsNoneAndResolveListsThePrefabsParts()
        {
            InGame();
            Assert.Contains("\"Smoke above the trees\"", Act("tap State Info"));
            Assert.Contains("\"No existing text for this state\"", Act("tap View", "tap State Info"));
            Assert.Contains("ResolveObjects: <View> of {View | Trapdoor}", Act("pick Stages Cellar", "tap Resolve"));
        }

        [Fact]
        public void TheModelViewerTurnsWithinItsLimitsCentresAndZoomsToFit()
        {
            GMUIManager gm = InGame();
            RotateModelViewer viewer = gm.rotateViewer;
            // The input axes outlive the test, so they are zeroed in finally even when an
            // assertion fails.
            try
            {
                Input.SetAxis("Mouse X", 10f);
                Input.SetAxis("Mouse Y", -50f);
                viewer.SendMessage("OnMouseDrag");
                // One drag with Mouse Y at -50 turns the camera pivot to about 26.18 degrees on x.
                // Two more reach the 60 degree limit, where x stops and y and z stay 0.
                Assert.Equal(26.18f, viewer.cameraRotateObject.transform.eulerAngles.x, 1);
                viewer.SendMessage("OnMouseDrag");
                viewer.SendMessage("OnMouseDrag");
                Assert.Equal(new Vector3(60f, 0f, 0f), viewer.cameraRotateObject.transform.eulerAngles);
                Assert.NotEqual(180f, gm.currSelectedPrefab.transform.eulerAngles.y, 1);
            }
            finally
            {
                Input.SetAxis("Mouse X", 0f);
                Input.SetAxis("Mouse Y", 0f);
            }
            // Centre turns the prefab back to 0 on y, and Fit sets the field of view back to 30
            // from any value, here 10.
            Act("tap Centre");
            Assert.Equal(0f, gm.currSelectedPrefab.transform.eulerAngles.y, 1);
            viewer.modelViewCam.fieldOfView = 10f;
            Act("tap Fit");
            Assert.Equal(30f, viewer.modelViewCam.fieldOfView);
        }

        [Fact]
        public void TheArViewShowsStagesThroughTheGmsOwnStatesAndTurnsBack()
        {
            GMUIManager gm = InGame();
            // The state is first sent to the Game Master entry, so the AR view has GM-held states
            // to show.
            Act("tap Game Master");
            Act("tap AR View");
            // AR View starts Vuforia and swaps the GM panel for the player panel.
            Assert.True(VuforiaARController.Instance.HasStarted && gm.playerUI.activeSelf && !gm.gMUI.activeSelf);
            Assert.Contains("marker forest shows: Treeline\n", Show("forest", true));
            GameObject stage = StageOn("forest");
            // The stage shown on the marker is the only entry in the GM's active marker objects.
            Assert.Equal(new[] { stage }, GMData.Instance.activeMarkerObjects);

            Act("tap GM View");
            // GM View stops Vuforia, brings the GM panel back and hides the AR camera.
            Assert.True(!VuforiaARController.Instance.HasStarted && gm.gMUI.activeSelf && !gm.arCam.activeSelf);
            // The selected prefab is checked only after 1.2 seconds of engine time. It must by
            // then be active again and back under the instance holder.
            Engine.RunFor(1.2f);
            Assert.True(gm.currSelectedPrefab.activeInHierarchy);
            Assert.Same(gm.instanceHolder.transform, gm.currSelectedPrefab.transform.parent);
        }

        [Fact]
        public void APlayerWhoLeavesLeavesTheLists()
        {
            GMUIManager gm = InGame();
            // While the GM is in the AR view, Tam joins the game in progress, then Ayla leaves: Tam gets the party without Bram.
            Act("tap AR View");
            Join("127.0.0.22", "Tam", "Rook");
            // The count of 3 includes the session data from starting the game. Got is then cleared
            // so the party data count below only sees messages after the leave.
            Until(() => Count(NetworkSendCodes.SessionData) == 3);
            Got.Clear();
            m_ayla.Disconnect();
            Until(() => Count(NetworkSendCodes.PartyData) == 1);
            Assert.Equal("Rook", LastParty().Single().characterName);
            // The leave does not go through UpdateAllViewableStates, and the player list drops the
            // leaver while keeping Game Master last.
            Assert.False(Logged("UpdateAllViewableStates"));
            Assert.Equal(new[] { "Tam", "Game Master" }, gm.playerData.Select(_p => _p.playerName));
            Assert.DoesNotContain("[Bram]", Act("tap GM View"));
            // Tam's connection id is no longer below the number of clients: his state still goes to him.
            Act("tap Rook");
            Until(() => Count(NetworkSendCodes.VisibilityUpdate) == 1);
            // Sending to a player's character stores nothing in the GM's own received data, unlike
            // tapping Game Master.
            Assert.False(GMNetworkManager.Instance.visHandler.receivedVisibilityData.ContainsKey("forest"));
        }

        [Fact]
        public void StopShutsTheServerUnloadsTheBundlesAndReturnsToTheMenu()
        {
            InGame();
            Act("tap Stop");
            // Stop ends with one disconnect message and the menu scene loaded. The control scene
            // is unloaded, the in-game flag cleared and every asset bundle unloaded.
            Until(() => Count(MsgType.Disconnect) == 1 && SceneManager.GetSceneByName("MobileMenu").isLoaded);
            Assert.False(SceneManager.GetSceneByName("GMControl").isLoaded || GMNetworkManager.Instance.isInGame);
            Assert.Empty(AssetBundleHandler.Instance.loadedAssetBundles);
            Assert.Contains("MainMenu:", Act("screen"));

            // A second game in the same run ends in the menu too.
            Act("tap GM", "tap " + SessionName, "tap Host Session");
            Until(() => GMNetworkManager.Instance.isBroadcasting);
            Assert.False(Logged("ArgumentException"));
            Act("tap Start Game");
            Until(() => SceneManager.GetSceneByName("GMControl").isLoaded);
            Act("tap Stop");
            Until(() => SceneManager.GetSceneByName("MobileMenu").isLoaded);
        }

        [Fact]
        public void MessagesGoToOnePlayerOrAllAndAPlayersReachesTheGm()
        {
            InGame();
            // The direct message is addressed by the player's IP address. The announcement returns
            // true with one player connected.
            GMNetworkManager.Instance.DirectArdentMessage(new ArdentMessage { Message = "Psst." }, "127.0.0.21");
            Assert.True(GMNetworkManager.Instance.AnnounceArdentMessage(new ArdentMessage { Message = "Night falls." }));
            Until(() => Count(NetworkSendCodes.ArdentMessageData) == 2);
            // Only message data is kept, so the two entries are the direct message and then the
            // announcement, in send order.
            Got.RemoveAll(_m => _m.msgType != NetworkSendCodes.ArdentMessageData);
            Assert.Equal(new[] { "Psst.", "Night falls." }, Got.Select(_m => _m.ReadMessage<ArdentMessageData>().ardentMessage).Select(_b =>
            {
                ArdentMessage message = new ArdentMessage();
                message.InitilizeFromByteArray(_b);
                return message.Message;
            }));

            // A message from the player's client ends up in the GM's message log.
            m_ayla.Send(NetworkSendCodes.ArdentMessageData, new ArdentMessageData { ardentMessage = new ArdentMessage { Message = "We run!" }.ToByteArray() });
            Until(() => GMData.Instance.messageLog.Count == 1);
            Assert.Equal("We run!", GMData.Instance.messageLog[0].Message);
        }

        [Fact]
        public void APlayerWhoRejoinsGetsTheStatesSentBeforeWithTheGameInProgress()
        {
            InGame();
            Act("tap Send To All", "tap Send Reveal");
            m_ayla.Disconnect();
            // After the leave, one connected client entry remains before the player joins again.
            Until(() => GMNetworkManager.Instance.connClients.Count == 1);
            Got.Clear();
            Join("127.0.0.21", "Ayla", "Bram");
            Until(() => Count(NetworkSendCodes.PreviousVisData) == 1 && Count(NetworkSendCodes.SessionData) == 1 && Count(NetworkSendCodes.PartyData) > 0);

            // A count, then each state's length and bytes.
            BinaryReader bytes = new BinaryReader(new MemoryStream(Last<ReconnectViewStates>(NetworkSendCodes.PreviousVisData).previouslySentStates));
            string[] states = Enumerable.Range(0, bytes.ReadInt32()).Select(_i =>
            {
                ChosenStageData state = new ChosenStageData();
                // The inner ReadInt32 runs before ReadBytes, so each state's length is consumed
                // and then exactly that many bytes.
                state.InitilizeFromByteArray(bytes.ReadBytes(bytes.ReadInt32()));
                return state.stateName + "@" + state.markerId;
            }).ToArray();
            // Both states sent before the leave come back in send order, each with its marker.
            Assert.Equal(new[] { "Far off@forest", "Ambush@forest" }, states);
            Assert.Equal("Bram", LastParty().Single().characterName);
            // The rejoined player is listed again on the GM screen.
            Assert.Contains("Ayla", GMUIManager.Instance.playerData.Select(_p => _p.playerName));
        }
    }
}
