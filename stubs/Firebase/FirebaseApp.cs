// Stand-in for the Firebase SDK's app core (the real SDK talks to Google's servers, which are not available here).
using System;
using System.IO;
using System.Threading;

namespace Firebase
{
    /// <summary>The Firebase app; its data (accounts, database, storage) lives in a folder shared by all devices.</summary>
    public sealed class FirebaseApp
    {
        /// <summary>Folder holding accounts.json, database.json, storage/ and mail.log; set it before first use.</summary>
        public static string DataFolder { get; set; } = Path.Combine(Path.GetTempPath(), "ardent-firebase");

        /// <summary>The default app.</summary>
        public static FirebaseApp DefaultInstance { get; } = new FirebaseApp();

        /// <summary>Database URL (only shown in references' text).</summary>
        public string DatabaseUrl { get; internal set; } = "https://local.firebaseio.com/";
    }

    /// <summary>A failed Firebase call (the inner exception of a faulted task).</summary>
    public class FirebaseException : Exception
    {
        /// <summary>Error code of the failure.</summary>
        public int ErrorCode { get; }

        /// <summary>Makes the error.</summary>
        public FirebaseException(int _errorCode, string _message) : base(_message)
        {
            ErrorCode = _errorCode;
        }
    }

    /// <summary>Files of the shared folder, read and written under a lock that holds across processes.</summary>
    internal static class FileStore
    {
        static readonly object s_gate = new object();

        /// <summary>Full path of a file in the data folder (made on demand).</summary>
        public static string PathOf(string _name)
        {
            Directory.CreateDirectory(FirebaseApp.DataFolder);
            return Path.Combine(FirebaseApp.DataFolder, _name);
        }

        /// <summary>Runs work while holding the lock of a file (a lock file opened exclusively, waited for while another process has it).</summary>
        public static T Locked<T>(string _file, Func<T> _work)
        {
            lock (s_gate)
            {
                using (Acquire(_file + ".lock"))
                {
                    return _work();
                }
            }
        }

        static FileStream Acquire(string _lockFile)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return new FileStream(_lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (i < 2000)
                {
                    Thread.Sleep(5);
                }
            }
        }

        /// <summary>Text of a file, null when missing.</summary>
        public static string Read(string _file)
        {
            return File.Exists(_file) ? File.ReadAllText(_file) : null;
        }

        /// <summary>Replaces a file's text atomically.</summary>
        public static void Write(string _file, string _text)
        {
            string temp = _file + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, _text);
            File.Move(temp, _file, true);
        }

        /// <summary>Appends a "sent" mail to mail.log.</summary>
        public static void Mail(string _to, string _subject)
        {
            string file = PathOf("mail.log");
            Locked(file, () =>
            {
                File.AppendAllText(file, $"{DateTime.Now:s} to {_to}: {_subject}{Environment.NewLine}");
                return 0;
            });
        }
    }
}

namespace Firebase.Unity.Editor
{
    /// <summary>Editor settings of the app.</summary>
    public static class FirebaseEditorExtensions
    {
        /// <summary>Sets the database URL (kept for references' text; the data stays in the shared folder).</summary>
        public static void SetEditorDatabaseUrl(this FirebaseApp _app, string _url)
        {
            _app.DatabaseUrl = _url;
        }
    }
}
