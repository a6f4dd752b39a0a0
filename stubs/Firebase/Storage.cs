// Stand-in for Firebase Cloud Storage (Firebase.Storage); objects are plain files under storage/ in the shared Firebase folder.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Storage
{
    /// <summary>The storage bucket.</summary>
    public sealed class FirebaseStorage
    {
        /// <summary>The default bucket.</summary>
        public static FirebaseStorage DefaultInstance { get; } = new FirebaseStorage();

        /// <summary>Reference to the bucket's root.</summary>
        public StorageReference RootReference => new StorageReference("");

        /// <summary>Reference to a '/'-separated path.</summary>
        public StorageReference GetReference(string _path) => RootReference.Child(_path);

        /// <summary>Reference from a gs://bucket/path URL.</summary>
        public StorageReference GetReferenceFromUrl(string _url)
        {
            return GetReference(string.Join("/", _url.Split('/').Skip(3)));
        }
    }

    /// <summary>A stored object's place.</summary>
    public sealed class StorageReference
    {
        readonly string m_path;

        internal StorageReference(string _path)
        {
            m_path = _path;
        }

        /// <summary>Reference to a '/'-separated path below this one.</summary>
        public StorageReference Child(string _path)
        {
            return new StorageReference(string.Join("/", (m_path + "/" + _path).Split('/', StringSplitOptions.RemoveEmptyEntries)));
        }

        /// <summary>Uploads a local file (plain path or file:// URL).</summary>
        public Task<StorageMetadata> PutFileAsync(string _localPath, MetadataChange _metadata = null, IProgress<UploadState> _progress = null, CancellationToken _token = default)
        {
            return Task.Run(() =>
            {
                string source = Local(_localPath);
                if (!File.Exists(source))
                {
                    throw new StorageException(StorageException.ErrorUnknown, "Local file not found: " + source);
                }
                Copy(source, LocalFile, (_done, _total) => _progress?.Report(new UploadState(_done, _total)), _token);
                return new StorageMetadata();
            }, _token);
        }

        /// <summary>Downloads to a local file (plain path or file:// URL); fails with ErrorObjectNotFound when missing.</summary>
        public Task GetFileAsync(string _localPath, IProgress<DownloadState> _progress = null, CancellationToken _token = default)
        {
            return Task.Run(() =>
            {
                Copy(Existing, Local(_localPath), (_done, _total) => _progress?.Report(new DownloadState(_done, _total)), _token);
            }, _token);
        }

        /// <summary>Deletes the object; fails with ErrorObjectNotFound when missing.</summary>
        public Task DeleteAsync()
        {
            return Task.Run(() => File.Delete(Existing));
        }

        /// <summary>The gs:// URL.</summary>
        public override string ToString()
        {
            return "gs://local/" + m_path;
        }

        #region Files

        /// <summary>The object's file, kept inside the storage folder.</summary>
        internal string LocalFile
        {
            get
            {
                string root = Path.GetFullPath(Path.Combine(FirebaseApp.DataFolder, "storage")) + Path.DirectorySeparatorChar;
                string file = Path.GetFullPath(Path.Combine(root, m_path));
                if (!file.StartsWith(root, StringComparison.Ordinal))
                {
                    throw new StorageException(StorageException.ErrorUnknown, "Path outside the bucket: " + m_path);
                }
                return file;
            }
        }

        string Existing => File.Exists(LocalFile) ? LocalFile
            : throw new StorageException(StorageException.ErrorObjectNotFound, "Object does not exist at location: " + m_path);

        static string Local(string _path)
        {
            return _path.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? _path.Substring(7) : _path;
        }

        /// <summary>Copies in four steps, reporting each, through a temporary file.</summary>
        static void Copy(string _from, string _to, Action<long, long> _report, CancellationToken _token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_to)));
            string temp = _to + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                using (FileStream input = File.OpenRead(_from))
                using (FileStream output = File.Create(temp))
                {
                    long total = input.Length;
                    var buffer = new byte[Math.Clamp((total + 3) / 4, 1, 1 << 20)];
                    long done = 0;
                    _report(0, total);
                    for (int read; (read = input.Read(buffer)) > 0;)
                    {
                        _token.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                        done += read;
                        _report(done, total);
                    }
                }
                File.Move(temp, _to, true);
            }
            finally
            {
                File.Delete(temp);
            }
        }

        #endregion
    }

    /// <summary>Metadata changes for an upload (the app passes none).</summary>
    public sealed class MetadataChange
    {
    }

    /// <summary>Metadata of a stored object (the app reads none of it).</summary>
    public sealed class StorageMetadata
    {
    }

    /// <summary>Progress of a transfer.</summary>
    public abstract class TransferState
    {
        internal TransferState(long _done, long _total)
        {
            BytesTransferred = _done;
            TotalByteCount = _total;
        }

        /// <summary>Bytes moved so far.</summary>
        public long BytesTransferred { get; }

        /// <summary>Bytes in all.</summary>
        public long TotalByteCount { get; }
    }

    /// <summary>Progress of an upload.</summary>
    public sealed class UploadState : TransferState
    {
        internal UploadState(long _done, long _total) : base(_done, _total) { }
    }

    /// <summary>Progress of a download.</summary>
    public sealed class DownloadState : TransferState
    {
        internal DownloadState(long _done, long _total) : base(_done, _total) { }
    }

    /// <summary>Progress receiver calling an action (on the transferring thread).</summary>
    public sealed class StorageProgress<T> : IProgress<T>
    {
        readonly Action<T> m_action;

        /// <summary>Wraps the action.</summary>
        public StorageProgress(Action<T> _action)
        {
            m_action = _action;
        }

        /// <summary>Hands a report to the action.</summary>
        public void Report(T _value)
        {
            m_action?.Invoke(_value);
        }
    }

    /// <summary>A failed storage call.</summary>
    public sealed class StorageException : FirebaseException
    {
        /// <summary>Unknown failure.</summary>
        public const int ErrorUnknown = -13000;

        /// <summary>No object at the location.</summary>
        public const int ErrorObjectNotFound = -13010;

        /// <summary>Makes the error.</summary>
        public StorageException(int _errorCode, string _message) : base(_errorCode, _message)
        {
        }
    }
}
