// Stand-in for Firebase Authentication (Firebase.Auth); accounts are kept in accounts.json of the shared Firebase folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Firebase.Auth
{
    /// <summary>Profile changes for UpdateUserProfileAsync.</summary>
    public sealed class UserProfile
    {
        /// <summary>New display name.</summary>
        public string DisplayName { get; set; }
    }

    /// <summary>A signed-in account.</summary>
    public sealed class FirebaseUser
    {
        internal FirebaseUser(FirebaseAuth.Account _account)
        {
            UserId = _account.Uid;
            Email = _account.Email;
            DisplayName = _account.DisplayName;
            IsEmailVerified = _account.Verified;
        }

        /// <summary>Unique id of the account.</summary>
        public string UserId { get; }

        /// <summary>Address of the account.</summary>
        public string Email { get; }

        /// <summary>Display name, null until set.</summary>
        public string DisplayName { get; private set; }

        /// <summary>Whether the address has been verified.</summary>
        public bool IsEmailVerified { get; private set; }

        /// <summary>"Sends" the verification mail: the address counts as verified at once (logged to mail.log).</summary>
        public Task SendEmailVerificationAsync()
        {
            return Task.Run(() =>
            {
                FirebaseAuth.Edit(_accounts => FirebaseAuth.Find(_accounts, UserId).Verified = true);
                FileStore.Mail(Email, "verify your address (verified)");
                IsEmailVerified = true;
                return this;
            });
        }

        /// <summary>Keeps the profile's display name on the account.</summary>
        public Task UpdateUserProfileAsync(UserProfile _profile)
        {
            return Task.Run(() =>
            {
                FirebaseAuth.Edit(_accounts => FirebaseAuth.Find(_accounts, UserId).DisplayName = _profile.DisplayName);
                DisplayName = _profile.DisplayName;
            });
        }
    }

    /// <summary>Sign-in of this device; the session survives a restart (firebase-session.json in persistentDataPath).</summary>
    public sealed class FirebaseAuth
    {
        internal sealed class Account
        {
            public string Email, Password, Uid, DisplayName;
            public bool Verified;
        }

        static readonly JsonSerializerOptions s_json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, IncludeFields = true };
        static readonly object s_gate = new object();
        static FirebaseAuth s_default;
        FirebaseUser m_user;

        FirebaseAuth()
        {
            string session = SessionFile;
            if (session != null && File.Exists(session))
            {
                string uid = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(session))?.GetValueOrDefault("uid");
                Account account = Edit(_accounts => Find(_accounts, uid, false));
                m_user = account == null ? null : new FirebaseUser(account);
            }
        }

        /// <summary>The device's auth instance.</summary>
        public static FirebaseAuth DefaultInstance
        {
            get
            {
                lock (s_gate)
                {
                    return s_default ??= new FirebaseAuth();
                }
            }
        }

        /// <summary>Raised on the main loop after sign-in or sign-out.</summary>
        public event EventHandler StateChanged;

        /// <summary>The signed-in user, null when signed out.</summary>
        public FirebaseUser CurrentUser => m_user;

        /// <summary>Makes an account and signs it in; fails for a malformed or taken address or a password under 6 characters.</summary>
        public Task<FirebaseUser> CreateUserWithEmailAndPasswordAsync(string _email, string _password)
        {
            return Task.Run(() =>
            {
                if (!Regex.IsMatch(_email ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                {
                    throw new FirebaseException(1, "The email address is badly formatted.");
                }
                if ((_password ?? "").Length < 6)
                {
                    throw new FirebaseException(2, "The password must be 6 characters long or more.");
                }
                Account account = Edit(_accounts =>
                {
                    if (_accounts.Exists(_a => string.Equals(_a.Email, _email, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new FirebaseException(3, "The email address is already in use by another account.");
                    }
                    var made = new Account { Email = _email, Password = _password, Uid = Guid.NewGuid().ToString("N").Substring(0, 28) };
                    _accounts.Add(made);
                    return made;
                });
                return SetUser(account);
            });
        }

        /// <summary>Signs in; fails for an unknown address or a wrong password.</summary>
        public Task<FirebaseUser> SignInWithEmailAndPasswordAsync(string _email, string _password)
        {
            return Task.Run(() =>
            {
                Account account = ByEmail(_email);
                if (account.Password != _password)
                {
                    throw new FirebaseException(4, "The password is invalid.");
                }
                return SetUser(account);
            });
        }

        /// <summary>"Sends" a reset mail (logged to mail.log); fails for an unknown address.</summary>
        public Task SendPasswordResetEmailAsync(string _email) => Task.Run(() => FileStore.Mail(ByEmail(_email).Email, "reset your password"));

        /// <summary>Signs out this device.</summary>
        public void SignOut() => SetUser(null);

        #region Accounts file

        static string SessionFile
        {
            get
            {
                string folder = UnityEngine.Application.persistentDataPath;
                return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "firebase-session.json");
            }
        }

        FirebaseUser SetUser(Account _account)
        {
            m_user = _account == null ? null : new FirebaseUser(_account);
            string session = SessionFile;
            if (session != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(session));
                if (_account == null)
                {
                    File.Delete(session);
                }
                else
                {
                    File.WriteAllText(session, JsonSerializer.Serialize(new Dictionary<string, string> { ["uid"] = _account.Uid }));
                }
            }
            UnityEngine.Engine.Post(() => StateChanged?.Invoke(this, EventArgs.Empty));
            return m_user;
        }

        static Account ByEmail(string _email)
        {
            return Edit(_accounts => _accounts.Find(_a => string.Equals(_a.Email, _email, StringComparison.OrdinalIgnoreCase)))
                ?? throw new FirebaseException(5, "There is no user record corresponding to this identifier.");
        }

        internal static Account Find(List<Account> _accounts, string _uid, bool _required = true)
        {
            return _accounts.Find(_a => _a.Uid == _uid) ?? (_required ? throw new FirebaseException(6, "The user account was deleted.") : null);
        }

        /// <summary>Runs work on the accounts list under the file lock and saves it afterwards.</summary>
        internal static T Edit<T>(Func<List<Account>, T> _work)
        {
            string file = FileStore.PathOf("accounts.json");
            return FileStore.Locked(file, () =>
            {
                string text = FileStore.Read(file);
                var accounts = text == null ? new List<Account>() : JsonSerializer.Deserialize<List<Account>>(text, s_json);
                T result = _work(accounts);
                FileStore.Write(file, JsonSerializer.Serialize(accounts, s_json));
                return result;
            });
        }

        #endregion
    }
}
