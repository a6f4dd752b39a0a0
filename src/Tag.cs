using Evleren.Core.Utils;

/// <summary>
/// A tag of a state (value and type, e.g. "Goblin" : "Enemy"). Two tags are equal when value and type match, so tags read
/// back from bytes match the sheet's tags.
/// </summary>
[System.Serializable]
public class Tag
{
    /// <summary>The tag's value.</summary>
    public string TagValue { get; set; }
    /// <summary>The tag's type.</summary>
    public string TagType { get; set; }

    /// <summary>An empty tag, filled by InitilizeFromByteArray.</summary>
    public Tag() { }

    /// <summary>A tag with a value and a type.</summary>
    public Tag(string _tagValue, string _tagType)
    {
        TagValue = _tagValue;
        TagType = _tagType;
    }

    /// <summary>Value and type as bytes.</summary>
    public byte[] ToByteArray()
    {
        return ByteWrapExtensions.Build(ByteWrapExtensions.SizeOf(TagValue) + ByteWrapExtensions.SizeOf(TagType), _wrap =>
        {
            _wrap.SetString(TagValue);
            _wrap.SetString(TagType);
        });
    }

    /// <summary>Reads what ToByteArray wrote.</summary>
    public void InitilizeFromByteArray(byte[] _data)
    {
        if (_data == null) { return; }
        ByteWrap byteWrap = new ByteWrap(_data);
        TagValue = byteWrap.GetString();
        TagType = byteWrap.GetString();
    }

    #region Equality
    /// <summary>Equal when value and type match.</summary>
    public override bool Equals(object _other)
    {
        Tag other = _other as Tag;
        return other != null && TagValue == other.TagValue && TagType == other.TagType;
    }

    /// <summary>Hash of value and type.</summary>
    public override int GetHashCode()
    {
        return System.HashCode.Combine(TagValue, TagType);
    }

    /// <summary>Value equality.</summary>
    public static bool operator ==(Tag _a, Tag _b)
    {
        return ReferenceEquals(_a, _b) || (!ReferenceEquals(_a, null) && _a.Equals(_b));
    }

    /// <summary>Value inequality.</summary>
    public static bool operator !=(Tag _a, Tag _b)
    {
        return !(_a == _b);
    }
    #endregion
}
