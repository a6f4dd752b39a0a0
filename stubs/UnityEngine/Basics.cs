// Stand-in for Unity's UnityEngine attributes and Debug (the real ones ship with the Unity engine, which is not available here).
using System;
using System.IO;

namespace UnityEngine
{
    #region Attributes

    /// <summary>Inspector header (no effect here).</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>Header text.</summary>
        public HeaderAttribute(string _header) { }
    }

    /// <summary>Inspector tooltip (no effect here).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        /// <summary>Tooltip text.</summary>
        public TooltipAttribute(string _tooltip) { }
    }

    /// <summary>Inspector text area (no effect here).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TextAreaAttribute : Attribute
    {
        /// <summary>Sized area.</summary>
        public TextAreaAttribute(int _minLines, int _maxLines) { }
    }

    /// <summary>Hides a field in the inspector (no effect here).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }

    /// <summary>Serializes a private field (asset bundles fill such fields).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    /// <summary>Runs a script in edit mode (no effect here).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteInEditMode : Attribute { }

    #endregion

    #region Debug

    /// <summary>Kind of a log message.</summary>
    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>The log.</summary>
    public static class Debug
    {
        /// <summary>Where messages are written (standard error by default; null for silence).</summary>
        public static TextWriter Output { get; set; } = Console.Error;

        /// <summary>Raised for every message (tests listen here).</summary>
        public static event Action<LogType, string> Logged;

        static void Write(LogType _type, string _msg)
        {
            string prefix = _type == LogType.Log ? "" : _type == LogType.Warning ? "[warning] " : "[error] ";
            TextWriter w = Output;
            if (w != null)
            {
                lock (w)
                {
                    w.WriteLine(prefix + _msg);
                }
            }
            Logged?.Invoke(_type, _msg);
        }

        /// <summary>Logs a message.</summary>
        public static void Log(object _message) => Write(LogType.Log, _message?.ToString() ?? "Null");
        /// <summary>Logs a formatted message.</summary>
        public static void LogFormat(string _format, params object[] _args) => Write(LogType.Log, string.Format(_format, _args));
        /// <summary>Logs a warning.</summary>
        public static void LogWarning(object _message) => Write(LogType.Warning, _message?.ToString() ?? "Null");
        /// <summary>Logs a formatted warning.</summary>
        public static void LogWarningFormat(string _format, params object[] _args) => Write(LogType.Warning, string.Format(_format, _args));
        /// <summary>Logs an error.</summary>
        public static void LogError(object _message) => Write(LogType.Error, _message?.ToString() ?? "Null");
        /// <summary>Logs a formatted error.</summary>
        public static void LogErrorFormat(string _format, params object[] _args) => Write(LogType.Error, string.Format(_format, _args));
        /// <summary>Logs an exception.</summary>
        public static void LogException(Exception _e) => Write(LogType.Exception, _e.ToString());
    }

    #endregion
}
