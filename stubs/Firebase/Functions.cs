// Stand-in for Firebase Cloud Functions (Firebase.Functions); the project's callable functions run here, against the shared Firebase folder.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Storage;

namespace Firebase.Functions
{
    /// <summary>The functions service.</summary>
    public sealed class FirebaseFunctions
    {
        static readonly Dictionary<string, Func<object, object>> s_functions = new Dictionary<string, Func<object, object>>
        {
            ["deleteSessionData"] = DeleteSessionData,
        };

        /// <summary>The default service.</summary>
        public static FirebaseFunctions DefaultInstance { get; } = new FirebaseFunctions();

        /// <summary>A callable function by name.</summary>
        public HttpsCallableReference GetHttpsCallable(string _name)
        {
            return new HttpsCallableReference(_name);
        }

        internal static object Run(string _name, object _data)
        {
            if (!s_functions.TryGetValue(_name, out var function))
            {
                throw new FirebaseException(5, "NOT_FOUND: no function " + _name);
            }
            return function(_data);
        }

        /// <summary>Removes users/{uid}/CampaignCreation/SessionData/{text} and userData/{uid}/{text}.bin of the signed-in user.</summary>
        static object DeleteSessionData(object _data)
        {
            // The caller is read from this device's FirebaseAuth instance, whereas a real callable
            // function learns it from the ID token sent with the request.
            string uid = FirebaseAuth.DefaultInstance.CurrentUser?.UserId
                ?? throw new FirebaseException(16, "UNAUTHENTICATED: sign in to delete session data");
            object text = null;
            (_data as IDictionary<string, object>)?.TryGetValue("text", out text);
            string name = text as string;
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name == "." || name == "..")
            {
                throw new FirebaseException(3, "INVALID_ARGUMENT: text must name a session");
            }
            var removed = new List<string>();
            string[] entry = { "users", uid, "CampaignCreation", "SessionData", name };
            if (FirebaseDatabase.Access(_root =>
            {
                bool found = FirebaseDatabase.Find(_root, entry) != null;
                FirebaseDatabase.Put(_root, entry, 0, null);
                return found;
            }, true))
            {
                removed.Add("database entry " + string.Join("/", entry));
            }
            string stored = $"userData/{uid}/{name}.bin";
            string file = FirebaseStorage.DefaultInstance.GetReference(stored).LocalFile;
            if (System.IO.File.Exists(file))
            {
                System.IO.File.Delete(file);
                removed.Add("file " + stored);
            }
            return removed.Count == 0 ? $"Nothing stored for session {name}" : $"Removed session {name}: " + string.Join(" and ", removed);
        }
    }

    /// <summary>A callable function.</summary>
    public sealed class HttpsCallableReference
    {
        readonly string m_name;

        internal HttpsCallableReference(string _name)
        {
            m_name = _name;
        }

        /// <summary>Calls the function with its data.</summary>
        public Task<HttpsCallableResult> CallAsync(object _data = null)
        {
            // Unlike the real SDK, which sends the call over HTTPS to a function deployed on the
            // server, this stub runs the registered C# function in process on a thread-pool task.
            return Task.Run(() => new HttpsCallableResult(FirebaseFunctions.Run(m_name, _data)));
        }
    }

    /// <summary>A function's answer.</summary>
    public sealed class HttpsCallableResult
    {
        internal HttpsCallableResult(object _data)
        {
            Data = _data;
        }

        /// <summary>The returned data.</summary>
        public object Data { get; }
    }
}
