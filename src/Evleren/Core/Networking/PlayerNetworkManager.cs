/*
 * Finds game-master sessions from local-network broadcasts, lists them as lobby buttons and
 * connects the player to the one chosen. Each broadcast becomes a ServerInformation entry. Its
 * ping count is refreshed by every new broadcast and lowered once a second by ClearHostData, so
 * hosts that fall silent leave the list. JoinHost registers a handler for every message type
 * before connecting. On connect the client sends its identity and character. The other handlers
 * then take in the session, visibility, message, party and earlier-state data. isInGame splits
 * lobby behaviour from in-session behaviour across these handlers, and visHandler is shared with
 * the Marker components that show each stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Evleren.Core.Data;
using Evleren.Core.Utils;
using Evleren.Ardent.Data;
using Evleren.Ardent.UI;
using Firebase.Auth;
using Firebase.Database;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Vuforia;


namespace Evleren.Core.Networking
{
    /// <summary>
    /// NetworkDiscovery script that handles managing server information and connecting clients to host, as well as sending
    /// player character data upon network setup. Another major function it has is sending all the networked data between client and host, including:
    /// visibility setting data, ardent messaging, and starting the session.
    /// </summary>
    public class PlayerNetworkManager : NetworkDiscovery
    {
        #region Network Variables
        [Header("Player Data")]
        public string clientName = "DefaultClientName";                                                         //Stores client's firebase display name. Is given to host when connecting 

        [Header("Server Information")]
        public List<string> knownAddresses = new List<string>();                                                //Holds already recieved server addresses 
        public List<ServerInformation> knownHosts = new List<ServerInformation>();                              //Holds all the recieved server information objects 
        /// <summary>
        /// Its count is compared with hostCount in DisplayHostInLobby to decide whether the button
        /// list must be rebuilt.
        /// </summary>
        public List<GameObject> lobbyHostButtons = new List<GameObject>();                                      //Prefab instances of the given hosts with options to join their sessions 

        [Header("Stored Network Instances")]
        public NetworkClient netClient;                                                                         //Network Client object which is used to manage connection
        /// <summary>
        /// Read by the visibility and earlier-state handlers and by Marker, so it has to be set
        /// before those messages arrive or a stage is found.
        /// </summary>
        public VisibilityHandler visHandler;                                                                    //Client's handler for managing visibility and toggling objects based on recieved visibility states

        /// <summary>
        /// Marker checks this against null to choose the player path over the GM path.
        /// </summary>
        public static PlayerNetworkManager Instance;                                                            //Singleton instance

        private int hostCount { get { return knownHosts.Count; } }                                              //Getting the number of hosts we have locally
        public bool isSearchingForHosts;                                                                        //flag for controlling whether we should start a host search  
        /// <summary>
        /// Set true in ClientOnSessionData and false in Disconnect; while true, lobby redraws stop
        /// and visibility updates are applied.
        /// </summary>
        public bool isInGame;                                                                                   //Flag flipped when connecting to host 
        /// <summary>
        /// Only ever set to true here, after the new party list has been stored in
        /// PlayerData.Instance.partyCharacters.
        /// </summary>
        public bool refreshParty { get; set; }                                                                  //Flag flipped when recieving updated party information from the host 
        #endregion

        /// <summary>
        /// Getting the singleton instance and getting playername from stored firebase data
        /// </summary>
        void Awake()
        {
            // The first instance to wake becomes the singleton; a later one destroys only this
            // component, not its GameObject.
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(this);
            }
            // AppManager.Instance must already exist when this runs.
            clientName = AppManager.Instance.playerName;
        }

        /// <summary>
        /// Setting and configuring network discovery object, and clearing data after local host data is cleared.
        /// </summary>
        void Start()
        {
            // Hides the built-in NetworkDiscovery debug panel, since hosts are shown through
            // lobbyHostButtons instead.
            showGUI = false;
            // Initialize sets up the discovery socket and must come before StartAsClient in
            // SearchForHosts; ClearHostData then starts the once-a-second decay loop.
            Initialize();
            SearchForHosts();
            ClearHostData();
        }

        /// <summary>
        /// Private action to load old visibility state data into the new visibility handler
        /// </summary>
        private Action m_OldDataAction;

        /// <summary>
        /// Cleaning up Vuforia delegate reference 
        /// </summary>
        void OnDestroy()
        {
            VuforiaARController.Instance.UnregisterVuforiaStartedCallback(m_OldDataAction);
        }

        #region Search and Cleanup
        /// <summary>
        /// Delete server information objects and clear the server adresses list
        /// </summary>
        private void ClearHostData()
        {
            // Walks backwards so RemoveAt does not shift the entries still to be visited. Each
            // pass lowers a host's ping count by one: a host set to 3 by a broadcast is removed on
            // the third pass with no new broadcast (3→2→1→0).
            for(int i = knownHosts.Count - 1; i >= 0; i--)
            {
                // While session data is downloading, the remaining hosts are not decayed on this
                // pass, but the loop is still rescheduled below.
                if (PlayerData.Instance.sessionInit.isDownloading) break;
                if(knownHosts[i].ServerDecay())
                {
                    knownAddresses.Remove(knownHosts[i].hostIp);
                    knownHosts.RemoveAt(i);
                    // Rebuilds the lobby after each removal; DisplayHostInLobby itself does
                    // nothing once in game.
                    DisplayHostInLobby();
                }
            }
            // Invoke by method name runs this check again one second later, which makes it a
            // repeating timer.
            Invoke("ClearHostData", 1.0f);
        }

        /// <summary>
        /// Callback from the client scene you see as soon as you log in, that looks for a host
        /// When host found will create a host object and into a list of hosts we have found.
        /// </summary>
        /// <param name="fromAddress"></param>
        /// <param name="data"></param>
        public override void OnReceivedBroadcast(string fromAddress, string data)
        {
            // The payload is read by position as port, max players, host name and hash; for
            // example "7777,4,Host,h1" gives port 7777 and 4 players.
            var broadcastFields = data.Split(',').ToList<String>();
            int _parsedPort, _parsedMaxPlayers;
            // Checks the field count and the same two integer fields that BroadcastData reads with
            // int.Parse and index 3, so its constructor cannot throw on a payload that passes
            // here.
            if (broadcastFields.Count < 4 || !int.TryParse(broadcastFields[0], out _parsedPort) || !int.TryParse(broadcastFields[1], out _parsedMaxPlayers))
            {
                Debug.LogWarningFormat("Ignoring malformed broadcast from {0}", fromAddress);
                return;
            }
            BroadcastData _bdData = new BroadcastData(broadcastFields);

            // Hosts are keyed by sender address, so repeated broadcasts from one machine refresh a
            // single entry.
            if (knownAddresses.Contains(fromAddress) == false)
            {
                //if we don't know the server address then we add a new one and add a server info object in our list
                ServerInformation info = new ServerInformation(_bdData.maxPlayers, fromAddress, _bdData.hostName, _bdData.gamePort);
                knownAddresses.Add(fromAddress);
                knownHosts.Add(info);
                // Overrides the constructor's default of 5, so a new host survives three decay
                // passes without another broadcast.
                info.pingCount = 3;
            }
            else
            {
                //if we do know the address then search all our server info objects, match them with the broadcasted information and then reset the ping count
                foreach (ServerInformation info in knownHosts)
                {
                    // Every entry with this address is refreshed.
                    if (info.hostIp == fromAddress)
                    {
                        info.pingCount = 3;
                    }
                }
            }
            // No lobby redraw happens once a session has started.
            if(isInGame == false)
                DisplayHostInLobby();
        }
        #endregion

        #region Connection
        /// <summary>
        /// Disconnecting from the host. Resetting the data, disabling the AR view and loading back into main lobby.
        /// </summary>
        public void Disconnect()
        {
            //reset networking
            netClient.Disconnect();

            //Cleanup
            AppManager.Instance.ResetData();
            // Vuforia is stopped before the AR scene is unloaded; the PlayerData scene is then
            // loaded additively so the lobby returns.
            VuforiaBehaviour.Instance.enabled = false;
            SceneManager.UnloadSceneAsync("PlayerARView");
            AppManager.Instance.datasetLoader.ResetData();
            SceneManager.LoadScene((int)AppManager.SceneNames.PlayerData, LoadSceneMode.Additive);

            // Clearing this lets later broadcasts redraw the lobby again.
            isInGame = false;
        }
        #endregion

        #region Client Message functions
        /// <summary>
        /// Storing the name the client is known by.
        /// </summary>
        /// <param name="_clientName"></param>
        public void SetClientName(string _clientName)
        {
            clientName = _clientName;
        }

        /// <summary>
        /// Clean up local networking data
        /// </summary>
        public void CleanUp()
        {
            isSearchingForHosts = false;
            StopAllCoroutines();
            // StopBroadcast also stops the client-side listening started by StartAsClient, so no
            // new hosts arrive after this.
            StopBroadcast();
            foreach (var host in lobbyHostButtons)
            {
                Destroy(host);
            }
            lobbyHostButtons.Clear();
            AssetBundleHandler.Instance.UnloadAllLoadedBundles();
        }
        #endregion

        /// <summary>
        /// StartAsClient starts listening; each host found arrives through OnReceivedBroadcast.
        /// </summary>
        public void SearchForHosts()
        {
            isSearchingForHosts = true;
            StartAsClient();
        }

        /// <summary>
        /// Updating the prefab instance to display the host information upon finding a host, as well as adding listening events to connect to it if chosen.
        /// </summary>
        public void DisplayHostInLobby()
        {
            if (isInGame) return;

            // Equal counts are taken to mean the buttons are current, so no rebuild happens.
            if(lobbyHostButtons.Count == hostCount)
            {
                return;
            }
            Debug.Log("Redoing host lobby list");
            foreach (GameObject _HostButtons in lobbyHostButtons)
            {
                Destroy(_HostButtons);
            }
            lobbyHostButtons.Clear();

            // The parent is found by tag. If the lobby UI is not loaded, the list is left empty
            // and the next count mismatch tries again.
            var _lookForParent = GameObject.FindGameObjectWithTag("HostBtnList");
            if(_lookForParent == null)
            {
                return;
            }

            foreach (ServerInformation _loopedHosts in knownHosts)
            {
                GameObject _instHInfo = Instantiate(PlayerData.Instance.hostInfoPrefab, _lookForParent.transform);
                Button _hostButton = _instHInfo.GetComponent<Button>();
                Text _hostText = _hostButton.GetComponentInChildren<Text>();
                // Shows the host name and max players; joining passes the whole ServerInformation,
                // including the port taken from the broadcast.
                _hostText.text = string.Format("{0}'s Game.\nMax Players: {1}", _loopedHosts.hostName, _loopedHosts.maxPlayers);
                _hostButton.onClick.AddListener(delegate { JoinHost(_loopedHosts); });
                lobbyHostButtons.Add(_hostButton.gameObject);
            }
            _lookForParent.GetComponent<SetContentSize>().ResizeDelay(0.1f);
        }

        #region Connect Auto Sign On and Networking Connection Functions
        /// <summary>
        /// After client has successfully connected to host, additional connect functions are called to send gathered data to host
        /// </summary>
        /// <param name="_serverInfo"></param>
        public void JoinHost(ServerInformation _serverInfo)
        {
            //Setting up networking, registering listening events
            netClient = new NetworkClient();
            // Each join builds a fresh NetworkClient. All handlers are registered before Connect
            // so no message is missed once the connection opens.
            netClient.RegisterHandler(MsgType.Connect, ClientOnConnect);
            netClient.RegisterHandler(MsgType.Disconnect, ClientOnDisconnect);
            netClient.RegisterHandler(MsgType.Error, ClientOnError);

            //Ardent data messaging
            netClient.RegisterHandler(NetworkSendCodes.VisibilityUpdate, ClientOnVisibilityUpdateData);
            netClient.RegisterHandler(NetworkSendCodes.SessionData, ClientOnSessionData);
            netClient.RegisterHandler(NetworkSendCodes.ArdentMessageData, ClientOnArdentMessageData);

            //Party Information
            netClient.RegisterHandler(NetworkSendCodes.PartyData, ClientRecievedPartyInfo);

            //Old State Information
            netClient.RegisterHandler(NetworkSendCodes.PreviousVisData, ClientOnRecievedOldData);

            // Connect returns at once; ClientOnConnect or ClientOnError runs later when the
            // attempt finishes.
            netClient.Connect(_serverInfo.hostIp, _serverInfo.hostPort);
            Debug.Log("Joined Host");
        }

        /// <summary>
        /// When client connects to HOST, this will activate
        /// </summary>
        /// <param name="_message"></param>
        void ClientOnConnect(NetworkMessage _message)
        {
            Debug.Log("[CLIENT] > Connected to HOST!");
            // The connection is marked ready first. Then the player's name and Firebase user id
            // are sent, the character is sent through PlayerData.SendCharToGM, and role selection
            // opens.
            ClientScene.Ready(netClient.connection);
            ClientInfo _cInfo = new ClientInfo();
            _cInfo.clientName = AppManager.Instance.playerName;
            _cInfo.firebaseId = FirebaseFriends.FirebaseFriends.user.UserId;
            netClient.Send(NetworkSendCodes.ClientInfo, _cInfo);
            PlayerData.Instance.SendCharToGM();
            MenuUIController.Instance.EnableMenuElement((int)MenuUIController.MenuElements.SelectRole);
        }

        /// <summary>
        /// Sending the chosen character's data to the host
        /// </summary>
        /// <param name="_toSend"></param>
        public void SendCharacter(PlayerCharacter _toSend)
        { 
            // Only four strings are sent: the names of the character, icon, asset bundle and
            // prefab, which the receiver uses to find the model.
            PlayerCharacterData _dataToSend = new PlayerCharacterData
            {
                characterNameMessage = _toSend.characterName,
                iconNameMessage = _toSend.iconName,
                assetBundleNameMessage = _toSend.assetBundleName,
                prefabNameMessage = _toSend.prefabName
            };

            Debug.LogFormat("Send character data. Char Name: {0}. Asset Bundle: {1}. Prefab Name: {2}.", _toSend.characterName, _toSend.assetBundleName, _toSend.prefabName);
            netClient.Send(NetworkSendCodes.CharData, _dataToSend);
        }

        /// <summary>
        /// Sending an ardent message from the client to the host
        /// </summary>
        /// <param name="_ardentMessage"></param>
        public void ClientMessageHost(ArdentMessage _ardentMessage)
        {
            Debug.Log("[CLIENT] > Sent Message to Host");
            ArdentMessageData _messageData = new ArdentMessageData();
            // The message goes out as bytes under the same ArdentMessageData type that
            // ClientOnArdentMessageData reads when the host replies.
            _messageData.ardentMessage = _ardentMessage.ToByteArray();
            netClient.Send(NetworkSendCodes.ArdentMessageData, _messageData);
        }

        /// <summary>
        /// When client disconnects to HOST, this will activate
        /// </summary>
        /// <param name="_message"></param>
        void ClientOnDisconnect(NetworkMessage _message)
        {
            Debug.Log("[CLIENT] > Lost connection to HOST!");
            // In a session, a lost connection tears everything down and checks Wi-Fi. In the
            // lobby, it only reopens the lobby panel.
            if (isInGame)
            {
                Disconnect();
                if(AppManager.Instance.CheckWifiConnection() == false)
                {
                    ErrorHandler.Instance.DisplayDialogueBox("Wifi Not Enabled", "Ardent Roleplay requires a wifi connection to join a session hosted by a GM. Please enable your Wifi", null);
                }
                isInGame = false;
            }
            else
            {
                MenuUIController.Instance.EnableMenuElement((int)MenuUIController.MenuElements.LobbyPanel);
            }

            // The client is shut down either way; JoinHost creates a new one for the next attempt.
            netClient.Shutdown();
        }
        #endregion

        /// <summary>
        /// Logging client errors
        /// </summary>
        /// <param name="message"></param>
        void ClientOnError(NetworkMessage message)
        {
            // Only the error code is logged; the connection state is left as it is.
            var _msg = message.ReadMessage<UnityEngine.Networking.NetworkSystem.ErrorMessage>();
            Debug.Log("[CLIENT] > Got an ERROR, " + _msg.errorCode);
        }
        #region Ardent Data Functions

        /// <summary>
        /// This will update the stored visibility state of a marker's stage when a new state is chosen by the host.
        /// </summary>
        /// <param name="_message"></param>
        void ClientOnVisibilityUpdateData(NetworkMessage _message)
        {
            // Updates are ignored until session data has arrived and isInGame is set.
            if (isInGame == false) return;

            //Net message being read and storing the information in new storage
            ChosenViewableState _ViewStackMessage = _message.ReadMessage<ChosenViewableState>();
            // Copies the network message into the locally stored form, casting the integer
            // viewState to VisState.
            ChosenStageData _localViewStackInfo = new ChosenStageData()
            {
                stateName = _ViewStackMessage.stateName,
                stateInfo = _ViewStackMessage.stateInfo,
                myState = (VisState)_ViewStackMessage.viewState,
                chosenIndex = _ViewStackMessage.chosenIndex,
                stateRotation = _ViewStackMessage.stateRotation
            };
            _localViewStackInfo.interactableIndexes.AddRange(_ViewStackMessage.chosenInteractables);

            string _markerID = _ViewStackMessage.markerID;

            // The state is stored first so a marker found later can apply it. Marking the stage
            // transform visible lets Marker.OnTrackingFound spawn its object.
            visHandler.UpdateRecievedVisibility(_markerID, _localViewStackInfo);
            PlayerData.Instance.sessionInit.currentSessionData.GetStageTransform(_markerID).isVisible = true;

            Debug.LogFormat("Recieved visibility data. Stage Name: {0}. Stage Stage: {1}. Chosen Index: {2}. Interactable Count: {3}.", _localViewStackInfo.stateName, 
                _localViewStackInfo.myState, _localViewStackInfo.chosenIndex, _localViewStackInfo.interactableIndexes.Count);

            //If the current marker object has it's initial setup validated and ready for retrieval, we are going to call for it to toggle the object based on incoming info
            //instead of waiting for it to be seen and setup.
            if(visHandler.receivedVisibilityData[_markerID].viewStateSelector != null)
            {
                visHandler.ToggleVisData(_markerID, _localViewStackInfo);
            }
        }

        /// <summary>
        /// Recieves all the information needed about the host's session, including other players and their characters, as well as the stage transforms and where objects are placed
        /// </summary>
        /// <param name="_message"></param>
        void ClientOnSessionData(NetworkMessage _message)
        {
            // A second session message is ignored so the AR scene is not loaded twice.
            if (isInGame)
            {
                Debug.Log("Already in game");
                return;
            }
            Debug.Log("[CLIENT] > Got File From HOST! Loading Player Scene");

            SessionData sessionData = _message.ReadMessage<SessionData>();
            // The session bytes are written under persistentDataPath before the AR scene loads and
            // InitSessionData runs.
            CoreFileIO.SaveBinaryFile(Application.persistentDataPath, "SessionFolder/SessionData.bin", sessionData.sessionAsByteArray);

            // Swaps the lobby scene for the AR scene, then starts session setup as a coroutine on
            // this manager.
            SceneManager.UnloadSceneAsync((int)AppManager.SceneNames.PlayerData);

            SceneManager.LoadScene("PlayerARView", LoadSceneMode.Additive);
            StartCoroutine(PlayerData.Instance.InitSessionData());

            // Set here, so from now on visibility updates are applied and broadcasts no longer
            // redraw the lobby.
            isInGame = true;
        }

        /// <summary>
        /// Client is recieving ardent messages and is storing them and then reloading the corresponding panel, if it is open.
        /// </summary>
        /// <param name="_message"></param>
        void ClientOnArdentMessageData(NetworkMessage _message)
        {
            Debug.Log("[CLIENT] > Got Message From HOST!");

            //Reading and storing the incoming message. Reloading the view if its currently open.
            ArdentMessageData _ardentMsgRecieved = _message.ReadMessage<ArdentMessageData>();
            ArdentMessage newMessage = new ArdentMessage();
            newMessage.InitilizeFromByteArray(_ardentMsgRecieved.ardentMessage);
            // Appended to the player's log, and the message indicator is switched on.
            PlayerData.Instance.messageLog.Add(newMessage);

            PlayerUIController.Instance.SetMessageSpriteState(true);
        }

        /// <summary>
        /// Recieving updated party information from the host as well as correct character data being sent, called after displaying characters in party panel.
        /// </summary>
        /// <param name="_message"></param>
        void ClientRecievedPartyInfo(NetworkMessage _message)
        {
            Debug.Log("[CLIENT] > Got Party Info From HOST!");

            PlayerPartyData _partyData = _message.ReadMessage<PlayerPartyData>();
            ArdentPartyDataMessage _newData = new ArdentPartyDataMessage();
            _newData.InitilizeFromByteArray(_partyData.partyData);

            // The whole party list is replaced, not merged.
            PlayerData.Instance.partyCharacters = _newData.playerCharacters;
            refreshParty = true;
        }

        /// <summary>
        /// Recieving information of all the States that have been sent by the GM to the host since the session started. Used to populate state VIS data,
        /// which determines how objects should act and if they can show up under player view.
        /// </summary>
        /// <param name="_message"></param>
        void ClientOnRecievedOldData(NetworkMessage _message)
        {
            Debug.Log("[CLIENT] > Recieved Old Vis Data");

            //The message recieved and from delegate, in case we need to toggle
            ReconnectViewStates prevViewStates = _message.ReadMessage<ReconnectViewStates>();
            // Any callback queued by an earlier message is dropped, so only the latest set of
            // states is replayed.
            if(m_OldDataAction != null)
            {
                VuforiaARController.Instance.UnregisterVuforiaStartedCallback(m_OldDataAction);
            }

            // The lambda keeps the received message and runs once Vuforia has started.
            m_OldDataAction = (() =>
            {
                // The bytes hold a signed count followed by that many byte arrays, each one a
                // serialized ChosenStageData.
                ByteWrap _recievedBytes = new ByteWrap(prevViewStates.previouslySentStates);
                int arrayCount = _recievedBytes.GetSInt();

                //each visibility data entry
                for(int i = 0; i < arrayCount; i++)
                {
                    //Create storage and read the stored bytes
                    ChosenStageData _newVisStorage = new ChosenStageData();
                    // Entries are only stored, unlike live updates; a Marker applies the current
                    // state when it is next found.
                    _newVisStorage.InitilizeFromByteArray(_recievedBytes.GetByteArray());

                    //Updating the recieved data
                    visHandler.UpdateRecievedVisibility(_newVisStorage.markerId, _newVisStorage);
                }
            });

            //Subscribing to assure all Datasets are loaded and that we have a full dataset 
            VuforiaARController.Instance.RegisterVuforiaStartedCallback(m_OldDataAction);            
        }
        #endregion
    }

    /// <summary>
    /// Storage class for all the broadcasted server information
    /// </summary>
    public class ServerInformation
    {
        public int maxPlayers;
        /// <summary>
        /// Defaults to -1; no caller here passes another value.
        /// </summary>
        public int hostId;
        public int hostPort;
        public string hostIp;
        public string hostName;
        /// <summary>
        /// Overwritten with 3 by OnReceivedBroadcast.
        /// </summary>
        public int pingCount = 5;

        public ServerInformation(int _maxPlayers, string _hostIp, string _hostName, int _hostPort, int _hostId = -1)
        {
            maxPlayers = _maxPlayers;
            hostId = _hostId;
            hostIp = _hostIp;
            hostName = _hostName;
            hostPort = _hostPort;
        }

        /// <summary>
        /// This will count down from 5 to 0, if zero is reached, the server has been determined to be stale (no longer hosting the game)
        /// </summary>
        /// <returns>True or false, if false the server is dying out</returns>
        public bool ServerDecay()
        {
            // Decrements, then returns true once the count reaches zero or below, which is when
            // ClearHostData removes the host.
            pingCount -= 1;
            if (pingCount <= 0)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Parses the four comma-separated broadcast fields by position. OnReceivedBroadcast checks the
    /// count and both integers first, because int.Parse and data[3] throw on bad input.
    /// </summary>
    public class BroadcastData
    {
        public int gamePort;
        public int maxPlayers;
        public string hostName;
        public string uniqueHash;

        public BroadcastData(List<String> data)
        {
            gamePort = int.Parse(data[0]);
            maxPlayers = int.Parse(data[1]);
            hostName = data[2];
            uniqueHash = data[3];
        }
    }
}
