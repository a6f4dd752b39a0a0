/*
 * Defines the host's record of a connected player and the UNET message types exchanged between the
 * game master and players, each identified by a NetworkSendCodes value when sent or registered.
 * Message classes that override Serialize and Deserialize read fields back in the same order they
 * wrote them, so both ends must agree on field order, and byte payloads travel in length-prefixed
 * form.
 */
using UnityEngine;
using UnityEngine.Networking;
using Evleren.Core.Utils;

namespace Evleren.Core.Networking
{
	/// <summary>
	/// One roster entry. id holds the UNET connection id (99 for the host), and uniqueId stays null
	/// until a ClientInfo message or the host setup assigns it.
	/// </summary>
	[System.Serializable]
	public class PlayerInfo
	{
		public string ip;
		public string name;
		public string uniqueId;
		public int id;

		public bool isReady;
		public bool hasDced;

		public PlayerCharacter userCharacter;

		/// <summary>
		/// Every parameter has a default, so callers pass only what they know; the ready and
		/// disconnect flags always start false.
		/// </summary>
		public PlayerInfo(string _ip = "0.0.0.0", string _name = "DefaultClientName", int _id = 0, PlayerCharacter _userChar = null)
		{
			ip = _ip;
			name = _name;
			id = _id;
			userCharacter = _userChar;

			isReady = false;
			hasDced = false;
		}
	}

	#region NetworkSendCodes
	/// <summary>
	/// These networkSend codes are a lot easier to read and maintain
	/// </summary>
	[System.Serializable]
	public class NetworkSendCodes
	{
		/// <summary>
		/// Custom message ids start at 1000, well above UNET's built-in MsgType values, so they
		/// cannot collide with Connect, Ready or Disconnect.
		/// </summary>
		public const short ClientInfo = 1000;
		public const short PrefabData = 1001;
		public const short VisibilityUpdate = 1002;
		public const short MarkerUpdate = 1003;
		public const short StartGame = 1004;
		public const short StateUpdate = 1005;
		public const short SessionData = 1006;
		public const short ArdentMessageData = 1007;
		public const short CharData = 1008;
		public const short PartyData = 1009;
		public const short PreviousVisData = 1010;
	}

	[System.Serializable]
	public class ClientInfo : MessageBase
	{
		public string clientName;
		public string firebaseId;

		/// <summary>
		/// Writes the name, then the Firebase id; Deserialize reads them back in that order.
		/// </summary>
		public override void Serialize(NetworkWriter writer)
		{
			writer.Write(clientName);
			writer.Write(firebaseId);
		}

		public override void Deserialize(NetworkReader reader)
		{
			clientName = reader.ReadString();
			firebaseId = reader.ReadString();
		}
	}

	/// <summary>
	/// Declares no Serialize or Deserialize override, leaving encoding to MessageBase;
	/// ChosenViewableState below does the same.
	/// </summary>
	[System.Serializable]
	public class PrefabData : MessageBase
	{
		public string[] prefabs;
	}

    [System.Serializable]
    public class ChosenViewableState : MessageBase
    {
        public string stateName;
        public string stateInfo;
        public int viewState;
        public int chosenIndex;
        public int[] chosenInteractables;
        public string markerID;
        public float stateRotation;
    }

	[System.Serializable]
	public class ReconnectViewStates : MessageBase
	{
		public byte[] previouslySentStates;

		public override void Serialize(NetworkWriter writer)
		{
			// WriteBytesFull writes a length before the bytes, which ReadBytesAndSize reads back.
			// The payload is the packed history built by ResendVisibilityUpdates.
			writer.WriteBytesFull(previouslySentStates);
		}

		public override void Deserialize(NetworkReader reader)
		{
			previouslySentStates = reader.ReadBytesAndSize();
		}
	}

	[System.Serializable]
	public class StateUpdate : MessageBase
	{
		public GMNetworkManager.NetworkState state;

		public override void Serialize(NetworkWriter writer)
		{
			// The state travels as its int value and is cast back on receipt, so both ends need
			// the same NetworkState member order.
			writer.Write((int)state);
		}

		public override void Deserialize(NetworkReader reader)
		{
			state = (GMNetworkManager.NetworkState)reader.ReadInt32();
		}
	}

	/// <summary>
	/// A little different to the others, as the object is sent as a byte array
	/// </summary>
	[System.Serializable]
	public class SessionData : MessageBase
	{
		public byte[] sessionAsByteArray;

		public override void Serialize(NetworkWriter writer)
		{
			writer.WriteBytesFull(sessionAsByteArray);
		}

		public override void Deserialize(NetworkReader reader)
		{
			sessionAsByteArray = reader.ReadBytesAndSize();
		}
	}

	[System.Serializable]
	public class ArdentMessageData : MessageBase
	{
		/// <summary>
		/// Holds an ArdentMessage in byte form, produced by ToByteArray and decoded on the host by
		/// InitilizeFromByteArray.
		/// </summary>
		public byte[] ardentMessage;

		public override void Serialize(NetworkWriter writer)
		{
			writer.WriteBytesFull(ardentMessage);
		}
		public override void Deserialize(NetworkReader reader)
		{
			ardentMessage = reader.ReadBytesAndSize();
		}
	}

	[System.Serializable]
	public class PlayerCharacterData : MessageBase
	{
		public string iconNameMessage;
        public string characterNameMessage;
		public string assetBundleNameMessage;
		public string prefabNameMessage;

		public override void Serialize(NetworkWriter writer)
		{
			// Writes four strings in a fixed order, which Deserialize mirrors.
			writer.Write(iconNameMessage);
            writer.Write(characterNameMessage);
			writer.Write(assetBundleNameMessage);
			writer.Write(prefabNameMessage);
		}

		public override void Deserialize(NetworkReader reader)
		{
            iconNameMessage = reader.ReadString();
			characterNameMessage = reader.ReadString();
			assetBundleNameMessage = reader.ReadString();
			prefabNameMessage = reader.ReadString();
		}
	}
	#endregion
}
