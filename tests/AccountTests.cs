/*
 * Drives the menu scene through text commands sent to Act, then checks the printed screen, the
 * account files in the Firebase data folder and AppManager's state. Account seeds accounts.json,
 * and database.json for a developer, before StartDevice runs. The app then finds that account as
 * though another device had made it. SignIn and SignUp fill the forms, and Await polls the screen
 * because Firebase answers arrive on other threads. The restart test resets the engine and starts
 * a new process on the same device name, to check that the sign-in lasts until sign-out. Dispose
 * clears the beta variable so it does not carry into later tests.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using Evleren.Core;
using Firebase.Auth;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Accounts (sign up, sign in, name, reset, sign out, restart) and characters on the example's menu scene.</summary>
    public class AccountTests : World
    {
        public override void Dispose()
        {
            base.Dispose();
            // Only the beta test sets this variable. Clearing it here means every later test in
            // the same process builds its menu without the preset list.
            Environment.SetEnvironmentVariable("ARDENT_BETA", null);
        }

        /// <summary>
        /// Every path into the Firebase data folder goes through this helper: the seeded accounts,
        /// the dev list and the mail log read by the reset test.
        /// </summary>
        static string Fire(string _file) => Path.Combine(Firebase.FirebaseApp.DataFolder, _file);

        /// <summary>Adds an account (password "secret1") to the Firebase folder, as made on another device; a dev is listed under "devs".</summary>
        static void Account(string _email, string _name = null, bool _verified = true, bool _dev = false)
        {
            // The uid is the address's local part. For a local part "dev" the uid is "dev", which
            // is also the key written under "devs" below.
            string uid = _email.Split('@')[0];
            Directory.CreateDirectory(Firebase.FirebaseApp.DataFolder);
            // Appends to an existing accounts.json instead of replacing it, so several Account
            // calls in one test add up. A missing file starts an empty array.
            JsonArray accounts = File.Exists(Fire("accounts.json")) ? (JsonArray)JsonNode.Parse(File.ReadAllText(Fire("accounts.json"))) : new JsonArray();
            // Every seeded account gets the same password, which SignIn uses by default. Passing
            // _verified false lets a test reach the unverified-address refusal with the right
            // password.
            accounts.Add(new JsonObject { ["email"] = _email, ["password"] = "secret1", ["uid"] = uid, ["displayName"] = _name, ["verified"] = _verified });
            File.WriteAllText(Fire("accounts.json"), accounts.ToJsonString());
            if (_dev)
            {
                // Writes database.json whole with one entry. A second dev account in the same test
                // would replace the first rather than join it.
                File.WriteAllText(Fire("database.json"), new JsonObject { ["devs"] = new JsonObject { [uid] = true } }.ToJsonString());
            }
        }

        static void SignIn(string _email, string _password = "secret1")
        {
            // Act runs the commands in order, so both fields are filled before the tap. The
            // default password matches the one Account stores.
            Act($"type LoginEmail {_email}", $"type LoginPassword {_password}", "tap Sign In");
        }

        static string SignUp(string _email, string _password, string _verify)
        {
            // Stops before tapping Sign Up and returns the screen. Tests can then read the
            // validation text the form shows while the fields are typed.
            return Act($"type SignUpEmail {_email}", $"type SignUpPassword {_password}", $"type SignUpVerify {_verify}");
        }

        /// <summary>
        /// The screen prints texts in double quotes, so quoting a dialog title matches that text
        /// and not a longer label that contains it.
        /// </summary>
        static string Box(string _title) => $"\"{_title}\"";

        /// <summary>Waits for the screen to show a text (Firebase answers come from other threads); returns the screen.</summary>
        static string Await(string _text)
        {
            // Waits up to five seconds, then reads the screen again so the returned text is the
            // one that holds the awaited string.
            Until(() => Example.Program.Screen().Contains(_text), 5f);
            return Example.Program.Screen();
        }

        #region Accounts

        [Fact]
        public void NewUserSignsUpSignsInNamesThemselfAndThatNameIsThePlayers()
        {
            StartDevice();
            SignUp("new@ardent.org", "secret1", "secret1");
            Act("tap Sign Up");
            // The confirmation dialog sits over the SignUpIn page. Signing up makes the account
            // but does not sign in, so the next steps sign in by hand.
            Assert.Contains("SignUpIn:", Await(Box("Account Confirmation Sent")));

            Act("tap OK");
            SignIn("new@ardent.org");
            // A fresh account has no display name, so sign-in goes to the username page before the
            // main menu.
            Await("EnterUsername:");
            Act("type Username Bob", "tap Continue");
            Await("MainMenu:");
            // The chosen name is written into the account record itself, which is what lets it
            // outlast this session.
            Assert.Contains("\"Bob\"", File.ReadAllText(Fire("accounts.json")));
            Act("tap Player");
            // The player's name is read back only after tapping Player, once the name has already
            // been stored.
            Assert.Equal("Bob", AppManager.Instance.playerName);
        }

        [Fact]
        public void SignUpRefusesEmptyShortUnequalMalformedAndTakenAddresses()
        {
            Account("taken@ardent.org");
            StartDevice();
            // With nothing typed, the submit tap itself raises the Empty fields dialog.
            Assert.Contains(Box("Empty fields"), Act("tap Sign Up"));
            Act("tap OK");

            // Validation runs while the fields are typed. For a five-character password the
            // message shows and the Sign Up button is printed "(off)".
            Assert.Contains("\"Password Not Long Enough\"\n      [Sign Up] (off)", SignUp("x@ardent.org", "short", "short"));
            Assert.Contains("\"Passwords not matching\"\n      [Sign Up] (off)", SignUp("x@ardent.org", "secret1", "secret2"));
            // Calls the submit handler directly, past the disabled button. This shows the handler
            // refuses unequal passwords on its own, with a different dialog title.
            MenuUIController.Instance.GetComponent<FirebaseLogin>().SignUpWithEmailAndPassword();
            Assert.Contains(Box("Passwords don't Match"), Act("screen"));
            Act("tap OK");

            // Both addresses pass the form's checks. The create request then fails: one because
            // the address is malformed, one because an account already uses it.
            foreach (string address in new[] { "not-an-address", "taken@ardent.org" })
            {
                SignUp(address, "secret1", "secret1");
                Act("tap Sign Up");
                Await(Box("Failed to Create Account"));
                Act("tap OK");
            }
            // Only the seeded account remains in the store, so neither failed attempt added a
            // record.
            Assert.Single((JsonArray)JsonNode.Parse(File.ReadAllText(Fire("accounts.json"))));
        }

        [Fact]
        public void SignInRefusesEmptyFieldsWrongPasswordAndUnverifiedAddress()
        {
            // The account is unverified, so a correct password still fails, at the verification
            // check rather than the password check.
            Account("late@ardent.org", "Late", _verified: false);
            StartDevice();
            Assert.Contains(Box("Empty fields"), Act("tap Sign In"));
            Act("tap OK");
            SignIn("late@ardent.org", "wrong1");
            Await(Box("Login Failure"));
            Act("tap OK");
            SignIn("late@ardent.org");
            // After the unverified refusal the app stays on the SignUpIn page and does not move to
            // the menu.
            Assert.Contains("SignUpIn:", Await(Box("Email not Verified")));
        }

        [Fact]
        public void NamedDeveloperGoesToTheMainMenuAsDevAndSignOutClearsIt()
        {
            Account("dev@ardent.org", "Dee", _dev: true);
            StartDevice();
            SignIn("dev@ardent.org");
            Await("MainMenu:");
            // isDev is set after the menu already shows, from the "devs" entry that Account wrote,
            // so it is polled for up to two seconds.
            Until(() => AppManager.Instance.isDev, 2f);

            Assert.Contains("SignUpIn:", Act("tap Sign Out"));
            Assert.False(AppManager.Instance.isDev);
            // Sign-out deletes the session file in persistentDataPath. The restart test relies on
            // that same file to sign the device in again.
            Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "firebase-session.json")));
        }

        [Fact]
        public void PasswordResetReturnsToSignInForAKnownAddressOnly()
        {
            Account("known@ardent.org");
            StartDevice();
            Act("tap Forgot Password?", "type ResetEmail nobody@ardent.org", "tap Send Reset Email");
            // An unknown address keeps the user on the ResetPassword page with the error text, and
            // no mail is logged for it.
            Assert.Contains("ResetPassword:", Await("\"No account uses that email address.\""));

            Act("type ResetEmail known@ardent.org", "tap Send Reset Email");
            Await("SignUpIn:");
            // A known address returns to SignUpIn and appends a line to mail.log in the Firebase
            // data folder.
            Assert.Contains("known@ardent.org: reset your password", File.ReadAllText(Fire("mail.log")));
        }

        [Fact]
        public void RestartedDeviceStaysSignedInUntilSignedOutInTheCreationKit()
        {
            Account("dev@ardent.org", "Dee", _dev: true);
            StartDevice("tablet");
            SignIn("dev@ardent.org");
            Await("MainMenu:");
            // Resetting the engine and starting a new process stands for closing the app. The
            // "tablet" device keeps its persistent data between starts.
            Engine.Reset();
            NewProcess();

            // With true the device starts on the creation kit's menu. Its Open Creation Kit button
            // shows because the sign-in kept from the first start is restored.
            StartDevice("tablet", true);
            Assert.Contains("[Open Creation Kit]", Act("screen"));
            Until(() => AppManager.Instance.isDev, 2f);
            Assert.Contains("SignUpIn:", Act("tap Sign Out"));
            Assert.False(AppManager.Instance.isDev);
            Engine.Reset();
            NewProcess();

            // Third start, after sign-out: no session file is left, so the sign-in page shows.
            StartDevice("tablet");
            Assert.Contains("SignUpIn:", Act("screen"));
        }

        #endregion

        #region Characters

        /// <summary>
        /// Shared setup for the character tests. The account is named, so sign-in lands straight on
        /// the main menu.
        /// </summary>
        void SignedIn()
        {
            Account("player@ardent.org", "Pat");
            StartDevice();
            SignIn("player@ardent.org");
            Await("MainMenu:");
        }

        [Fact]
        public void CreatedCharacterBecomesTheSelectedOneAndAnotherCanBeChosen()
        {
            SignedIn();
            string s = Act("tap Create Character", "tap Wizard");
            // Tapping a class marks it with "*" before any name is typed. The indentation of the
            // printed list is part of the match.
            Assert.Contains("[Knight]\n          [Wizard] *\n          [Rogue]\n", s);

            s = Act("type CharacterName Merlin", "tap Create");
            Assert.DoesNotContain("CharacterCreator:", s);
            Assert.Contains("[Merlin] *", s);
            PlayerCharacter merlin = AppManager.Instance.mySelectedChar;
            // Wizard maps to prefab "wizard" in bundle "heroes", and the new character is selected
            // as soon as it is created.
            Assert.Equal(("Merlin", "wizard", "heroes"), (merlin.characterName, merlin.prefabName, merlin.assetBundleName));

            s = Act("tap Create Character");
            // The creator reopens reset: the name field is empty and no class carries the "*".
            Assert.Contains("CharacterName: \"\"", s);
            Assert.Contains("[Knight]\n          [Wizard]\n          [Rogue]\n", s);
            Act("tap Rogue", "type CharacterName Nyx", "tap Create", "tap Merlin");
            // Tapping an existing entry selects the very same object again, not a copy of it.
            Assert.Same(merlin, AppManager.Instance.mySelectedChar);
            Assert.Contains("[Merlin]\n        [Nyx] *\n", Act("tap Nyx"));
        }

        [Fact]
        public void CreationIsRefusedWithoutAClassOrAName()
        {
            SignedIn();
            Act("tap Create Character", "type CharacterName Merlin", "tap Create");
            // With no class chosen, Create does nothing, and the creator stays open with the typed
            // name.
            Assert.Contains("CharacterName: \"Merlin\"", Act("screen"));
            // "type" with no text clears the field. With a class but an empty name, creation is
            // refused as well and nothing is selected.
            string s = Act("tap Knight", "type CharacterName", "tap Create");
            Assert.Contains("[Knight] *", s);
            Assert.Null(AppManager.Instance.mySelectedChar);
        }

        [Fact]
        public void BetaListsThePresetCharactersAtOnce()
        {
            // Set before sign-in, so the two preset characters are already listed when the main
            // menu first shows.
            Environment.SetEnvironmentVariable("ARDENT_BETA", "1");
            SignedIn();
            Assert.Contains("CharacterList:\n      Content:\n        [Sir Aldric]\n        [Nyx]\n", Act("screen"));
        }

        #endregion
    }
}
