// Stand-in for Unity's UnityEngine platform classes: Application, Screen, Input, Hash128, Resources (the real ones ship with the Unity engine, which is not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    /// <summary>Platforms the app can run on.</summary>
    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer, LinuxEditor, WebGLPlayer }

    /// <summary>Screen orientations.</summary>
    public enum ScreenOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation }

    /// <summary>How the device reaches the network.</summary>
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    /// <summary>The running application.</summary>
    public static class Application
    {
        static string s_persistentDataPath = Path.Combine(Path.GetTempPath(), "unity-persistent");

        /// <summary>Folder for the app's saved data (settable; created when read).</summary>
        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(s_persistentDataPath);
                return s_persistentDataPath;
            }
            set => s_persistentDataPath = value;
        }

        /// <summary>The platform (Android by default).</summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.Android;

        /// <summary>Network state (Wi-Fi by default; the host may change it).</summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>Asks the host loop to stop (Engine.QuitRequested).</summary>
        public static void Quit()
        {
            Debug.Log("Application.Quit");
            Engine.QuitRequested = true;
        }
    }

    /// <summary>The device screen; width and height follow the orientation.</summary>
    public static class Screen
    {
        /// <summary>The current orientation.</summary>
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;

        /// <summary>Size in portrait (short side, long side).</summary>
        public static Vector2 PortraitSize { get; set; } = new Vector2(1080, 1920);

        static bool Landscape => orientation == ScreenOrientation.LandscapeLeft || orientation == ScreenOrientation.LandscapeRight;

        /// <summary>Width in pixels.</summary>
        public static int width => (int)(Landscape ? PortraitSize.y : PortraitSize.x);

        /// <summary>Height in pixels.</summary>
        public static int height => (int)(Landscape ? PortraitSize.x : PortraitSize.y);
    }

    /// <summary>A finger on the screen.</summary>
    public struct Touch { }

    /// <summary>Touch and axis input, set by the host.</summary>
    public static class Input
    {
        static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        /// <summary>Current touches (the host sets them).</summary>
        public static Touch[] touches { get; set; } = new Touch[0];

        /// <summary>An axis value ("Mouse X", "Mouse Y"...), 0 unless the host set it.</summary>
        public static float GetAxis(string _axis) => s_axes.TryGetValue(_axis, out float v) ? v : 0f;

        /// <summary>Sets an axis value (host side).</summary>
        public static void SetAxis(string _axis, float _value) => s_axes[_axis] = _value;
    }

    /// <summary>A 128-bit hash.</summary>
    public struct Hash128
    {
        readonly byte[] m_bytes;

        Hash128(byte[] _bytes) { m_bytes = _bytes; }

        /// <summary>Hash of a string.</summary>
        public static Hash128 Compute(string _data) => new Hash128(MD5.HashData(Encoding.UTF8.GetBytes(_data ?? "")));

        /// <summary>32 hex digits.</summary>
        public override string ToString() => Convert.ToHexString(m_bytes ?? new byte[16]).ToLowerInvariant();
    }

    /// <summary>Loaded resources.</summary>
    public static class Resources
    {
        /// <summary>Frees unused assets (nothing to free here; completes at once).</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
