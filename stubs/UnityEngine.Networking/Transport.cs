// Stand-in for the connections of Unity's UNet (NetworkServer, NetworkClient, ClientScene); UNet shipped with the Unity engine, which is not available here.
// Messages travel over TCP as frames (short type, int length, bytes); handlers run on the engine's main loop through Engine.Post.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine.Networking.NetworkSystem;

namespace UnityEngine.Networking
{
    #region NetworkConnection
    /// <summary>One TCP connection between a client and the server.</summary>
    public class NetworkConnection
    {
        /// <summary>Id of the connection (the server numbers them from 1, reusing freed ids).</summary>
        public int connectionId;
        /// <summary>IP address of the other end.</summary>
        public string address;

        internal Action<NetworkConnection, bool> m_onLost;
        internal volatile bool m_discard;
        private readonly Dictionary<short, NetworkMessageDelegate> m_handlers;
        private TcpClient m_tcp;

        internal NetworkConnection(int _id, string _address, Dictionary<short, NetworkMessageDelegate> _handlers, Action<NetworkConnection, bool> _onLost)
        {
            connectionId = _id;
            address = _address;
            m_handlers = _handlers;
            m_onLost = _onLost;
        }

        /// <summary>Sends one message (null sends an empty body); false when the connection is not open.</summary>
        public bool Send(short _msgType, MessageBase _msg)
        {
            NetworkWriter _body = new NetworkWriter(), _frame = new NetworkWriter();
            _msg?.Serialize(_body);
            _frame.Write(_msgType);
            _frame.WriteBytesFull(_body.ToArray());
            lock (this)
            {
                try
                {
                    m_tcp.GetStream().Write(_frame.ToArray());
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>Takes the connected socket, queues the Connect handler, then reads frames on a pool thread.</summary>
        internal void Open(TcpClient _tcp)
        {
            lock (this)
            {
                if (m_discard)
                {
                    _tcp.Dispose();
                    return;
                }
                _tcp.NoDelay = true;
                m_tcp = _tcp;
            }
            Engine.Post(() => Invoke(MsgType.Connect, null));
            Task.Run(ReadLoop);
        }

        /// <summary>Closes the socket; a local close also drops messages still queued for the main loop.</summary>
        internal void Close(bool _local)
        {
            lock (this)
            {
                m_discard |= _local;
                m_tcp?.Dispose();
            }
        }

        internal void Invoke(short _msgType, byte[] _body)
        {
            if (m_discard)
            {
                return;
            }
            if (m_handlers.TryGetValue(_msgType, out NetworkMessageDelegate _handler))
            {
                _handler(new NetworkMessage { msgType = _msgType, conn = this, reader = new NetworkReader(_body) });
            }
            else
            {
                Debug.LogError("[UNet] no handler for message type " + _msgType + " on connection " + connectionId);
            }
        }

        private async Task ReadLoop()
        {
            bool _error = false;
            try
            {
                NetworkStream _stream = m_tcp.GetStream();
                byte[] _header = new byte[6];
                while (true)
                {
                    await _stream.ReadExactlyAsync(_header);
                    short _type = BinaryPrimitives.ReadInt16LittleEndian(_header);
                    byte[] _body = new byte[BinaryPrimitives.ReadInt32LittleEndian(_header.AsSpan(2))];
                    await _stream.ReadExactlyAsync(_body);
                    Engine.Post(() => Invoke(_type, _body));
                }
            }
            catch (Exception _e)
            {
                _error = !(_e is System.IO.EndOfStreamException);
            }
            if (!m_discard)
            {
                Close(false);
                m_onLost(this, _error);
            }
        }
    }
    #endregion

    #region NetworkServer
    /// <summary>The host's side: listens on listenAddress and keeps one NetworkConnection per client.</summary>
    public static class NetworkServer
    {
        /// <summary>Setting: address the server listens on, also the sender address of discovery broadcasts.</summary>
        public static string listenAddress = "127.0.0.1";

        private static readonly Dictionary<short, NetworkMessageDelegate> s_handlers = new Dictionary<short, NetworkMessageDelegate>();
        private static readonly SortedDictionary<int, NetworkConnection> s_connections = new SortedDictionary<int, NetworkConnection>();
        private static TcpListener s_listener;

        /// <summary>Sets the handler for a message type (Connect, Ready, Disconnect or the app's own).</summary>
        public static void RegisterHandler(short _msgType, NetworkMessageDelegate _handler) => s_handlers[_msgType] = _handler;

        /// <summary>Starts listening on listenAddress:port; false when the port cannot be taken.</summary>
        public static bool Listen(int _port)
        {
            lock (s_connections)
            {
                s_listener?.Stop();
                s_listener = new TcpListener(IPAddress.Parse(listenAddress), _port);
                try
                {
                    s_listener.Start();
                }
                catch (Exception _e)
                {
                    s_listener = null;
                    Debug.LogError("[UNet] NetworkServer.Listen(" + _port + ") failed: " + _e.Message);
                    return false;
                }
                TcpListener _listener = s_listener;
                Task.Run(() => AcceptLoop(_listener));
                return true;
            }
        }

        /// <summary>Stops listening, closes every connection (no handlers run) and forgets the handlers.</summary>
        public static void Shutdown()
        {
            lock (s_connections)
            {
                s_listener?.Stop();
                s_listener = null;
                foreach (NetworkConnection _conn in s_connections.Values)
                {
                    _conn.Close(true);
                }
                s_connections.Clear();
            }
            s_handlers.Clear();
        }

        /// <summary>Sends to one connection by id.</summary>
        public static void SendToClient(int _connectionId, short _msgType, MessageBase _msg)
        {
            NetworkConnection _conn;
            lock (s_connections)
            {
                s_connections.TryGetValue(_connectionId, out _conn);
            }
            if (_conn == null || !_conn.Send(_msgType, _msg))
            {
                Debug.LogError("[UNet] SendToClient: could not send to connection " + _connectionId);
            }
        }

        /// <summary>Sends to every connection; true when every send succeeded (also when there is none).</summary>
        public static bool SendToAll(short _msgType, MessageBase _msg)
        {
            NetworkConnection[] _all;
            lock (s_connections)
            {
                _all = s_connections.Values.ToArray();
            }
            return _all.Aggregate(true, (_ok, _conn) => _conn.Send(_msgType, _msg) & _ok);
        }

        private static async Task AcceptLoop(TcpListener _listener)
        {
            while (true)
            {
                TcpClient _tcp = await _listener.AcceptTcpClientAsync();
                NetworkConnection _conn;
                lock (s_connections)
                {
                    if (s_listener != _listener)
                    {
                        _tcp.Dispose();
                        return;
                    }
                    int _id = 1;
                    while (s_connections.ContainsKey(_id))
                    {
                        _id++;
                    }
                    string _address = ((IPEndPoint)_tcp.Client.RemoteEndPoint).Address.MapToIPv4().ToString();
                    s_connections[_id] = _conn = new NetworkConnection(_id, _address, s_handlers, OnLost);
                }
                _conn.Open(_tcp);
            }
        }

        private static void OnLost(NetworkConnection _conn, bool _error)
        {
            Engine.Post(() =>
            {
                lock (s_connections)
                {
                    if (_conn.m_discard || !s_connections.Remove(_conn.connectionId))
                    {
                        return;
                    }
                }
                _conn.Invoke(MsgType.Disconnect, null);
            });
        }
    }
    #endregion

    #region NetworkClient
    /// <summary>A player's connection to a host.</summary>
    public class NetworkClient
    {
        /// <summary>Setting: loopback address this device connects from, so devices on one machine differ; null picks 127.0.x.y from the process id.</summary>
        public static string localAddress;

        private static readonly List<NetworkClient> s_clients = new List<NetworkClient>();
        private readonly Dictionary<short, NetworkMessageDelegate> m_handlers = new Dictionary<short, NetworkMessageDelegate>();

        /// <summary>The connection of the last Connect (null before).</summary>
        public NetworkConnection connection { get; private set; }

        /// <summary>A client that is not connected yet.</summary>
        public NetworkClient() => s_clients.Add(this);

        /// <summary>Sets the handler for a message type (Connect, Disconnect, Error or the app's own).</summary>
        public void RegisterHandler(short _msgType, NetworkMessageDelegate _handler) => m_handlers[_msgType] = _handler;

        /// <summary>Starts connecting; later Connect runs, or Error (errorCode 6) then Disconnect when it fails.</summary>
        public void Connect(string _serverIp, int _serverPort)
        {
            Disconnect();
            NetworkConnection _conn = connection = new NetworkConnection(1, _serverIp, m_handlers, (_c, _error) => Engine.Post(() => OnLost(_c, _error)));
            TcpClient _tcp = new TcpClient(AddressFamily.InterNetwork);
            if (IPAddress.TryParse(_serverIp, out IPAddress _server) && IPAddress.IsLoopback(_server))
            {
                int _pid = Environment.ProcessId;
                string _local = localAddress ?? "127.0." + (2 + _pid / 254 % 250) + "." + (1 + _pid % 254);
                try
                {
                    _tcp.Client.Bind(new IPEndPoint(IPAddress.Parse(_local), 0));
                }
                catch (Exception _e)
                {
                    Debug.LogWarning("[UNet] cannot connect from " + _local + ": " + _e.Message);
                }
            }
            _tcp.ConnectAsync(_serverIp, _serverPort).ContinueWith(_task =>
            {
                if (_task.IsCompletedSuccessfully)
                {
                    _conn.Open(_tcp);
                    return;
                }
                Debug.LogWarning("[UNet] connect to " + _serverIp + ":" + _serverPort + " failed: " + _task.Exception?.InnerException?.Message);
                _tcp.Dispose();
                _conn.m_onLost(_conn, true);
            });
        }

        /// <summary>Sends one message to the host; false when not connected.</summary>
        public bool Send(short _msgType, MessageBase _msg) => connection != null && connection.Send(_msgType, _msg);

        /// <summary>Closes the connection; no Disconnect handler runs for a local disconnect.</summary>
        public void Disconnect() => connection?.Close(true);

        /// <summary>Disconnects and retires this client.</summary>
        public void Shutdown()
        {
            Disconnect();
            s_clients.Remove(this);
        }

        /// <summary>Shuts down every client.</summary>
        internal static void ShutdownAll()
        {
            foreach (NetworkClient _client in s_clients.ToArray())
            {
                _client.Shutdown();
            }
        }

        private void OnLost(NetworkConnection _conn, bool _error)
        {
            if (connection != _conn)
            {
                return;
            }
            if (_error)
            {
                NetworkWriter _writer = new NetworkWriter();
                new ErrorMessage { errorCode = 6 }.Serialize(_writer);
                _conn.Invoke(MsgType.Error, _writer.ToArray());
            }
            _conn.Invoke(MsgType.Disconnect, null);
        }
    }
    #endregion

    #region ClientScene / NetworkTransport
    /// <summary>Client-side scene state; only Ready is used.</summary>
    public static class ClientScene
    {
        /// <summary>Tells the server this client is ready (the server's Ready handler runs).</summary>
        public static bool Ready(NetworkConnection _conn) => _conn != null && _conn.Send(MsgType.Ready, null);
    }

    /// <summary>Resets the whole network layer (for tests).</summary>
    public static class NetworkTransport
    {
        /// <summary>Shuts down the server, every client and every running discovery.</summary>
        public static void Shutdown()
        {
            NetworkServer.Shutdown();
            NetworkClient.ShutdownAll();
            NetworkDiscovery.StopAll();
        }
    }
    #endregion
}
