// Stand-in for the Firebase Realtime Database (Firebase.Database); the JSON tree is kept in database.json of the shared Firebase folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Database
{
    using Handler = EventHandler<ChildChangedEventArgs>;

    /// <summary>The database.</summary>
    public sealed class FirebaseDatabase
    {
        /// <summary>The default database.</summary>
        public static FirebaseDatabase DefaultInstance { get; } = new FirebaseDatabase();

        /// <summary>Reference to the root.</summary>
        public DatabaseReference RootReference => new DatabaseReference(new string[0]);

        /// <summary>Reference to a '/'-separated path.</summary>
        public DatabaseReference GetReference(string _path) => RootReference.Child(_path);

        #region Tree file

        // Loads the tree under the file lock, runs work on it and saves it if asked; listeners hear of changes at once.
        internal static T Access<T>(Func<JsonObject, T> _work, bool _write)
        {
            string file = FileStore.PathOf("database.json");
            T result = FileStore.Locked(file, () =>
            {
                var root = JsonNode.Parse(FileStore.Read(file) ?? "{}") as JsonObject ?? new JsonObject();
                T value = _work(root);
                if (_write)
                {
                    FileStore.Write(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
                return value;
            });
            if (_write)
            {
                DatabaseReference.Poll();
            }
            return result;
        }

        internal static JsonNode Find(JsonNode _node, string[] _path)
        {
            return _path.Aggregate(_node, (_at, _key) => (_at as JsonObject)?[_key]);
        }

        // Sets (null removes) the value at a path; emptied parents go, as in Firebase.
        internal static void Put(JsonObject _node, string[] _path, int _index, JsonNode _value)
        {
            if (_path.Length == 0)
            {
                _node.Clear();
                foreach (var pair in (_value as JsonObject)?.ToList() ?? new())
                {
                    ((JsonObject)_value).Remove(pair.Key);
                    _node[pair.Key] = pair.Value;
                }
                return;
            }
            string key = _path[_index];
            if (_index == _path.Length - 1)
            {
                if (_value == null)
                {
                    _node.Remove(key);
                }
                else
                {
                    _node[key] = _value;
                }
                return;
            }
            if (_node[key] is not JsonObject child)
            {
                if (_value == null)
                {
                    return;
                }
                _node[key] = child = new JsonObject();
            }
            Put(child, _path, _index + 1, _value);
            if (child.Count == 0)
            {
                _node.Remove(key);
            }
        }

        // A value as JSON; dictionaries become objects, and empty ones nothing.
        internal static JsonNode ToNode(object _value)
        {
            if (_value is IDictionary dictionary)
            {
                var result = new JsonObject();
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (ToNode(entry.Value) is JsonNode child)
                    {
                        result[entry.Key.ToString()] = child;
                    }
                }
                return result.Count == 0 ? null : result;
            }
            return _value == null ? null : JsonNode.Parse(_value is JsonNode node ? node.ToJsonString() : JsonSerializer.Serialize(_value));
        }

        // JSON as Firebase's values: string, bool, long, double, List or Dictionary.
        internal static object ToValue(JsonNode _node)
        {
            switch (_node)
            {
                case null:
                    return null;
                case JsonObject obj:
                    return obj.ToDictionary(_p => _p.Key, _p => ToValue(_p.Value));
                case JsonArray array:
                    return array.Select(ToValue).ToList();
            }
            switch (_node.GetValueKind())
            {
                case JsonValueKind.String:
                    return _node.GetValue<string>();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return _node.GetValue<bool>();
            }
            string number = _node.ToJsonString();
            return long.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole)
                ? (object)whole : double.Parse(number, CultureInfo.InvariantCulture);
        }

        #endregion
    }

    /// <summary>A place in the tree.</summary>
    public sealed class DatabaseReference
    {
        static readonly List<DatabaseReference> s_watched = new List<DatabaseReference>();
        static Timer s_timer;
        readonly string[] m_path;
        readonly List<Handler> m_added = new List<Handler>(), m_removed = new List<Handler>();
        Dictionary<string, JsonNode> m_known;

        internal DatabaseReference(string[] _path)
        {
            m_path = _path;
        }

        /// <summary>Last key of the path, null at the root.</summary>
        public string Key => m_path.LastOrDefault();

        /// <summary>Reference to a '/'-separated path below this one.</summary>
        public DatabaseReference Child(string _path)
        {
            return new DatabaseReference(m_path.Concat(_path.Split('/', StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }

        /// <summary>Reads the value here.</summary>
        public Task<DataSnapshot> GetValueAsync()
        {
            return Task.Run(() => FirebaseDatabase.Access(_root => new DataSnapshot(Key, FirebaseDatabase.Find(_root, m_path)), false));
        }

        /// <summary>Writes a value (string, number, bool, dictionary; null removes).</summary>
        public Task SetValueAsync(object _value)
        {
            JsonNode node = FirebaseDatabase.ToNode(_value);
            return Task.Run(() => FirebaseDatabase.Access(_root => { FirebaseDatabase.Put(_root, m_path, 0, node); return 0; }, true));
        }

        /// <summary>Writes a value given as JSON.</summary>
        public Task SetRawJsonValueAsync(string _json) => SetValueAsync(JsonNode.Parse(_json));

        /// <summary>Removes the value here.</summary>
        public Task RemoveValueAsync() => SetValueAsync(null);

        /// <summary>Runs a change atomically against the stored value.</summary>
        public Task<DataSnapshot> RunTransaction(Func<MutableData, TransactionResult> _handler)
        {
            return Task.Run(() => FirebaseDatabase.Access(_root =>
            {
                var data = new MutableData { Key = Key, Value = FirebaseDatabase.ToValue(FirebaseDatabase.Find(_root, m_path)) };
                FirebaseDatabase.Put(_root, m_path, 0, FirebaseDatabase.ToNode(_handler(data).Data.Value));
                return new DataSnapshot(Key, FirebaseDatabase.Find(_root, m_path));
            }, true));
        }

        /// <summary>The reference's URL.</summary>
        public override string ToString()
        {
            return FirebaseApp.DefaultInstance.DatabaseUrl.TrimEnd('/') + "/" + string.Join("/", m_path.Select(Uri.EscapeDataString));
        }

        #region Child events

        /// <summary>Raised on the main loop for each existing child on subscribing and for each child added later.</summary>
        public event Handler ChildAdded
        {
            add => Subscribe(m_added, value);
            remove => Unsubscribe(m_added, value);
        }

        /// <summary>Raised on the main loop for each child removed.</summary>
        public event Handler ChildRemoved
        {
            add => Subscribe(m_removed, value);
            remove => Unsubscribe(m_removed, value);
        }

        void Subscribe(List<Handler> _list, Handler _handler)
        {
            var posts = new List<Action>();
            lock (s_watched)
            {
                var children = FirebaseDatabase.Access(Children, false);
                if (!s_watched.Contains(this))
                {
                    m_known = children;
                    s_watched.Add(this);
                    s_timer ??= new Timer(_ => Poll(), null, 500, 500);
                }
                _list.Add(_handler);
                if (_list == m_added)
                {
                    posts.AddRange(children.Select(_child => Raise(_list, _handler, _child)));
                }
            }
            posts.ForEach(UnityEngine.Engine.Post);
        }

        void Unsubscribe(List<Handler> _list, Handler _handler)
        {
            lock (s_watched)
            {
                _list.Remove(_handler);
                if (m_added.Count + m_removed.Count == 0)
                {
                    s_watched.Remove(this);
                }
            }
        }

        Dictionary<string, JsonNode> Children(JsonObject _root)
        {
            return (FirebaseDatabase.Find(_root, m_path) as JsonObject)?.ToDictionary(_p => _p.Key, _p => _p.Value) ?? new();
        }

        // Delivers one child to one handler, unless it unsubscribed meanwhile.
        Action Raise(List<Handler> _list, Handler _handler, KeyValuePair<string, JsonNode> _child)
        {
            var args = new ChildChangedEventArgs { Snapshot = new DataSnapshot(_child.Key, _child.Value) };
            return () =>
            {
                bool subscribed;
                lock (s_watched)
                {
                    subscribed = _list.Contains(_handler);
                }
                if (subscribed)
                {
                    _handler(this, args);
                }
            };
        }

        // Compares the watched places with the file and raises the differences (timer and after each write).
        internal static void Poll()
        {
            var posts = new List<Action>();
            lock (s_watched)
            {
                JsonObject root = s_watched.Count == 0 ? null : FirebaseDatabase.Access(_root => _root, false);
                foreach (DatabaseReference watched in s_watched)
                {
                    var now = watched.Children(root);
                    foreach (var child in now.Where(_c => !watched.m_known.ContainsKey(_c.Key)))
                    {
                        posts.AddRange(watched.m_added.Select(_h => watched.Raise(watched.m_added, _h, child)));
                    }
                    foreach (var child in watched.m_known.Where(_c => !now.ContainsKey(_c.Key)))
                    {
                        posts.AddRange(watched.m_removed.Select(_h => watched.Raise(watched.m_removed, _h, child)));
                    }
                    watched.m_known = now;
                }
            }
            posts.ForEach(UnityEngine.Engine.Post);
        }

        #endregion
    }

    /// <summary>A read-only copy of a place in the tree.</summary>
    public sealed class DataSnapshot
    {
        readonly JsonNode m_node;

        internal DataSnapshot(string _key, JsonNode _node)
        {
            Key = _key;
            m_node = _node;
        }

        /// <summary>Key of the place.</summary>
        public string Key { get; }

        /// <summary>The value: string, bool, long, double, Dictionary&lt;string, object&gt; or null.</summary>
        public object Value => FirebaseDatabase.ToValue(m_node);

        /// <summary>Whether there is a value.</summary>
        public bool Exists => m_node != null;

        /// <summary>Whether the value has children.</summary>
        public bool HasChildren => m_node is JsonObject obj && obj.Count > 0;

        /// <summary>The children, in key order.</summary>
        public IEnumerable<DataSnapshot> Children => (m_node as JsonObject)?.OrderBy(_p => _p.Key, StringComparer.Ordinal)
            .Select(_p => new DataSnapshot(_p.Key, _p.Value)).ToList() ?? new List<DataSnapshot>();

        /// <summary>Snapshot of a '/'-separated path below.</summary>
        public DataSnapshot Child(string _path)
        {
            string[] path = _path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return new DataSnapshot(path.LastOrDefault() ?? Key, FirebaseDatabase.Find(m_node, path));
        }
    }

    /// <summary>Arguments of a child event.</summary>
    public sealed class ChildChangedEventArgs : EventArgs
    {
        /// <summary>The child.</summary>
        public DataSnapshot Snapshot { get; internal set; }

        /// <summary>The failure; always null here (the file has no failing listeners).</summary>
        public DatabaseError DatabaseError { get; internal set; }
    }

    /// <summary>A database failure.</summary>
    public sealed class DatabaseError
    {
        /// <summary>What went wrong.</summary>
        public string Message { get; internal set; }
    }

    /// <summary>The value a transaction changes.</summary>
    public sealed class MutableData
    {
        /// <summary>Key of the place.</summary>
        public string Key { get; internal set; }

        /// <summary>The value (as in DataSnapshot.Value); set it to change it.</summary>
        public object Value { get; set; }

        /// <summary>Key and value, for logs.</summary>
        public override string ToString() => $"MutableData {{ key = {Key}, value = {Value} }}";
    }

    /// <summary>Outcome of a transaction handler.</summary>
    public sealed class TransactionResult
    {
        internal MutableData Data { get; private set; }

        /// <summary>Commits the data.</summary>
        public static TransactionResult Success(MutableData _data) => new TransactionResult { Data = _data };
    }
}
