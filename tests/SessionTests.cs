/*
 * Drives the hosted-session flow end to end: the GM hosting and listing players, the player's
 * lobby and join, starting the game, and then the player's AR view, party display, messages,
 * reconnect state and leaving. Each test runs the app through Act and Until. The other device is
 * played with raw UNet clients or a NetworkServer plus NetworkDiscovery, which the base helpers
 * Host, Lobby and PlayerInGame set up. Messages that reach those handlers collect in the shared
 * Got list, and captured log lines are checked with Logged and Times. Results are read back from
 * screens, loaded scenes and the managers' singletons.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Evleren.Ardent.Data;
using Evleren.Core;
using Evleren.Core.Data;
using Evleren.Core.Networking;
using Evleren.Core.Objects;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Vuforia;
using Xunit;

namespace Tests
{
    /// <summary>Hosting, the lobbies and the start; the player's AR view, party, messages and leaving.</summary>
    public class SessionTests : SessionWorld
    {
        /// <summary>
        /// GetSceneByName gives an invalid scene for a name that is not open, whose isLoaded is
        /// false, so an unopened scene reads as not loaded.
        /// </summary>
        static bool Loaded(string _scene) => SceneManager.GetSceneByName(_scene).isLoaded;

        /// <summary>
        /// Only valid after SignIn. CurrentUser is null when no one is signed in.
        /// </summary>
        static string Uid => Firebase.Auth.FirebaseAuth.DefaultInstance.CurrentUser.UserId;

        /// <summary>
        /// Used inside Until conditions so that each poll reads the screen text afresh.
        /// </summary>
        static string Screen() => Example.Program.Screen();

        #region Hosting, lobbies, start

        [Fact]
        public void TheGmHostsAChosenSessionAndListsThePlayersWhoJoin()
        {
            SeedSession(SignIn("Morgan"));
            StartDevice("gm");
            // The seeded session is listed by name as soon as the GM menu opens.
            Assert.Contains("[Night Raid]\n", Act("tap GM"));
            Assert.Contains("[Night Raid] *", Act("tap " + SessionName));
            Act("tap Host Session");
            Until(() => GMNetworkManager.Instance.isBroadcasting);

            GMNetworkManager host = GMNetworkManager.Instance;
            // The broadcast is "port,max players,host name,32 hex digits". The port 1337 is the
            // one that Join's clients connect to.
            Assert.Matches("^1337,10,Morgan,[0-9a-f]{32}$", host.broadcastData);
            // Before anyone joins, the only listed client is the GM itself, under the signed-in
            // user's id.
            Assert.Equal(("Game Master", Uid), (host.connClients.Single().name, host.connClients.Single().uniqueId));
            // Hosting fetches the bundle used by the cellar stage ("tavern") and stores it with
            // "android" appended to its name.
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "AssetBundles", "tavernandroid")));

            // Each player connects from its own loopback address. Tam sends no character and so is
            // listed with "No Char".
            Join("127.0.0.21", "Ayla", "Bram");
            Join("127.0.0.22", "Tam", null);
            // The party arrives at the Join clients, whose handlers record PartyData.
            Until(() => Count(NetworkSendCodes.PartyData) > 0 && Screen().Contains("\"Player Name: Ayla / Player Character: Bram\"") &&
                        Screen().Contains("\"Player Name: Tam / Player Character: No Char\""));
            Assert.Equal(2, host.connClients.Count(_p => _p.isReady));
            // Only Bram is in the party because Tam never sent a character.
            Assert.Equal("Bram", LastParty().Single().characterName);
        }

        [Fact]
        public void WithoutWifiTheGmIsWarnedAndGoesOnWhileThePlayerStays()
        {
            SignIn("Morgan");
            StartDevice();
            // Reachability is switched off after the app has started, so the check happens on the
            // taps that follow.
            Application.internetReachability = NetworkReachability.NotReachable;
            Assert.Contains("\"Wifi Not Enabled\"", Act("tap GM"));
            // After the warning the GM still reaches the session list.
            Assert.Contains("GMSessions:", Act("tap OK"));
            Act("tap Back");
            Assert.Contains("Ardent Roleplay requires a wifi connection", Act("tap Player"));
            Assert.Contains("MainMenu:", Act("tap OK"));
            // The player side stops before its network manager is ever created.
            Assert.True(PlayerNetworkManager.Instance == null);
        }

        [Fact]
        public void StartGameSendsThePartyAndSessionAndOpensTheControlScreen()
        {
            Host();
            // The player joins without a character, so the party has no members.
            Join("127.0.0.21", "Ayla", null);
            Until(() => GMNetworkManager.Instance.connClients.Count == 2);
            Act("tap Start Game");
            Until(() => Count(NetworkSendCodes.SessionData) == 1);

            // The party send fails and is logged, yet the start carries on and the session still
            // arrives.
            Assert.True(Logged("Failed to Send Party to players"));
            Session sent = new Session();
            sent.InitilizeFromByteArray(Last<SessionData>(NetworkSendCodes.SessionData).sessionAsByteArray);
            // Both stages arrive, keyed in the order MakeSession created them.
            Assert.Equal(new[] { "forest", "dungeon" }, sent.GetStageTransforms().Keys);
            Assert.True(Loaded("GMControl") && !Loaded("MobileMenu") && GMNetworkManager.Instance.isInGame);
        }

        [Fact]
        public void AFailedStartCleansUpAndReturnsToTheMainMenu()
        {
            Host();
            Join("127.0.0.21", "Ayla", "Bram");
            Until(() => Count(NetworkSendCodes.PartyData) == 1);
            // The player's line breaks just before the start, so sending to it fails.
            BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            // Reaches NetworkServer's private connection table and disposes each connection's
            // m_tcp, so the next send to the player fails.
            foreach (object conn in ((IDictionary)typeof(NetworkServer).GetField("s_connections", hidden).GetValue(null)).Values)
            {
                ((IDisposable)typeof(NetworkConnection).GetField("m_tcp", hidden).GetValue(conn)).Dispose();
            }
            // The failed start lands on the main menu instead of GMControl.
            Assert.Contains("MainMenu:", Act("tap Start Game"));
            Assert.True(Logged("Failed to send Session Data to players"));
            Assert.False(Loaded("GMControl") || GMNetworkManager.Instance.isInGame || GMNetworkManager.Instance.isBroadcasting);
            Assert.Empty(AssetBundleHandler.Instance.loadedAssetBundles);
        }

        [Fact]
        public void APlayerFindsAHostJoinsItAndSaysWhoItIs()
        {
            Lobby();
            JoinPlayedGm();
            Assert.Contains("Joined:", Act("screen"));
            // Exactly one Ready reaches the played GM, from the player's Connect handling.
            Assert.Equal(1, Count(MsgType.Ready));
            ClientInfo info = Last<ClientInfo>(NetworkSendCodes.ClientInfo);
            // Unlike Join's made-up "-uid" ids, the real app sends the uid of the signed-in user.
            Assert.Equal(("Ayla", Uid), (info.clientName, info.firebaseId));
            PlayerCharacterData character = Last<PlayerCharacterData>(NetworkSendCodes.CharData);
            Assert.Equal(("Bram", "heroes", "knight"), (character.characterNameMessage, character.assetBundleNameMessage, character.prefabNameMessage));
        }

        [Fact]
        public void TheLobbyIgnoresMalformedBroadcastsAndDropsAHostThatFallsSilent()
        {
            Lobby("7777,4,Morgan");
            Until(() => Logged("Ignoring malformed broadcast from 127.0.0.1"));
            PlayerNetworkManager player = PlayerNetworkManager.Instance;
            // A port or a max-players value that is not a number is rejected, and nothing is
            // listed.
            player.OnReceivedBroadcast("127.0.0.9", "port,4,Quinn,h2");
            player.OnReceivedBroadcast("127.0.0.9", "7778,many,Quinn,h2");
            Assert.Empty(player.knownHosts);

            player.OnReceivedBroadcast("127.0.0.9", "7778,6,Quinn,h2");
            // The same host heard twice gives a single entry, not two.
            player.OnReceivedBroadcast("127.0.0.9", "7778,6,Quinn,h2");
            ServerInformation quinn = Assert.Single(player.knownHosts);
            Assert.Equal((7778, 6, "Quinn"), (quinn.hostPort, quinn.maxPlayers, quinn.hostName));
            Assert.Contains("[Quinn's Game. / Max Players: 6]", Act("screen"));
            // Quinn is never heard again, so its entry expires within the 4.5 s wait and leaves
            // the screen.
            Until(() => player.knownHosts.Count == 0, 4.5f);
            Assert.DoesNotContain("Quinn", Act("screen"));
        }

        [Fact]
        public void LosingTheHostInTheLobbyReopensTheLobbyPanel()
        {
            Lobby();
            JoinPlayedGm();
            // Shutting the played server down drops the player's connection while it is still in
            // the lobby.
            NetworkServer.Shutdown();
            Until(() => Screen().Contains("Lobby:"));
        }

        [Fact]
        public void TheSessionFromTheHostIsSavedOpensTheArViewAndIsTakenOnlyOnce()
        {
            int conn = PlayerInGame();
            // The received session is written to SessionFolder/SessionData.bin.
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "SessionFolder", "SessionData.bin")));
            Assert.True(Loaded("PlayerARView") && !Loaded("MobileMenu"));
            // Party order follows the PartyData message: Bram, then Nyx.
            Assert.Equal(new[] { "Bram", "Nyx" }, PlayerData.Instance.partyCharacters.Select(_c => _c.characterName));
            // The stages with approach or view states are visible; the last default state stored is the current one.
            VisibilityHandler handler = PlayerNetworkManager.Instance.visHandler;
            // The dungeon stage has only reveal and resolve states, so only forest starts out
            // visible.
            Assert.Equal(new[] { "forest" }, handler.receivedVisibilityData.Keys);
            // The three default states are stored in order: Far off at 0, Camp at 1 and Night camp
            // at 2. The current index is therefore 2.
            Assert.Equal((2, "Far off,Camp,Night camp"), (handler.receivedVisibilityData["forest"].currentStateVisIndex, string.Join(",", handler.receivedVisibilityData["forest"].stageVisibilityData.Select(_s => _s.stateName))));
            Assert.True(PlayerData.Instance.sessionInit.currentSessionData.GetStageTransform("forest").isVisible);

            // A second SessionData while in game is refused with a log line, and no scene is
            // added.
            NetworkServer.SendToClient(conn, NetworkSendCodes.SessionData, new SessionData { sessionAsByteArray = MakeSession().ToByteArray() });
            Until(() => Logged("Already in game"));
            Assert.Equal(2, SceneManager.sceneCount);
        }

        #endregion

        #region The player's AR view, party, messages, leaving

        /// <summary>
        /// Plays the GM's visibility update. The VisState is sent as its int value, and the marker
        /// names the stage.
        /// </summary>
        static void SendState(int _conn, string _name, VisState _state, int _index, string _marker, float _rotation, string _info, params int[] _interactables)
        {
            NetworkServer.SendToClient(_conn, NetworkSendCodes.VisibilityUpdate, new ChosenViewableState
            {
                stateName = _name, viewState = (int)_state, chosenIndex = _index, markerID = _marker, stateRotation = _rotation, stateInfo = _info, chosenInteractables = _interactables
            });
        }

        [Fact]
        public void AMarkerShowsItsVisibleStageInItsStateAndGivesItBackASecondAfterItIsLost()
        {
            PlayerInGame();
            // The dungeon stage is not visible yet, so its marker shows nothing.
            Assert.Contains("marker dungeon shows: \n", Show("dungeon", true));
            Show("tavern", true);
            // A marker that no stage uses only produces a log line.
            Assert.True(Logged("Current session doesn't have information using given marker. Marker used: tavern."));

            Assert.Contains("marker forest shows: Clearing, Campfire\n", Show("forest", true));
            GameObject stage = StageOn("forest");
            // The stage sits turned 180° at a fifth of its scale.
            Assert.Equal((180f, 0.2f), ((float)Math.Round(stage.transform.localRotation.eulerAngles.y), stage.transform.localScale.x));
            Assert.Equal(new[] { stage }, PlayerData.Instance.activeMarkerObjects);
            Assert.Same(stage.GetComponent<ViewStateSelector>(), PlayerNetworkManager.Instance.visHandler.receivedVisibilityData["forest"].viewStateSelector);
            // Vuforia going from DETECTED to TRACKED is one find: the stage is not placed twice.
            Engine.Run(() => stage.transform.parent.GetComponent<Marker>().OnTrackableStateChanged(TrackableBehaviour.Status.DETECTED, TrackableBehaviour.Status.TRACKED));
            // The marker still has one child, so the stage was not placed a second time.
            Assert.Equal(1, stage.transform.parent.childCount);
            Assert.Equal(new[] { stage }, PlayerData.Instance.activeMarkerObjects);

            // Losing the marker and finding it again within a second keeps the same stage active
            // under it.
            Show("forest", false);
            Show("forest", true);
            Engine.RunFor(1f);
            Assert.True(stage.activeSelf && StageOn("forest") == stage);
            Show("forest", false);
            // Once the marker has been lost for longer, the stage is hidden and handed back to
            // AppManager, and no marker objects stay listed.
            Until(() => !stage.activeSelf, 2f);
            Assert.Same(AppManager.Instance.transform, stage.transform.parent);
            Assert.Empty(PlayerData.Instance.activeMarkerObjects);
        }

        [Fact]
        public void AStateFromTheGmIsStoredAppliedAtOnceToTheStageInViewAndListed()
        {
            int conn = PlayerInGame();
            Show("forest", true);
            // The Ambush reveal, with rotation 90 and interactable 1, goes to the forest marker
            // that is in view.
            SendState(conn, "Ambush", VisState.e_Reveal, 1, "forest", 90f, "Goblins!", 1);
            // Interactable 1 adds the Wolf part to the stage already on the marker.
            Until(() => Parts(StageOn("forest")) == "Clearing,Campfire,Wolf");
            // The turn goes from 180° under Night camp's rotation of 0 to 270° under Ambush's
            // rotation of 90.
            Assert.Equal((270f, 0.2f), ((float)Math.Round(StageOn("forest").transform.localRotation.eulerAngles.y), StageOn("forest").transform.localScale.x));
            string screen = Act("screen");
            Assert.Contains("\"Goblins!\"", screen);
            // The reveal joins the three default states as a fourth entry, marked "(off)".
            Assert.Contains("[Far off]\n      [Camp]\n      [Night camp]\n      [Ambush] (off)\n", screen);
            // Tapping a listed state applies it to the stage in view: Far off shows the Treeline.
            Assert.Contains("marker forest shows: Treeline\n", Act("tap Far off"));
            // The approach state stored at the start, sent again, is listed once.
            SendState(conn, "Far off", VisState.e_Approach, 0, "forest", 30f, "Smoke above the trees");
            Until(() => Logged("Stage Name: Far off. Stage Stage: e_Approach"));
            // Still four entries, so a state that was already stored is not appended again.
            Assert.Equal(4, PlayerNetworkManager.Instance.visHandler.receivedVisibilityData["forest"].stageVisibilityData.Count);

            // A reveal for the dungeon stage makes it visible, so its marker now shows it.
            SendState(conn, "Secret door", VisState.e_Reveal, 0, "dungeon", 0f, "", 0);
            Until(() => PlayerData.Instance.sessionInit.currentSessionData.GetStageTransform("dungeon").isVisible);
            Assert.Contains("marker dungeon shows: Barrels, Trapdoor\n", Show("dungeon", true));
        }

        [Fact]
        public void ThePartyMarkerFetchesMissingCharactersThenShowsThePartySideBySide()
        {
            PlayerInGame();
            Show("party", true);
            // Bram and Nyx need two bundles, heroes and scoundrels, which are fetched when the
            // party marker is first seen.
            Until(() => Logged("Downloaded 2 Assetbundles"));
            // Vuforia's restart after the download is a find within the second: nothing new shows until the marker is seen again.
            Show("party", false);
            Engine.RunFor(1.2f);
            Show("party", true);

            Transform holder = StageOn("party").transform;
            // The party holder has one child per character, in party order, each at its own x
            // offset.
            Assert.Equal("knight(Clone) 0.5,rogue(Clone) -1", string.Join(",", Enumerable.Range(0, holder.childCount).Select(holder.GetChild).Select(_t => _t.name + " " + _t.localPosition.x)));
            Assert.Equal(new[] { holder.gameObject }, PlayerData.Instance.activeMarkerObjects);
            // Another DETECTED-to-TRACKED change adds no third character.
            Engine.Run(() => holder.parent.GetComponent<PartyMarker>().OnTrackableStateChanged(TrackableBehaviour.Status.DETECTED, TrackableBehaviour.Status.TRACKED));
            Assert.Equal(2, holder.childCount);
            Show("party", false);
            // Losing the marker empties the holder, and no marker objects stay listed.
            Until(() => holder.childCount == 0, 2f);
            Assert.Empty(PlayerData.Instance.activeMarkerObjects);
        }

        /// <summary>
        /// Each argument is "bundle/prefab" and also serves as the character name. For example,
        /// "heroes/knight" gives bundle heroes and prefab knight. An argument without a slash
        /// throws in Split()[1].
        /// </summary>
        static void SendParty(int _conn, params string[] _bundleAndPrefab)
        {
            ArdentPartyDataMessage party = new ArdentPartyDataMessage();
            party.playerCharacters.AddRange(_bundleAndPrefab.Select(_c => new PlayerCharacter { characterName = _c, assetBundleName = _c.Split('/')[0], prefabName = _c.Split('/')[1] }));
            NetworkServer.SendToClient(_conn, NetworkSendCodes.PartyData, new PlayerPartyData { partyData = party.ToByteArray() });
        }

        [Fact]
        public void ANewPartyGivesBackTheCharactersPlacedAndAMissingBundleIsReportedOnce()
        {
            // This party is sent after PlayerInGame's Bram and Nyx, so the party becomes the
            // knight alone.
            int conn = PlayerInGame(_conn => SendParty(_conn, "heroes/knight"));
            Show("party", true);
            Until(() => Logged("Downloaded 1 Assetbundles"));
            Show("party", false);
            Engine.RunFor(1.2f);
            Show("party", true);
            Transform holder = StageOn("party").transform;
            // With the knight alone, the holder holds one character.
            Assert.Equal(1, holder.childCount);

            // The knight shows while the rogue's bundle downloads; the reload after it gives the knight back to its pool.
            Show("party", false);
            Engine.RunFor(1.2f);
            // A party with a new bundle replaces the stored party while the marker is away.
            SendParty(conn, "heroes/knight", "scoundrels/rogue");
            Until(() => PlayerData.Instance.partyCharacters.Count == 2);
            Show("party", true);
            Until(() => Logged("Downloaded 2 Assetbundles"));
            Show("party", false);
            Engine.RunFor(1.2f);
            Show("party", true);
            // After the reload both characters show, in party order.
            Assert.Equal("knight(Clone),rogue(Clone)", string.Join(",", Enumerable.Range(0, holder.childCount).Select(_i => holder.GetChild(_i).name)));

            // A bundle missing from storage is reported once, not fetched again and again.
            Show("party", false);
            Engine.RunFor(1.2f);
            // The ghosts bundle is not in storage, so its download fails.
            SendParty(conn, "heroes/knight", "ghosts/ghost");
            Until(() => PlayerData.Instance.partyCharacters.Count == 2 && PlayerData.Instance.partyCharacters[1].prefabName == "ghost");
            Show("party", true);
            Until(() => Screen().Contains("Asset Bundle Download Failure"));
            Engine.RunFor(2f);
            // There are three download runs in all: one for the knight, one for knight plus rogue,
            // and one for the ghost. The failed one is not retried during the 2 s wait.
            Assert.Equal(3, Times("Downloading Player Character Asset Bundles"));
        }

        [Fact]
        public void MessagesFromTheGmReachTheLogAndIndicatorAndThePlayersReachTheGm()
        {
            int conn = PlayerInGame();
            NetworkServer.SendToClient(conn, NetworkSendCodes.ArdentMessageData, new ArdentMessageData { ardentMessage = new ArdentMessage { Message = "The bridge collapses." }.ToByteArray() });
            Until(() => PlayerData.Instance.messageLog.Count == 1);
            Assert.Equal("The bridge collapses.", PlayerData.Instance.messageLog[0].Message);
            // A GM message is added to the player's log and also lights the new-message indicator.
            Assert.Contains("NewMessage: image message", Act("screen"));

            // The player's message goes to the played GM, whose server handler Lobby registered
            // for ArdentMessageData.
            PlayerNetworkManager.Instance.ClientMessageHost(new ArdentMessage { Message = "We run!" });
            Until(() => Count(NetworkSendCodes.ArdentMessageData) == 1);
            ArdentMessage got = new ArdentMessage();
            got.InitilizeFromByteArray(Last<ArdentMessageData>(NetworkSendCodes.ArdentMessageData).ardentMessage);
            Assert.Equal("We run!", got.Message);
        }

        [Fact]
        public void StatesSentBeforeAReconnectAreStoredOnceVuforiaHasStarted()
        {
            // The forest stage's revealData[0] is the Ambush state.
            ChosenStageData ambush = MakeSession().GetStageTransform("forest").revealData[0];
            // The marker id tells the player which stage the resent state belongs to.
            ambush.markerId = "forest";
            byte[] state = ambush.ToByteArray();
            // As the GM's resend writes them: a count, then each state's length and bytes.
            byte[] states = BitConverter.GetBytes(1).Concat(BitConverter.GetBytes(state.Length)).Concat(state).ToArray();
            PlayerInGame(_conn => NetworkServer.SendToClient(_conn, NetworkSendCodes.PreviousVisData, new ReconnectViewStates { previouslySentStates = states }));

            VisibilityHandler.VisibilityStoredData forest = PlayerNetworkManager.Instance.visHandler.receivedVisibilityData["forest"];
            Assert.Equal(new[] { "Far off", "Camp", "Night camp", "Ambush" }, forest.stageVisibilityData.Select(_s => _s.stateName));
            // Ambush is appended after the three default states, so index 3 becomes current.
            Assert.Equal(3, forest.currentStateVisIndex);
        }

        [Fact]
        public void DisconnectClearsTheSessionAndTheLobbyFindsTheHostAgain()
        {
            PlayerInGame();
            Show("forest", true);
            Act("tap Disconnect");

            // Disconnect closes the AR scene, reopens the menu and stops Vuforia.
            Assert.True(!Loaded("PlayerARView") && Loaded("MobileMenu") && !VuforiaARController.Instance.HasStarted);
            Assert.False(PlayerNetworkManager.Instance.isInGame);
            Assert.Null(PlayerData.Instance.sessionInit.currentSessionData);
            Assert.Empty(PlayerData.Instance.partyCharacters.Concat<object>(PlayerData.Instance.activeMarkerObjects));
            // The saved session file is deleted along with the in-memory session, party and marker
            // objects.
            Assert.False(File.Exists(PlayerData.Instance.sessionInit.SessionFilePath));
            Act("tap Player");
            // The played GM never stops broadcasting, so the lobby lists it again.
            Until(() => Screen().Contains("[Morgan's Game. / Max Players: 4]"));
        }

        [Fact]
        public void LosingTheHostInGameLeavesTheSessionAndChecksTheWifi()
        {
            PlayerInGame();
            // Reachability is cut before the server stops, so the check after the lost host finds
            // no wifi.
            Application.internetReachability = NetworkReachability.NotReachable;
            NetworkServer.Shutdown();
            Until(() => Screen().Contains("\"Wifi Not Enabled\"") && !Loaded("PlayerARView") && Loaded("MobileMenu"));
            Assert.False(PlayerNetworkManager.Instance.isInGame);
        }

        #endregion
    }
}
