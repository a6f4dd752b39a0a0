// Test helper: a hosted session's prerequisites as the creation kit leaves them, and the other device played by the UNet stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evleren.Ardent.Data;
using Evleren.Core.Networking;
using Evleren.Core.Utils;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Storage;
using UnityEngine;
using UnityEngine.Networking;
using Vuforia;

namespace Tests
{
    /// <summary>Base of the session tests: a signed-in user with a saved session, the logs, and the other device.</summary>
    public abstract class SessionWorld : World
    {
        protected const string SessionName = "Night Raid";
        /// <summary>Messages that reached the device played here.</summary>
        protected readonly List<NetworkMessage> Got = new List<NetworkMessage>();
        readonly List<string> m_logs = new List<string>();

        protected SessionWorld() => Debug.Logged += OnLog;

        public override void Dispose()
        {
            Debug.Logged -= OnLog;
            VuforiaBehaviour.ShownMarkers.ToList().ForEach(_m => VuforiaBehaviour.ShowMarker(_m, false));
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            NetworkClient.localAddress = null;
            base.Dispose();
        }

        void OnLog(LogType _type, string _text)
        {
            lock (m_logs)
            {
                m_logs.Add(_text);
            }
        }

        protected bool Logged(string _part) => Times(_part) > 0;

        /// <summary>How many log lines hold the text.</summary>
        protected int Times(string _part)
        {
            lock (m_logs)
            {
                return m_logs.Count(_l => _l.Contains(_part));
            }
        }

        /// <summary>Signs a user in as sign-up, the mail link and the user-name panel leave one.</summary>
        protected static string SignIn(string _name)
        {
            FirebaseUser user = FirebaseAuth.DefaultInstance.CreateUserWithEmailAndPasswordAsync(_name + "@ardent.test", "secret1").Result;
            user.SendEmailVerificationAsync().Wait();
            user.UpdateUserProfileAsync(new UserProfile { DisplayName = _name }).Wait();
            return user.UserId;
        }

        static ChosenStageData State(string _name, VisState _state, int _index, Tag _tag = null, string _info = "", float _rotation = 0f, params int[] _interactables)
        {
            ChosenStageData data = new ChosenStageData { stateName = _name, stateInfo = _info, myState = _state, chosenIndex = _index, stateRotation = _rotation };
            data.interactableIndexes.AddRange(_interactables);
            data.tags.AddRange(new[] { _tag }.Where(_t => _t != null));
            return data;
        }

        static Session.StageTransform Stage(string _name, string _prefab, string _bundle, string _marker) => new Session.StageTransform
        {
            name = _name, prefabUsed = _prefab, assetBundleUsed = _bundle, imageTargetName = _marker, datasetName = "ardentmarkers"
        };

        /// <summary>On the shipped bundles: "forest" (approach, 2 views, 2 tagged reveals) and "dungeon" (only a reveal and a resolve).</summary>
        protected static Session MakeSession()
        {
            Tag goblin = new Tag("Goblin", "Enemy");
            Session session = new Session { sessionName = SessionName, sessionDescription = "Goblins in the woods" };
            Session.StageTransform forest = Stage("Forest Clearing", "forest_clearing", "forest", "forest"), cellar = Stage("Cellar", "tavern_cellar", "tavern", "dungeon");
            forest.approachData.Add(State("Far off", VisState.e_Approach, 0, null, "Smoke above the trees", 30f));
            forest.viewData.Add(State("Camp", VisState.e_View, 0, goblin));
            forest.viewData.Add(State("Night camp", VisState.e_View, 1, goblin));
            forest.revealData.Add(State("Ambush", VisState.e_Reveal, 1, goblin, "Goblins!", 90f, 1));
            forest.revealData.Add(State("Loot", VisState.e_Reveal, 0, new Tag("Chest", "Item"), "", 0f, 0));
            session.CreateStage("forest", forest);
            cellar.revealData.Add(State("Secret door", VisState.e_Reveal, 0, null, "", 0f, 0));
            cellar.resolveData.Add(State("Opened", VisState.e_Resolve, 0));
            session.CreateStage("dungeon", cellar);
            return session;
        }

        /// <summary>Saves the session as CampaignManager does and uploads it with its database entry.</summary>
        protected static Session SeedSession(string _uid)
        {
            Session session = MakeSession();
            string local = "SessionFolder/" + DateTime.Now.Ticks + ".bin";
            CoreFileIO.SaveBinaryFile(Application.persistentDataPath, local, session.ToByteArray());
            FirebaseStorage.DefaultInstance.GetReference($"userData/{_uid}/{SessionName}.bin").PutFileAsync(Path.Combine(Application.persistentDataPath, local)).Wait();
            FirebaseDatabase.DefaultInstance.GetReference($"users/{_uid}/CampaignCreation/SessionData/{SessionName}/sessionName").SetValueAsync(SessionName).Wait();
            return session;
        }

        /// <summary>Keeps the messages of these types that reach a client's or the server's handlers.</summary>
        protected void Record(Action<short, NetworkMessageDelegate> _register, params short[] _types)
        {
            foreach (short type in _types)
            {
                _register(type, Got.Add);
            }
        }

        protected T Last<T>(short _type) where T : MessageBase, new() => Got.Last(_m => _m.msgType == _type).ReadMessage<T>();

        protected int Count(short _type) => Got.Count(_m => _m.msgType == _type);

        protected List<PlayerCharacter> LastParty()
        {
            ArdentPartyDataMessage party = new ArdentPartyDataMessage();
            party.InitilizeFromByteArray(Last<PlayerPartyData>(NetworkSendCodes.PartyData).partyData);
            return party.playerCharacters;
        }

        /// <summary>A player played here: connects from its own address, then sends ready, who it is and its character.</summary>
        protected NetworkClient Join(string _address, string _name, string _character)
        {
            NetworkClient.localAddress = _address;
            NetworkClient client = new NetworkClient();
            Record(client.RegisterHandler, NetworkSendCodes.VisibilityUpdate, NetworkSendCodes.SessionData, NetworkSendCodes.ArdentMessageData,
                NetworkSendCodes.PartyData, NetworkSendCodes.PreviousVisData, MsgType.Disconnect);
            client.RegisterHandler(MsgType.Connect, _m =>
            {
                ClientScene.Ready(client.connection);
                client.Send(NetworkSendCodes.ClientInfo, new ClientInfo { clientName = _name, firebaseId = _name + "-uid" });
                if (_character != null)
                {
                    client.Send(NetworkSendCodes.CharData, new PlayerCharacterData { characterNameMessage = _character, iconNameMessage = "", assetBundleNameMessage = "heroes", prefabNameMessage = "knight" });
                }
            });
            client.Connect("127.0.0.1", 1337);
            return client;
        }

        /// <summary>The GM device hosting the session: GM, the session, Host Session.</summary>
        protected void Host()
        {
            SeedSession(SignIn("Morgan"));
            StartDevice("gm");
            Act("tap GM", "tap " + SessionName, "tap Host Session");
            Until(() => GMNetworkManager.Instance.isBroadcasting);
        }

        /// <summary>The player device (character Bram) in the lobby; a GM played here serves and broadcasts on port 7777.</summary>
        protected Session Lobby(string _broadcast = "7777,4,Morgan,h1")
        {
            Session session = SeedSession(SignIn("Ayla"));
            StartDevice("player");
            Act("tap Create Character", "tap Knight", "type CharacterName Bram", "tap Create");
            Record(NetworkServer.RegisterHandler, MsgType.Connect, MsgType.Ready, NetworkSendCodes.ClientInfo, NetworkSendCodes.CharData, NetworkSendCodes.ArdentMessageData);
            NetworkServer.Listen(7777);
            NetworkDiscovery gm = new GameObject("PlayedGM").AddComponent<NetworkDiscovery>();
            (gm.broadcastData, gm.broadcastInterval) = (_broadcast, 200);
            gm.Initialize();
            gm.StartAsServer();
            Act("tap Player");
            return session;
        }

        /// <summary>Taps the played GM's game once listed; waits for the character to arrive.</summary>
        protected void JoinPlayedGm()
        {
            Until(() => PlayerNetworkManager.Instance.lobbyHostButtons.Count == 1);
            Act("tap Morgan's Game. / Max Players: 4");
            Until(() => Count(NetworkSendCodes.CharData) == 1);
        }

        /// <summary>The player joins; the played GM starts the game (party, session, _alsoSend). Returns the connection id.</summary>
        protected int PlayerInGame(Action<int> _alsoSend = null)
        {
            Session session = Lobby();
            JoinPlayedGm();
            int conn = Got[0].conn.connectionId;
            ArdentPartyDataMessage party = new ArdentPartyDataMessage();
            party.playerCharacters.Add(new PlayerCharacter { characterName = "Bram", assetBundleName = "heroes", prefabName = "knight" });
            party.playerCharacters.Add(new PlayerCharacter { characterName = "Nyx", assetBundleName = "scoundrels", prefabName = "rogue" });
            NetworkServer.SendToClient(conn, NetworkSendCodes.PartyData, new PlayerPartyData { partyData = party.ToByteArray() });
            NetworkServer.SendToClient(conn, NetworkSendCodes.SessionData, new SessionData { sessionAsByteArray = session.ToByteArray() });
            _alsoSend?.Invoke(conn);
            Until(() => VuforiaARController.Instance.HasStarted);
            return conn;
        }

        /// <summary>Shows a marker to the camera or takes it away.</summary>
        protected static string Show(string _marker, bool _found)
        {
            VuforiaBehaviour.ShowMarker(_marker, _found);
            return Act("screen");
        }

        protected static GameObject StageOn(string _marker)
        {
            Transform target = Engine.LiveObjects().First(_g => _g.name == _marker && _g.GetComponent<TrackableBehaviour>() != null).transform;
            return target.childCount == 0 ? null : target.GetChild(0).gameObject;
        }

        /// <summary>A stage's active parts.</summary>
        protected static string Parts(GameObject _stage) => string.Join(",", _stage.GetComponentsInChildren<Transform>().Where(_t => _t.childCount == 0).Select(_t => _t.name));
    }
}
