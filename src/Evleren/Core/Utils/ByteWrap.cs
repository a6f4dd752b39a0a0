/*
 * Moves a single cursor through a caller-supplied byte array, reading and writing primitive values
 * at the cursor with BitConverter and advancing it by each value's size. Every getter and setter
 * first checks that enough bytes remain; if not, getters return a default and setters write
 * nothing, and the cursor stays put. Byte arrays are stored with a 4-byte signed length prefix,
 * and char arrays with a 2-byte unsigned count followed by two bytes per char. Reads and writes
 * share the cursor, so data just written must be reached again with Seek before it can be read.
 */
using UnityEngine;
using System;

namespace Evleren.Core.Utils
{
    class ByteWrap
    {
        byte[] m_arrayData;
        /// <summary>
        /// Shared cursor for every Get and Set; each successful call advances it by the bytes it
        /// used.
        /// </summary>
        int m_arrayIndex;
        /// <summary>
        /// Constructor that takes as input, the byte[] buffer.  
        /// </summary>
        /// <param name="_arrayData"></param>
        public ByteWrap(byte[] _arrayData)
        {
            m_arrayData = _arrayData;
            m_arrayIndex = 0;
        }

        /// <summary>
        /// Positions past the last byte are clamped to it: with 10 bytes, Seek(20) leaves the index
        /// at 9, so a following 4-byte read finds too few bytes and returns 0.
        /// </summary>
        public void Seek(int _pos)
        {
            m_arrayIndex = _pos;

            if (m_arrayIndex > (m_arrayData.Length - 1))
            {
                m_arrayIndex = m_arrayData.Length - 1;
            }
        }

        public int CurrentIndex()
        {
            return m_arrayIndex;
        }

        //  Returns current size of byte array.
        public int Size()
        {
            return m_arrayData.Length;
        }

        /// <summary>
        /// Reads a 4-byte signed length, then that many bytes, which is the layout JoinByteArray
        /// writes.
        /// </summary>
        public byte[] GetByteArray()
        {
            // need at least 4 bytes to store array size ( u32 )
            if (m_arrayIndex <= (m_arrayData.Length - 4))
            {
                int length = GetSInt();

                // Checked after the prefix is consumed: with 10 bytes at index 0, a prefix of 6
                // fits exactly (bytes 4 to 9), while 7 returns null with the cursor left at 4.
                if (length < 0 || length > (m_arrayData.Length - m_arrayIndex))
                {
                    return null;
                }

                byte[] ret = new byte[length];

                for (int i = 0; i < length; i++)
                {
                    ret[i] = m_arrayData[m_arrayIndex++];
                }

                return ret;
            }
            return null;
        }

        /// <summary>
        /// Needs one byte left; like every getter here, running short returns a default and leaves
        /// the cursor where it was.
        /// </summary>
        public byte GetUByte()
        {
            if (m_arrayIndex < m_arrayData.Length)
            {
                return m_arrayData[m_arrayIndex++];
            }
            return 0;
        }

        public UInt16 GetUShort()
        {
            if (m_arrayIndex <= (m_arrayData.Length - 2))
            {
                // BitConverter uses the machine's byte order, so values read back as written only
                // between machines with the same order.
                UInt16 u16 = BitConverter.ToUInt16(m_arrayData, m_arrayIndex);
                m_arrayIndex += 2;

                return u16;
            }
            return 0;
        }

        public UInt32 GetUInt()
        {
            if (m_arrayIndex <= (m_arrayData.Length - 4))
            {
                UInt32 u32 = BitConverter.ToUInt32(m_arrayData, m_arrayIndex);
                m_arrayIndex += 4;

                return u32;
            }
            return 0;
        }

        public UInt64 GetULong()
        {
            if (m_arrayIndex <= (m_arrayData.Length - 8))
            {
                UInt64 u64 = BitConverter.ToUInt64(m_arrayData, m_arrayIndex);
                m_arrayIndex += 8;

                return u64;
            }
            return 0;
        }

        public SByte GetSByte()
        {
            if (m_arrayIndex < m_arrayData.Length)
            {
                // Reinterprets the byte's bits, so 0xFF reads as -1.
                return (sbyte)m_arrayData[m_arrayIndex++];
            }
            return 0;
        }

        public Int16 GetSShort()
        {
            if (m_arrayIndex <= (m_arrayData.Length - 2))
            {
                Int16 s16 = BitConverter.ToInt16(m_arrayData, m_arrayIndex);
                m_arrayIndex += 2;

                return s16;
            }
            return 0;
        }

        public int GetSInt()
        {
            if (m_arrayIndex <= (m_arrayData.Length - 4))
            {
                int s32 = BitConverter.ToInt32(m_arrayData, m_arrayIndex);
                m_arrayIndex += 4;

                return s32;
            }
            return 0;
        }

        public Int64 GetSLong()
        {
            if (m_arrayIndex <= (m_arrayData.Length - 8))
            {
                Int64 s64 = BitConverter.ToInt64(m_arrayData, m_arrayIndex);
                m_arrayIndex += 8;

                return s64;
            }
            return 0;
        }

        public float GetFloat()
        {
            if (m_arrayIndex <= (m_arrayData.Length - 4))
            {
                float f = BitConverter.ToSingle(m_arrayData, m_arrayIndex);
                m_arrayIndex += 4;

                return f;
            }
            return 0f;
        }

        public double GetDouble()
        {
            if (m_arrayIndex <= (m_arrayData.Length - 8))
            {
                double d = BitConverter.ToDouble(m_arrayData, m_arrayIndex);
                m_arrayIndex += 8;

                return d;
            }
            return 0d;
        }

        public bool GetBool()
        {
            if (m_arrayIndex < (m_arrayData.Length))
            {
                // Any non-zero byte reads as true.
                bool b = BitConverter.ToBoolean(m_arrayData, m_arrayIndex);
                m_arrayIndex += 1;

                return b;
            }
            return false;
        }

        public char GetChar()
        {
            if (m_arrayIndex <= (m_arrayData.Length - 2))
            {
                // One 2-byte UTF-16 code unit; with fewer than two bytes left the result is the
                // digit character '0', not '\0'.
                char c = BitConverter.ToChar(m_arrayData, m_arrayIndex);
                m_arrayIndex += 2;

                return c;
            }
            return '0';
        }

        /// <summary>
        /// Reads a 2-byte unsigned count, then that many 2-byte chars, the layout SetCharArray
        /// writes; a count of 3 uses 8 bytes.
        /// </summary>
        public char[] GetCharArray()
        {
            UInt16 length = BitConverter.ToUInt16(m_arrayData, m_arrayIndex);
            m_arrayIndex += 2;

            char[] ret = new char[length];
            int j = 0;
            // end is fixed before the loop, so it runs exactly length times while the cursor moves
            // inside it; a slot whose read does not fit stays '\0'.
            int end = m_arrayIndex + length;

            for (int i = m_arrayIndex; i < end; i++)
            {
                if (m_arrayIndex <= (m_arrayData.Length - 2))
                {
                    char c = BitConverter.ToChar(m_arrayData, m_arrayIndex);
                    ret[j++] = c;
                    m_arrayIndex += 2;
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes the 4-byte length and the bytes only if both fit; with 10 bytes at index 0, a
        /// 6-byte value fills the buffer exactly, and a 7-byte value writes nothing.
        /// </summary>
        public void JoinByteArray(byte[] _value)
        {
            if (m_arrayIndex <= (m_arrayData.Length - (4 + (_value.Length))))
            {
                SetSInt(_value.Length);

                for (int i = 0; i < _value.Length; i++)
                {
                    m_arrayData[m_arrayIndex++] = _value[i];
                }
            }
        }

        /// <summary>
        /// Setters share one rule: a value that does not fit is dropped with no error and no cursor
        /// movement.
        /// </summary>
        public void SetUByte(byte _value)
        {
            if (m_arrayIndex < m_arrayData.Length)
            {
                m_arrayData[m_arrayIndex++] = _value;
            }
        }

        public void SetUShort(UInt16 _value)
        {
            if (m_arrayIndex <= (m_arrayData.Length - 2))
            {
                // GetBytes of a UInt16 yields exactly two bytes, matching the cursor step; each
                // setter pairs its type's size with its step in the same way.
                byte[] bytes = BitConverter.GetBytes(_value);
                bytes.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 2;
            }
        }

        public void SetUInt(UInt32 _value)
        {
            if (m_arrayIndex <= (m_arrayData.Length - 4))
            {
                byte[] bytes = BitConverter.GetBytes(_value);
                bytes.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 4;
            }
        }

        public void SetULong(UInt64 _value)
        {
            if (m_arrayIndex <= (m_arrayData.Length - 8))
            {
                byte[] bytes = BitConverter.GetBytes(_value);
                bytes.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 8;
            }
        }

        public void SetSByte(sbyte _value)
        {
            if (m_arrayIndex < m_arrayData.Length)
            {
                m_arrayData[m_arrayIndex++] = (byte)_value;
            }
        }

        public void SetSShort(Int16 _value)
        {
            if (m_arrayIndex <= (m_arrayData.Length - 2))
            {
                byte[] bytes = BitConverter.GetBytes(_value);
                bytes.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 2;
            }
        }

        public void SetSInt(int _value)
        {
            if (m_arrayIndex <= (m_arrayData.Length - 4))
            {
                byte[] bytes = BitConverter.GetBytes(_value);
                bytes.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 4;
            }
        }

        public void SetSLong(Int64 _value)
        {
            if (m_arrayIndex <= (m_arrayData.Length - 8))
            {
                byte[] bytes = BitConverter.GetBytes(_value);
                bytes.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 8;
            }
        }

        public void SetFloat(float _value)
        {
            if (m_arrayIndex <= (m_arrayData.Length - 4))
            {
                byte[] bytes = BitConverter.GetBytes(_value);
                bytes.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 4;
            }
        }

        public void SetDouble(double _value)
        {
            if (m_arrayIndex <= (m_arrayData.Length - 8))
            {
                byte[] bytes = BitConverter.GetBytes(_value);
                bytes.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 8;
            }
        }

        public void SetBool(bool _value)
        {
            if (m_arrayIndex < (m_arrayData.Length))
            {
                // GetBytes of a bool yields one byte, 1 for true and 0 for false.
                byte[] bytes = BitConverter.GetBytes(_value);
                bytes.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 1;
            }
        }

        public void SetChar(char _value)
        {
            if (m_arrayIndex <= (m_arrayData.Length - 2))
            {
                byte[] bytes = BitConverter.GetBytes(_value);
                bytes.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 2;
            }
        }

        public void SetCharArray(char[] _value)
        {
            // Room is needed for the 2-byte count plus two bytes per char, so 3 chars need 8
            // bytes.
            if (m_arrayIndex <= (m_arrayData.Length - (_value.Length * 2) - 2))
            {
                // The count is stored in 16 bits, the width GetCharArray reads back.
                byte[] bytesLength = BitConverter.GetBytes((UInt16)_value.Length);
                bytesLength.CopyTo(m_arrayData, m_arrayIndex);
                m_arrayIndex += 2;

                for (int i = 0; i < _value.Length; i++)
                {
                    byte[] bytes = BitConverter.GetBytes(_value[i]);
                    bytes.CopyTo(m_arrayData, m_arrayIndex);
                    m_arrayIndex += 2;
                }
            }
        }
    }
}
