// Stand-in for the message layer of Unity's UNet (UnityEngine.Networking); UNet shipped with the Unity engine, which is not available here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine.Networking
{
    #region Message ids and delegates
    /// <summary>Built-in message ids; the app's own ids start at 1000.</summary>
    public class MsgType
    {
        /// <summary>A connection was made.</summary>
        public const short Connect = 32;
        /// <summary>A connection was lost.</summary>
        public const short Disconnect = 33;
        /// <summary>A connection failed; carries a NetworkSystem.ErrorMessage.</summary>
        public const short Error = 34;
        /// <summary>The client announced it is ready (ClientScene.Ready).</summary>
        public const short Ready = 35;
    }

    /// <summary>Handler for one message type; always runs on the engine's main loop.</summary>
    public delegate void NetworkMessageDelegate(NetworkMessage _netMsg);

    /// <summary>One received message: its type, the connection it came over and its bytes.</summary>
    public class NetworkMessage
    {
        /// <summary>Message type id.</summary>
        public short msgType;
        /// <summary>Connection the message arrived on.</summary>
        public NetworkConnection conn;
        /// <summary>Reader over the message's bytes.</summary>
        public NetworkReader reader;

        /// <summary>Reads the message's bytes into a new TMsg.</summary>
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            TMsg _msg = new TMsg();
            _msg.Deserialize(reader);
            return _msg;
        }
    }
    #endregion

    #region MessageBase
    /// <summary>Base of network messages. Unless overridden, writes and reads its public instance fields in declaration order.</summary>
    public abstract class MessageBase
    {
        /// <summary>Writes the public fields, base class first, in declaration order.</summary>
        public virtual void Serialize(NetworkWriter _writer)
        {
            foreach (FieldInfo _field in PublicFields(GetType()))
            {
                _writer.WriteValue(_field.FieldType, _field.GetValue(this));
            }
        }

        /// <summary>Reads the public fields in the order Serialize wrote them.</summary>
        public virtual void Deserialize(NetworkReader _reader)
        {
            foreach (FieldInfo _field in PublicFields(GetType()))
            {
                _field.SetValue(this, _reader.ReadValue(_field.FieldType));
            }
        }

        private static IEnumerable<FieldInfo> PublicFields(Type _type)
        {
            IEnumerable<FieldInfo> _own = _type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(_f => !_f.IsInitOnly).OrderBy(_f => _f.MetadataToken);
            return _type.BaseType == null ? _own : PublicFields(_type.BaseType).Concat(_own);
        }
    }
    #endregion

    #region NetworkWriter / NetworkReader
    /// <summary>Writes values little-endian; strings, byte arrays and lists carry an int length (-1 for null).</summary>
    public class NetworkWriter
    {
        private readonly MemoryStream m_stream = new MemoryStream();
        private readonly BinaryWriter m_writer;

        /// <summary>An empty writer.</summary>
        public NetworkWriter() => m_writer = new BinaryWriter(m_stream, Encoding.UTF8);

        /// <summary>Writes a string (null-safe: null reads back as null).</summary>
        public void Write(string _value) => WriteBytesFull(_value == null ? null : Encoding.UTF8.GetBytes(_value));

        /// <summary>Writes an int.</summary>
        public void Write(int _value) => m_writer.Write(_value);
        /// <summary>Writes a short.</summary>
        public void Write(short _value) => m_writer.Write(_value);
        /// <summary>Writes a float.</summary>
        public void Write(float _value) => m_writer.Write(_value);
        /// <summary>Writes a bool.</summary>
        public void Write(bool _value) => m_writer.Write(_value);

        /// <summary>Writes the length (-1 for null) then the bytes; ReadBytesAndSize reads it back.</summary>
        public void WriteBytesFull(byte[] _buffer)
        {
            m_writer.Write(_buffer == null ? -1 : _buffer.Length);
            if (_buffer != null)
            {
                m_writer.Write(_buffer);
            }
        }

        internal byte[] ToArray()
        {
            m_writer.Flush();
            return m_stream.ToArray();
        }

        internal void WriteValue(Type _type, object _value)
        {
            if (_type.IsEnum)
            {
                Write(Convert.ToInt32(_value));
                return;
            }
            switch (Type.GetTypeCode(_type))
            {
                case TypeCode.String: Write((string)_value); return;
                case TypeCode.Int32: Write((int)_value); return;
                case TypeCode.Int16: Write((short)_value); return;
                case TypeCode.Single: Write((float)_value); return;
                case TypeCode.Boolean: Write((bool)_value); return;
            }
            if (_type == typeof(byte[]))
            {
                WriteBytesFull((byte[])_value);
            }
            else if (typeof(IList).IsAssignableFrom(_type))
            {
                IList _list = (IList)_value;
                Write(_list == null ? -1 : _list.Count);
                Type _element = ElementType(_type);
                for (int i = 0; _list != null && i < _list.Count; i++)
                {
                    WriteValue(_element, _list[i]);
                }
            }
            else
            {
                throw new NotSupportedException("NetworkWriter cannot write a field of type " + _type);
            }
        }

        internal static Type ElementType(Type _listType) => _listType.IsArray ? _listType.GetElementType() : _listType.GetGenericArguments()[0];
    }

    /// <summary>Reads what a NetworkWriter wrote, in the same order.</summary>
    public class NetworkReader
    {
        private readonly BinaryReader m_reader;

        /// <summary>A reader over the given bytes.</summary>
        public NetworkReader(byte[] _buffer) => m_reader = new BinaryReader(new MemoryStream(_buffer ?? new byte[0]), Encoding.UTF8);

        /// <summary>Reads a string written by Write(string).</summary>
        public string ReadString()
        {
            byte[] _bytes = ReadBytesAndSize();
            return _bytes == null ? null : Encoding.UTF8.GetString(_bytes);
        }

        /// <summary>Reads an int.</summary>
        public int ReadInt32() => m_reader.ReadInt32();
        /// <summary>Reads a short.</summary>
        public short ReadInt16() => m_reader.ReadInt16();
        /// <summary>Reads a float.</summary>
        public float ReadSingle() => m_reader.ReadSingle();
        /// <summary>Reads a bool.</summary>
        public bool ReadBoolean() => m_reader.ReadBoolean();

        /// <summary>Reads the length then the bytes written by WriteBytesFull (null for a null array).</summary>
        public byte[] ReadBytesAndSize()
        {
            int _count = m_reader.ReadInt32();
            if (_count < 0)
            {
                return null;
            }
            byte[] _bytes = m_reader.ReadBytes(_count);
            return _bytes.Length == _count ? _bytes : throw new EndOfStreamException("NetworkReader: message too short");
        }

        internal object ReadValue(Type _type)
        {
            if (_type.IsEnum)
            {
                return Enum.ToObject(_type, ReadInt32());
            }
            switch (Type.GetTypeCode(_type))
            {
                case TypeCode.String: return ReadString();
                case TypeCode.Int32: return ReadInt32();
                case TypeCode.Int16: return ReadInt16();
                case TypeCode.Single: return ReadSingle();
                case TypeCode.Boolean: return ReadBoolean();
            }
            if (_type == typeof(byte[]))
            {
                return ReadBytesAndSize();
            }
            if (!typeof(IList).IsAssignableFrom(_type))
            {
                throw new NotSupportedException("NetworkReader cannot read a field of type " + _type);
            }
            int _count = ReadInt32();
            if (_count < 0)
            {
                return null;
            }
            Type _element = NetworkWriter.ElementType(_type);
            IList _list = _type.IsArray ? Array.CreateInstance(_element, _count) : (IList)Activator.CreateInstance(_type);
            for (int i = 0; i < _count; i++)
            {
                object _item = ReadValue(_element);
                if (_type.IsArray)
                {
                    _list[i] = _item;
                }
                else
                {
                    _list.Add(_item);
                }
            }
            return _list;
        }
    }
    #endregion
}

namespace UnityEngine.Networking.NetworkSystem
{
    /// <summary>Body of a MsgType.Error message.</summary>
    public class ErrorMessage : MessageBase
    {
        /// <summary>UNet's NetworkError number: 6 (Timeout) when a connection could not be made or broke.</summary>
        public int errorCode;
    }
}
