/*
 * Carries party bytes in a UNET message; Serialize and Deserialize must mirror each other so both
 * ends read the same layout.
 */
using UnityEngine.Networking;

namespace Evleren.Core.Networking{
    
    
    [System.Serializable]
    public class PlayerPartyData : MessageBase
    {
        public byte[] partyData;

        public override void Serialize(NetworkWriter writer)
        {
            writer.WriteBytesFull(partyData);
        }

        public override void Deserialize(NetworkReader reader)
        {
            // Reads back the length prefix written by WriteBytesFull, then that many bytes.
            partyData = reader.ReadBytesAndSize();
        }
    }
}
