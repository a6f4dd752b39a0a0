// Stand-in for Unity's UNet NetworkDiscovery (UnityEngine.Networking); UNet shipped with the Unity engine, which is not available here.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Finds hosts on this machine: a server sends broadcastData over UDP every broadcastInterval ms to
    /// discoveryAddress:discoveryPort (a multicast group kept on the loopback interface by default, so every
    /// listening device hears it); a client hands each datagram to OnReceivedBroadcast on the main loop.
    /// </summary>
    public class NetworkDiscovery : MonoBehaviour
    {
        /// <summary>Setting: where broadcasts go; must be a loopback or multicast address (multicast is sent on loopback only).</summary>
        public static string discoveryAddress = "239.255.77.77";
        /// <summary>Setting: UDP port of the broadcasts.</summary>
        public static int discoveryPort = 47777;

        private const string c_Key = "UNET-DISCOVERY\n";
        private static readonly List<NetworkDiscovery> s_running = new List<NetworkDiscovery>();

        /// <summary>UNet's debug panel switch (there is no panel here).</summary>
        public bool showGUI = true;
        /// <summary>Text sent with every broadcast; read anew for each one.</summary>
        public string broadcastData = "HELLO";
        /// <summary>Milliseconds between broadcasts.</summary>
        public int broadcastInterval = 1000;

        private IPAddress m_target;
        private UdpClient m_socket;
        private CancellationTokenSource m_stop;

        /// <summary>Checks the settings; must run before StartAsServer or StartAsClient.</summary>
        public bool Initialize()
        {
            if (!IPAddress.TryParse(discoveryAddress, out IPAddress _address) || !(IPAddress.IsLoopback(_address) || IsMulticast(_address)))
            {
                Debug.LogError("[UNet] discovery address must be loopback or multicast: " + discoveryAddress);
                return false;
            }
            m_target = _address;
            return true;
        }

        /// <summary>Starts broadcasting broadcastData from NetworkServer.listenAddress.</summary>
        public bool StartAsServer()
        {
            if (!CanStart())
            {
                return false;
            }
            UdpClient _socket = new UdpClient(new IPEndPoint(IPAddress.Parse(NetworkServer.listenAddress), 0));
            if (IsMulticast(m_target))
            {
                _socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
                _socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0);
                _socket.MulticastLoopback = true;
            }
            else
            {
                _socket.EnableBroadcast = true;
            }
            IPEndPoint _to = new IPEndPoint(m_target, discoveryPort);
            CancellationToken _token = Begin(_socket);
            Task.Run(async () =>
            {
                while (!_token.IsCancellationRequested && this != null)
                {
                    byte[] _bytes = Encoding.UTF8.GetBytes(c_Key + broadcastData);
                    try
                    {
                        await _socket.SendAsync(_bytes, _bytes.Length, _to);
                        await Task.Delay(broadcastInterval, _token);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            });
            return true;
        }

        /// <summary>Starts listening; each broadcast heard reaches OnReceivedBroadcast on the main loop.</summary>
        public bool StartAsClient()
        {
            if (!CanStart())
            {
                return false;
            }
            UdpClient _socket = new UdpClient(AddressFamily.InterNetwork);
            _socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            try
            {
                _socket.Client.Bind(new IPEndPoint(m_target, discoveryPort));
                if (IsMulticast(m_target))
                {
                    _socket.JoinMulticastGroup(m_target, IPAddress.Loopback);
                }
            }
            catch (SocketException _e)
            {
                Debug.LogError("[UNet] NetworkDiscovery cannot listen on " + discoveryAddress + ":" + discoveryPort + ": " + _e.Message);
                _socket.Dispose();
                return false;
            }
            CancellationToken _token = Begin(_socket);
            Task.Run(async () =>
            {
                while (!_token.IsCancellationRequested)
                {
                    UdpReceiveResult _got;
                    try
                    {
                        _got = await _socket.ReceiveAsync(_token);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    string _text = Encoding.UTF8.GetString(_got.Buffer);
                    if (_text.StartsWith(c_Key, StringComparison.Ordinal))
                    {
                        string _from = _got.RemoteEndPoint.Address.ToString();
                        Engine.Post(() =>
                        {
                            if (this == null)
                            {
                                StopBroadcast();
                            }
                            else if (m_socket == _socket)
                            {
                                OnReceivedBroadcast(_from, _text.Substring(c_Key.Length));
                            }
                        });
                    }
                }
            });
            return true;
        }

        /// <summary>Stops broadcasting or listening.</summary>
        public void StopBroadcast()
        {
            s_running.Remove(this);
            m_stop?.Cancel();
            m_socket?.Dispose();
            m_socket = null;
            m_stop = null;
        }

        /// <summary>Called on the main loop for each broadcast heard while listening.</summary>
        public virtual void OnReceivedBroadcast(string _fromAddress, string _data)
        {
        }

        internal static void StopAll()
        {
            foreach (NetworkDiscovery _discovery in s_running.ToArray())
            {
                _discovery.StopBroadcast();
            }
        }

        private bool CanStart()
        {
            if (m_target == null || m_socket != null)
            {
                Debug.LogError("[UNet] NetworkDiscovery: " + (m_target == null ? "call Initialize first" : "already running"));
                return false;
            }
            return true;
        }

        private CancellationToken Begin(UdpClient _socket)
        {
            m_socket = _socket;
            m_stop = new CancellationTokenSource();
            s_running.Add(this);
            return m_stop.Token;
        }

        private static bool IsMulticast(IPAddress _address)
        {
            byte _first = _address.GetAddressBytes()[0];
            return _address.AddressFamily == AddressFamily.InterNetwork && _first >= 224 && _first <= 239;
        }
    }
}
