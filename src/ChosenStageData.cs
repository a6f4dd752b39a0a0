using System.Collections.Generic;
using System.Linq;
using Evleren.Ardent.Data;
using Evleren.Core.Utils;

/// <summary>
/// One state of a stage (approach, view, reveal or resolve): which of the prefab's states and interactables it shows, its
/// text, tags and rotation, and the marker it was sent for. Compared by value over its own fields (not the marker), so a
/// state that arrives over the network matches the one stored.
/// </summary>
[System.Serializable]
public class ChosenStageData
{
    public string stateName = string.Empty;
    public string stateInfo = string.Empty;
    /// <summary>The marker the state was sent for (set by the GM when sending).</summary>
    public string markerId = string.Empty;
    public VisState myState;
    /// <summary>Index into the selector's state list (Approach for e_Approach, View otherwise).</summary>
    public int chosenIndex;
    public List<int> interactableIndexes = new List<int>();
    public List<Tag> tags = new List<Tag>();
    public float stateRotation;

    /// <summary>The state as bytes, markerId included.</summary>
    public byte[] ToByteArray()
    {
        List<byte[]> tagBytes = new List<byte[]>();
        int size = ByteWrapExtensions.SizeOf(stateName) + ByteWrapExtensions.SizeOf(stateInfo) + ByteWrapExtensions.SizeOf(markerId) + 20 + 4 * interactableIndexes.Count;
        foreach (Tag tag in tags)
        {
            tagBytes.Add(tag.ToByteArray());
            size += 4 + tagBytes[tagBytes.Count - 1].Length;
        }

        return ByteWrapExtensions.Build(size, _wrap =>
        {
            _wrap.SetString(stateName);
            _wrap.SetString(stateInfo);
            _wrap.SetString(markerId);
            _wrap.SetSInt((int)myState);
            _wrap.SetSInt(chosenIndex);
            _wrap.SetFloat(stateRotation);
            _wrap.SetSInt(interactableIndexes.Count);
            foreach (int index in interactableIndexes)
            {
                _wrap.SetSInt(index);
            }
            _wrap.SetSInt(tagBytes.Count);
            foreach (byte[] bytes in tagBytes)
            {
                _wrap.JoinByteArray(bytes);
            }
        });
    }

    /// <summary>Reads what ToByteArray wrote.</summary>
    public void InitilizeFromByteArray(byte[] _data)
    {
        interactableIndexes = new List<int>();
        tags = new List<Tag>();
        if (_data == null) { return; }

        ByteWrap byteWrap = new ByteWrap(_data);
        stateName = byteWrap.GetString();
        stateInfo = byteWrap.GetString();
        markerId = byteWrap.GetString();
        myState = (VisState)byteWrap.GetSInt();
        chosenIndex = byteWrap.GetSInt();
        stateRotation = byteWrap.GetFloat();
        int count = byteWrap.GetSInt();
        for (int i = 0; i < count; i++)
        {
            interactableIndexes.Add(byteWrap.GetSInt());
        }
        count = byteWrap.GetSInt();
        for (int i = 0; i < count; i++)
        {
            Tag tag = new Tag();
            tag.InitilizeFromByteArray(byteWrap.GetByteArray());
            tags.Add(tag);
        }
    }

    #region Equality
    /// <summary>Equal when name, info, state, chosen index, interactables, rotation and tags match.</summary>
    public override bool Equals(object _other)
    {
        ChosenStageData other = _other as ChosenStageData;
        return !ReferenceEquals(other, null) && stateName == other.stateName && stateInfo == other.stateInfo && myState == other.myState &&
               chosenIndex == other.chosenIndex && stateRotation == other.stateRotation &&
               interactableIndexes.SequenceEqual(other.interactableIndexes) && tags.SequenceEqual(other.tags);
    }

    /// <summary>Hash of name, state and chosen index.</summary>
    public override int GetHashCode()
    {
        return System.HashCode.Combine(stateName, myState, chosenIndex);
    }

    /// <summary>Value equality.</summary>
    public static bool operator ==(ChosenStageData _a, ChosenStageData _b)
    {
        return ReferenceEquals(_a, _b) || (!ReferenceEquals(_a, null) && _a.Equals(_b));
    }

    /// <summary>Value inequality.</summary>
    public static bool operator !=(ChosenStageData _a, ChosenStageData _b)
    {
        return !(_a == _b);
    }
    #endregion
}
