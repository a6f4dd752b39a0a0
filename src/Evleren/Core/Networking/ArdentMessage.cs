using System.Collections.Generic;
using Evleren.Core.Utils;

namespace Evleren.Core.Networking
{
    /// <summary>
    /// A text message between GM and player; it travels as bytes inside ArdentMessageData.
    /// </summary>
    [System.Serializable]
    public class ArdentMessage
    {
        /// <summary>The message text.</summary>
        public string Message { get; set; }

        /// <summary>The message as bytes.</summary>
        public byte[] ToByteArray()
        {
            return ByteWrapExtensions.Build(ByteWrapExtensions.SizeOf(Message), _wrap => _wrap.SetString(Message));
        }

        /// <summary>Reads what ToByteArray wrote.</summary>
        public void InitilizeFromByteArray(byte[] _data)
        {
            Message = _data == null ? null : new ByteWrap(_data).GetString();
        }
    }

    /// <summary>
    /// The party's characters, sent by the GM to every player inside PlayerPartyData.
    /// </summary>
    [System.Serializable]
    public class ArdentPartyDataMessage
    {
        /// <summary>The characters of the connected players.</summary>
        public List<PlayerCharacter> playerCharacters = new List<PlayerCharacter>();

        /// <summary>The characters as bytes (null names included).</summary>
        public byte[] ToByteArray()
        {
            int size = 4;
            foreach (PlayerCharacter character in playerCharacters)
            {
                size += ByteWrapExtensions.SizeOf(character.characterName) + ByteWrapExtensions.SizeOf(character.iconName)
                    + ByteWrapExtensions.SizeOf(character.assetBundleName) + ByteWrapExtensions.SizeOf(character.prefabName);
            }

            return ByteWrapExtensions.Build(size, _wrap =>
            {
                _wrap.SetSInt(playerCharacters.Count);
                foreach (PlayerCharacter character in playerCharacters)
                {
                    _wrap.SetString(character.characterName);
                    _wrap.SetString(character.iconName);
                    _wrap.SetString(character.assetBundleName);
                    _wrap.SetString(character.prefabName);
                }
            });
        }

        /// <summary>Reads what ToByteArray wrote into a new list.</summary>
        public void InitilizeFromByteArray(byte[] _data)
        {
            playerCharacters = new List<PlayerCharacter>();
            if (_data == null) { return; }

            ByteWrap byteWrap = new ByteWrap(_data);
            int count = byteWrap.GetSInt();
            for (int i = 0; i < count; i++)
            {
                playerCharacters.Add(new PlayerCharacter
                {
                    characterName = byteWrap.GetString(),
                    iconName = byteWrap.GetString(),
                    assetBundleName = byteWrap.GetString(),
                    prefabName = byteWrap.GetString()
                });
            }
        }
    }
}
