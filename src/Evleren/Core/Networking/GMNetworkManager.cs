/*
 * Runs the game master's side of a local-network session on Unity's UNET. It advertises the game
 * through network discovery, listens for player connections and keeps connClients as the roster,
 * with the host's own entry (id 99) kept last. Handlers registered in Host fill in each player's
 * name, Firebase id and character as messages arrive, then push the party list and lobby display
 * back out. Visibility states sent to players are also recorded per Firebase id in
 * m_dataSentToPlayers, which outlives disconnects, so a player who reconnects under the same id
 * receives the full history again. Host must run first, since the handlers and per-player sends
 * rely on the roster and dictionary it resets and seeds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Evleren.Ardent.Data;
using Evleren.Core.Utils;
using UnityEngine.Networking;
using UnityEngine.UI;
using Evleren.Core.Assets;
using Evleren.Core.FirebaseFriends;
using System;
using UnityEngine.SceneManagement;
using System.Net;
using System.Linq;
using UnityEngine.Networking.NetworkSystem;

namespace Evleren.Core.Networking
{
	public class GMNetworkManager : NetworkDiscovery
	{
		/// <summary>
		/// Singleton reference set in Awake; a later instance removes its own component instead of
		/// replacing this one.
		/// </summary>
		public static GMNetworkManager Instance;
		public NetworkState netState;

		public VisibilityHandler visHandler;

		public int gamePort = 1337;
		public int maxClients = 10;

		public string hostName = "DefaultHostName";

		public bool isBroadcasting;
		public bool isInGame;

		private bool isLoadingMenu;

		/// <summary>
		/// Roster of known players. Client entries are inserted before the host entry, so the host
		/// entry added in Host stays at the last index; DisplayClientsInLobby depends on this.
		/// </summary>
		public List<PlayerInfo> connClients = new List<PlayerInfo>();
		public List<GameObject> lobbyClients = new List<GameObject>();

		/// <summary>
		/// History of visibility states per player, keyed by Firebase unique id rather than by
		/// connection. Disconnects do not clear it, so ResendVisibilityUpdates can replay it after
		/// a reconnect; only Host empties it.
		/// </summary>
		private Dictionary<string, PlayerRecievedData> m_dataSentToPlayers = new Dictionary<string, PlayerRecievedData>();

		private int clientCount
		{
			get { return connClients.Count; }
		}

		private class PlayerRecievedData
		{
			public PlayerInfo playerData;
			public List<ChosenStageData> recievedStageData = new List<ChosenStageData>();
		}

		#region This Scripts Methods

        private void Awake()
        {
            if (Instance == null)
                Instance = this;
            else
                Destroy(this);

            // Hides the built-in NetworkDiscovery debug GUI.
            showGUI = false;
        }

		private void Start()
		{
			Initialize();

			// The broadcast payload reads "port,maxClients,playerName,hash", for example
			// "1337,10,<name>,<hash>" with the defaults, where the hash is of the current time
			// string. It is built once here, so a later maxClients change in Host does not reach
			// it.
			Hash128 _hash = Hash128.Compute(Time.time.ToString());

			// Broadcast information
			broadcastData = string.Format("{0},{1},{2}", gamePort, maxClients, AppManager.Instance.playerName + "," + _hash);
		}

		#endregion

		#region Host Logic
		public void Host(int _maxClients)
		{
			// Resets per-session state so hosting again starts with an empty roster and history,
			// and re-arms the menu-load guard used by StopHosting.
			connClients.Clear();
			m_dataSentToPlayers.Clear();
			isLoadingMenu = false;
            maxClients = _maxClients;

            // Register the send/recieve calls  
            NetworkServer.RegisterHandler(MsgType.Connect, HostOnConnect);
            // Handlers are registered before Listen so that no connection or message arrives
            // without a handler in place.
            NetworkServer.RegisterHandler(NetworkSendCodes.ClientInfo, HostOnClientInfo);
            NetworkServer.RegisterHandler(MsgType.Ready, HostOnReady);
            NetworkServer.RegisterHandler(MsgType.Disconnect, HostOnDisconnect);
            NetworkServer.RegisterHandler(NetworkSendCodes.ArdentMessageData, HostOnArdentMessageData);
            NetworkServer.RegisterHandler(NetworkSendCodes.CharData, HostRecieveCharacterInfo);

            // Start the server
            NetworkServer.Listen(gamePort);
            isBroadcasting = true;

            // Launch Discovery Server
            StartAsServer();

            // Host added to the connected clients list
            string myHostName = Dns.GetHostName();
            // The host's address is the first entry the DNS lookup returns for this machine. The
            // host record uses id 99, which SendVisibilityUpdate treats as "deliver locally"
            // rather than over the network.
            string myIP = Dns.GetHostEntry(myHostName).AddressList[0].ToString();
            PlayerInfo _hostInfo = new PlayerInfo(myIP, "DefaultClientName", 0)
            {
                ip = myIP,
                id = 99,
                name = "Game Master",
                uniqueId = FirebaseFriends.FirebaseFriends.auth.CurrentUser.UserId
            };
            // As the first entry added, the host record stays last, because HostOnConnect inserts
            // each client before it.
            connClients.Add(_hostInfo);
            m_dataSentToPlayers.Add(_hostInfo.uniqueId, new PlayerRecievedData() { playerData = _hostInfo });
        }

        public void Cleanup()
        {
            // Unloads asset bundles before shutting the server down and returning to the menu.
            AssetBundleHandler.Instance.UnloadAllLoadedBundles();
            StopHosting();
        }

        public void StopHosting()
        {
            NetworkServer.Shutdown();

            isInGame = false;
            isBroadcasting = false;

            Scene gmControl = SceneManager.GetSceneByName("GMControl");
            Scene menu = SceneManager.GetSceneByName("MobileMenu");

            if(gmControl.isLoaded)
            {
                // Unloads the game scene only when the GMControl scene is loaded.
                SceneManager.UnloadSceneAsync((int)AppScene.Game);
            }

            // isLoadingMenu prevents a second additive menu load if StopHosting runs again before
            // the menu scene reports loaded; Host clears the flag.
            if (!menu.isLoaded && !isLoadingMenu)
            {
                SceneManager.LoadScene((int)AppScene.Menu, LoadSceneMode.Additive);
                isLoadingMenu = true;
            }
        }

		public void StopBroadcasting()
		{
			isBroadcasting = false;
			StopBroadcast();
		}

		/// <summary>
		/// Finds the target by IP address and records the state in that player's history before
		/// delivering it, so a reconnect replays it. The state is skipped if Contains already finds
		/// it. Assumes the IP matches a roster entry whose unique id is registered. The message
		/// copies the stage data's fields, with the interactable list flattened to an array.
		/// </summary>
		public void SendVisibilityUpdate(string _clientIp, string _markerID, ChosenStageData _toSend)
		{
			ChosenViewableState _toSendMessage = new ChosenViewableState()
			{
				stateName = _toSend.stateName,
				stateInfo = _toSend.stateInfo,
				viewState = (int)_toSend.myState,
				chosenIndex = _toSend.chosenIndex,
				chosenInteractables = _toSend.interactableIndexes.ToArray(),
				markerID = _markerID,
				stateRotation = _toSend.stateRotation
			};

			// The marker id is stored on the stage data itself, so the entry recorded in the
			// history carries it into later resends.
			_toSend.markerId = _markerID;
			PlayerInfo _player = connClients.FirstOrDefault(i => i.ip == _clientIp);
			var _playerData = m_dataSentToPlayers[_player.uniqueId];
			if (!_playerData.recievedStageData.Contains(_toSend))
			{
				_playerData.recievedStageData.Add(_toSend);
			}

			Debug.Log(_player.id);

			// The host's own entry has id 99 (see Host); every other id is a client connection.
			if (_player.id != 99)
			{
				NetworkServer.SendToClient(_player.id, NetworkSendCodes.VisibilityUpdate, _toSendMessage);
			}
			else
			{
				// The game master's own device applies the state directly through visHandler.
				visHandler.UpdateRecievedVisibility(_markerID, _toSend);
			}

			EventLogHandler.LogEvent("Visibility Update", "Player recieved a new state from the GM", new string[] { "Player Name: " + _player.name, "Player IP Address: " + _player.ip, "State Name: " + _toSend.stateName, "State Info: " + _toSend.stateInfo, "Assigned Marker: " + _markerID });
		}

		/// <summary>
		/// Builds the same message as SendVisibilityUpdate, but records it in every player's
		/// history, the host's included, and broadcasts it to all connections. Returns what
		/// SendToAll reports.
		/// </summary>
		public bool SendVisibilityUpdateToClients(string _markerID, ChosenStageData _toSend)
		{

			ChosenViewableState _toSendMessage = new ChosenViewableState()
			{
				stateName = _toSend.stateName,
				stateInfo = _toSend.stateInfo,
				viewState = (int)_toSend.myState,
				chosenIndex = _toSend.chosenIndex,
				chosenInteractables = _toSend.interactableIndexes.ToArray(),
				markerID = _markerID,
				stateRotation = _toSend.stateRotation
			};

			_toSend.markerId = _markerID;
			foreach (var playerData in m_dataSentToPlayers.Values)
			{
				if (!playerData.recievedStageData.Contains(_toSend))
				{
					playerData.recievedStageData.Add(_toSend);
				}
			}

			EventLogHandler.LogEvent("Global Visibility Update", "Every player recieved a new state from the GM", new string[] { "State Name: " + _toSend.stateName, "State Info: " + _toSend.stateInfo, "Assigned Marker: " + _markerID });
			return NetworkServer.SendToAll(NetworkSendCodes.VisibilityUpdate, _toSendMessage);
		}

		/// <summary>
		/// Wraps an already serialised session in a SessionData message and sends it to every
		/// connection.
		/// </summary>
		public bool DistributeSessionData(byte[] _sessionDataAsByteArray)
		{
			SessionData _sessionData = new SessionData
			{
				sessionAsByteArray = _sessionDataAsByteArray
			};

			EventLogHandler.LogEvent("Session Data Distribution", "Session Data has been sent from the GM to Players");
			return NetworkServer.SendToAll(NetworkSendCodes.SessionData, _sessionData);
		}

		/// <summary>
		/// Sends a message to the one player whose recorded IP matches, addressed by that player's
		/// connection id.
		/// </summary>
		public void DirectArdentMessage(ArdentMessage _ardentMessage, string _clientIp)
		{
			ArdentMessageData _msg = new ArdentMessageData();
			_msg.ardentMessage = _ardentMessage.ToByteArray();

			PlayerInfo _player = connClients.FirstOrDefault(i => i.ip == _clientIp);
			NetworkServer.SendToClient(_player.id, NetworkSendCodes.ArdentMessageData, _msg);

			EventLogHandler.LogEvent("Direct Message to Player", "The GM sent a message to a player", new string[]{"Client IP: " + _clientIp, "Message Contents: " + _ardentMessage.Message});
		}

		public bool AnnounceArdentMessage(ArdentMessage _ardentMessage)
		{
			ArdentMessageData _msg = new ArdentMessageData();
			_msg.ardentMessage = _ardentMessage.ToByteArray();

			EventLogHandler.LogEvent("Global Message", "Every player recieved a message from the GM", new string[]{"State Name: " + _ardentMessage.Message});
			return NetworkServer.SendToAll(NetworkSendCodes.ArdentMessageData, _msg);
		}

		/// <summary>
		/// Rebuilds the lobby list from scratch. Old entries are destroyed, then one prefab per
		/// client is created under the object tagged PlayerInfoList.
		/// </summary>
		public void DisplayClientsInLobby()
		{
			foreach (GameObject clientObject in lobbyClients)
			{
				Destroy(clientObject);
			}

			lobbyClients.Clear();

			Transform scrollLocation = GameObject.FindGameObjectWithTag("PlayerInfoList").transform;

			// Stops one short of the end to leave out the host entry, which is kept last. With a
			// host and two clients, Count is 3, so indices 0 and 1 are shown.
			for (int i = 0; i < connClients.Count - 1; i++)
			{
				GameObject _playerInfo = Instantiate(GMData.Instance.clientInfoPrefab, scrollLocation);
				Text _text = _playerInfo.GetComponentInChildren<Text>();
				_text.text = string.Format("Player Name: {0}\nPlayer Character: {1}", connClients[i].name, connClients[i].userCharacter == null ? "No Char" : connClients[i].userCharacter.characterName);
				lobbyClients.Add(_playerInfo);
			}
		}

		/// <summary>
		/// Gathers every roster entry that has chosen a character, the host's included if set, and
		/// broadcasts them as one party message. Returns false without sending when no one has a
		/// character; otherwise returns what SendToAll reports.
		/// </summary>
		public bool SendPartyToPlayers()
		{
			ArdentPartyDataMessage _party = new ArdentPartyDataMessage();
			Debug.Log("Sending Party to players.");
	
			foreach (var currentClient in connClients)
			{
				if (currentClient.userCharacter != null)
				{
					_party.playerCharacters.Add(currentClient.userCharacter);
					Debug.LogFormat("Character Added: {0}", currentClient.userCharacter.characterName);
				}
			}

			if (_party.playerCharacters.Count == 0) return false;

			PlayerPartyData _msg = new PlayerPartyData();
			_msg.partyData = _party.ToByteArray();

			return NetworkServer.SendToAll(NetworkSendCodes.PartyData, _msg);
		}
		#endregion

		#region HostRecieve

		// Host methods
		private void HostOnConnect(NetworkMessage message)
		{
			Debug.Log("[HOST] > A new client has CONNECTED!");

			// Looks to see if the player exists already
			// -1 denotes that the index isn't located, and therefore we can go ahead with adding them
			if (connClients.FindIndex(player => player.ip == message.conn.address) == -1)
			{
				// Add player to list
				PlayerInfo newPlayer = new PlayerInfo(_ip: message.conn.address, _id: message.conn.connectionId);
				// Inserting at Count - 1 puts the new client before the host entry, keeping the
				// host last; this needs the host entry already present, as Host provides. A client
				// connecting from an IP already in the roster is not added again.
				connClients.Insert(connClients.Count - 1, newPlayer);
				Debug.Log(message.conn.connectionId);
			}
		}

		/// <summary>
		/// Builds a PlayerCharacter from the received names for the sender, matched by connection
		/// id. It then rebroadcasts the party and, before the game starts, refreshes the lobby.
		/// </summary>
		private void HostRecieveCharacterInfo(NetworkMessage _message)
		{
			Debug.Log("[HOST] > Recieved a character from a user");
			PlayerCharacterData _charInfo = _message.ReadMessage<PlayerCharacterData>();
			var _info = connClients.Find(player => player.id == _message.conn.connectionId);
			// The history lookup uses the unique id set by HostOnClientInfo, so ClientInfo must
			// reach the host before the character data does.
			var _sendInfo = _info != null ? m_dataSentToPlayers[_info.uniqueId] : null;
			if (_info != null)
			{
                _info.userCharacter = new PlayerCharacter()
                {
                    iconName = _charInfo.iconNameMessage,
                    characterName = _charInfo.characterNameMessage,
                    assetBundleName = _charInfo.assetBundleNameMessage,
                    prefabName = _charInfo.prefabNameMessage
                };

				Debug.LogFormat("Character Name: {0}. Asset Bundle: {1}. Prefab: {2}.", _info.userCharacter.characterName, _info.userCharacter.assetBundleName, _info.userCharacter.prefabName);

                SendPartyToPlayers();

                if (!isInGame)
                    DisplayClientsInLobby();

                _sendInfo.playerData.name = _info.name;
			}
            else
            {
                Debug.LogError("Player isn't in list of connected clients.");
            }
		}

		/// <summary>
		/// Attaches the name and Firebase id to the sender's roster entry. A first-seen id gets a
		/// fresh history entry. An id already in the dictionary belongs to a returning player, so
		/// that player's stored states are resent.
		/// </summary>
		private void HostOnClientInfo(NetworkMessage _message)
		{
			// Get the message
			Debug.Log("[HOST] > An existing client has announced more info!");
			ClientInfo tClientInfo = _message.ReadMessage<ClientInfo>();

			// Add its name
			var _playerUpdate = connClients.Find(player => player.id == _message.conn.connectionId);

			if (_playerUpdate != null)
			{
                _playerUpdate.name = tClientInfo.clientName;
				_playerUpdate.uniqueId = tClientInfo.firebaseId;

				if (!m_dataSentToPlayers.ContainsKey(_playerUpdate.uniqueId))
				{
					m_dataSentToPlayers.Add(_playerUpdate.uniqueId, new PlayerRecievedData() { playerData = _playerUpdate });
				}
				else
				{
					ResendVisibilityUpdates(_playerUpdate);
				}
            }

			Debug.LogFormat("Is in game? {0}", isInGame);

			// A player joining mid-game needs the party, the session data and a refreshed GM view;
			// in the lobby, only the list needs redrawing.
			if (isInGame)
			{
				StartCoroutine(JoinGameInProgress());
				GMUIManager.Instance.CreatePlayerData();
				GMUIManager.Instance.UpdateAllViewableStates();
			}
			else
			{
				DisplayClientsInLobby();
			}
		}

		/// <summary>
		/// Waits one fixed update, then sends the party and the session bytes held by
		/// MenuUIController.
		/// </summary>
		IEnumerator JoinGameInProgress()
		{
			yield return new WaitForFixedUpdate();

			SendPartyToPlayers();

			bool res = DistributeSessionData(MenuUIController.Instance.dataToSend);
			Debug.Log("[HOST] > Did send session data to clients? " + res);
		}

		private void HostOnReady(NetworkMessage message)
		{
			Debug.Log("[HOST] > An existing client has signaled they are READY!");
			// Marks the sender ready, matched by connection id.
			PlayerInfo playerInfo = connClients.Find(i => i.id == message.conn.connectionId);

			if (playerInfo != null)
				playerInfo.isReady = true;
			else
				Debug.LogError("PlayerInfo player == null");
		}

		private void HostOnDisconnect(NetworkMessage message)
		{
			Debug.Log("[HOST] > A client just DISCONNECTED!");
			GMUIManager _ui = GMUIManager.Instance;

			// Removes the player from the roster and the GM UI by connection id, but keeps their
			// history in m_dataSentToPlayers for a reconnect. The party is then rebroadcast
			// without them.
			connClients.Remove(connClients.Find(i => i.id == message.conn.connectionId));
			_ui.playerData.Remove(_ui.playerData.Find(data => data.ID == message.conn.connectionId));
            _ui.CreatePlayerData();
			_ui.UpdateAllViewableStates();
			SendPartyToPlayers();
		}

		private void HostOnArdentMessageData(NetworkMessage _message)
		{
			Debug.Log("[HOST] > Got Message From CLIENT! > " + _message.conn.address);
			// Decodes a player's message from its byte form and appends it to the GM message log.
			ArdentMessageData _msg = _message.ReadMessage<ArdentMessageData>();

			ArdentMessage _initMessage = new ArdentMessage();
			_initMessage.InitilizeFromByteArray(_msg.ardentMessage);

			GMData.Instance.messageLog.Add(_initMessage);
		}

		/// <summary>
		/// Packs every state in the player's history into one byte array and sends it as a
		/// ReconnectViewStates message to the player's current connection.
		/// </summary>
		private void ResendVisibilityUpdates(PlayerInfo _player)
		{
			ReconnectViewStates _states = new ReconnectViewStates();

			List<ChosenStageData> _sentStates = m_dataSentToPlayers[_player.uniqueId].recievedStageData;
			List<byte[]> _stateBytes = _sentStates.Select(state => state.ToByteArray()).ToList();

			// The buffer allows two ints for the header, plus each state's bytes and two ints of
			// overhead per state. For two states of 20 and 30 bytes, that is 8 + 28 + 38 = 74
			// bytes.
			int _bufferLength = sizeof(int) * 2;
			foreach (byte[] _bytes in _stateBytes)
			{
				_bufferLength += _bytes.Length + sizeof(int) * 2;
			}
			byte[] _byteArray = new byte[_bufferLength];

			Core.Utils.ByteWrap _wrapper = new Core.Utils.ByteWrap(_byteArray);
			// The count of states is written first, followed by each serialised state in history
			// order.
			_wrapper.SetSInt(_sentStates.Count);
			for (int i = 0; i < _stateBytes.Count; i++)
			{
				_wrapper.JoinByteArray(_stateBytes[i]);
			}

			// Only the bytes the wrapper actually wrote, as reported by CurrentIndex, are copied
			// into the outgoing array, trimming any unused space at the end of the buffer.
			byte[] _copyOver = new byte[_wrapper.CurrentIndex()];

			for (int i = 0; i < _wrapper.CurrentIndex(); i++)
			{
				_copyOver[i] = _byteArray[i];
			}

			_states.previouslySentStates = _copyOver;

            NetworkServer.SendToClient(_player.id, NetworkSendCodes.PreviousVisData, _states);
		}
		#endregion

		/// <summary>
		/// Session phases; a StateUpdate message carries one of these as an int.
		/// </summary>
		public enum NetworkState
        {
			InLobby,
			StartGame,
			InGame,
			WaitingForPrefabs,
			View,
			Approach,
			Resolve
		}
	}
}
