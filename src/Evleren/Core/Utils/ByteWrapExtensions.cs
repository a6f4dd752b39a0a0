using System;

namespace Evleren.Core.Utils
{
    /// <summary>
    /// Helpers for the app's ByteWrap formats: strings carry a presence flag so null reads back as null, and Build sizes,
    /// writes and trims a buffer the way Session does.
    /// </summary>
    static class ByteWrapExtensions
    {
        /// <summary>Bytes SetString writes for the given string.</summary>
        public static int SizeOf(string _value)
        {
            return 3 + (_value == null ? 0 : _value.Length * 2);
        }

        /// <summary>Writes a presence flag, then the characters when the string is not null.</summary>
        public static void SetString(this ByteWrap _wrap, string _value)
        {
            _wrap.SetBool(_value != null);
            if (_value != null)
            {
                _wrap.SetCharArray(_value.ToCharArray());
            }
        }

        /// <summary>Reads what SetString wrote.</summary>
        public static string GetString(this ByteWrap _wrap)
        {
            return _wrap.GetBool() ? new string(_wrap.GetCharArray()) : null;
        }

        /// <summary>Runs the writer on a buffer of the given size and returns exactly the bytes written.</summary>
        public static byte[] Build(int _size, Action<ByteWrap> _write)
        {
            byte[] buffer = new byte[_size];
            ByteWrap byteWrap = new ByteWrap(buffer);
            _write(byteWrap);
            byte[] exactSized = new byte[byteWrap.CurrentIndex()];
            Array.Copy(buffer, exactSized, exactSized.Length);
            return exactSized;
        }
    }
}
