// Scenes 1 "MobileMenu" and 5 "CreationKitMenu": sign up / sign in, user name, password reset; in the mobile menu also the
// characters, the GM's session list and lobby, and the player's lobby; in the creation-kit menu the way into the kit.
using System.Collections.Generic;
using Evleren.Core.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>Builds a menu scene.</summary>
    public static class MenuScene
    {
        /// <summary>Creates the menu canvas; menuElements: 0 main menu, 1 password reset, 2 player lobby, 3 joined (role),
        /// 4 sign up / in, 5 user name, 6 GM sessions.</summary>
        public static void Build(bool _creationKit)
        {
            // A single builder makes both menus; _creationKit only changes the canvas name, the
            // title and the content of the main menu.
            GameObject canvas = new GameObject(_creationKit ? "KitMenuCanvas" : "MenuCanvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            // MenuUIController and FirebaseLogin share the canvas object; all the panels below are
            // its children.
            MenuUIController menu = canvas.AddComponent<MenuUIController>();
            FirebaseLogin login = canvas.AddComponent<FirebaseLogin>();
            Transform root = canvas.transform;
            GameObject main = Ui.Panel("MainMenu", root), reset = Ui.Panel("ResetPassword", root), lobby = Ui.Panel("Lobby", root),
                joined = Ui.Panel("Joined", root), signIn = Ui.Panel("SignUpIn", root), name = Ui.Panel("EnterUsername", root),
                sessions = Ui.Panel("GMSessions", root);
            // List order sets the indices used below: EnableMenuElement(1) is reset, (4) sign in,
            // (0) main and (2) the player lobby.
            menu.menuElements = new List<GameObject> { main, reset, lobby, joined, signIn, name, sessions };

            // 4: sign in and sign up side by side; CheckPassword keeps Sign Up off until the passwords are good.
            Ui.Label("Title", signIn.transform, _creationKit ? "Ardent Creation Kit" : "Ardent Roleplay");
            Transform form = Ui.Panel("SignInForm", signIn.transform).transform;
            login.loginEmailInput = Ui.Field("LoginEmail", form);
            login.loginPasswordInput = Ui.Field("LoginPassword", form);
            login.signIn = Ui.Btn("Sign In", form, login.LoginWithEmailAndPassword);
            Ui.Btn("Forgot Password?", form, () => menu.EnableMenuElement(1));
            form = Ui.Panel("SignUpForm", signIn.transform).transform;
            CheckPassword check = form.gameObject.AddComponent<CheckPassword>();
            login.createEmailInput = Ui.Field("SignUpEmail", form);
            // The chained assignment gives FirebaseLogin and CheckPassword the same input fields,
            // so the check reads exactly what sign-up sends.
            login.createPasswordInput = check.firstPassword = Ui.Field("SignUpPassword", form);
            login.createVerifyPassword = check.secondPassword = Ui.Field("SignUpVerify", form);
            check.failedText = Ui.Label("PasswordCheck", form);
            // Sign Up is both the login's signUp button and the check's finishButton.
            login.signUp = check.finishButton = Ui.Btn("Sign Up", form, login.SignUpWithEmailAndPassword);
            // Both password fields run the check on every edit, so typing in either order
            // refreshes the result.
            check.firstPassword.onValueChanged.AddListener(_t => check.CheckCorrectPassword());
            check.secondPassword.onValueChanged.AddListener(_t => check.CheckCorrectPassword());
            // The email-confirmation notice starts hidden under the sign-in panel.
            login.emailConfirmation = Ui.Panel("EmailConfirmation", signIn.transform, false);
            Ui.Label("Text", login.emailConfirmation.transform, "A confirmation link has been sent to your email.");

            // 1: password reset; a known address returns to sign in, an unknown one shows resetNotWork.
            Ui.Label("Title", reset.transform, "Reset your password");
            login.ResetEmail = Ui.Field("ResetEmail", reset.transform);
            login.resetNotWork = Ui.Label("ResetFailed", reset.transform, "No account uses that email address.");
            // The reset failure message starts hidden.
            login.resetNotWork.gameObject.SetActive(false);
            Ui.Btn("Send Reset Email", reset.transform, login.SendPasswordResetEmail);
            Ui.Btn("Back", reset.transform, () => menu.EnableMenuElement(4));

            // 5: the display name asked for at the first sign-in.
            Ui.Label("Title", name.transform, "Choose a user name");
            login.usernameInput = Ui.Field("Username", name.transform);
            Ui.Btn("Continue", name.transform, login.ContinueWithLogin);

            login.displayNameLabel = Ui.Label("DisplayName", main.transform);
            // The creation-kit menu gets only the kit button and a Sign Out that returns to
            // sign-in. The mobile menu calls Lobbies first, because its DatabaseEvents is needed
            // by MainMenu's GM button.
            if (_creationKit)
            {
                login.creationKitButton = Ui.Btn("Open Creation Kit", main.transform, login.OpenCreationKit).gameObject;
                Ui.Btn("Sign Out", main.transform, () => { login.SignOutCreationKit(); menu.EnableMenuElement(4); });
            }
            else
            {
                MainMenu(menu, login, main.transform, Lobbies(menu, lobby.transform, joined.transform, sessions.transform));
            }
            // Quit is added last in both modes, after the mode's own buttons.
            Ui.Btn("Quit", main.transform, menu.CloseApplication);
        }

        /// <summary>0: characters (own list, creator window with the placeholder bundles' classes), GM / Player, settings.</summary>
        static void MainMenu(MenuUIController _menu, FirebaseLogin _login, Transform _main, DatabaseEvents _events)
        {
            // The CharacterCreator is added to the canvas object, next to MenuUIController.
            CharacterCreator creator = _menu.gameObject.AddComponent<CharacterCreator>();
            creator.characterButtonPrefab = Ui.ButtonTemplate("Character");
            creator.normalColour = new Color(1f, 1f, 1f);
            creator.selectedColor = new Color(1f, 0.8f, 0.2f);
            // Three classes in two bundles: knight and wizard in "heroes", rogue in "scoundrels".
            // The two presets reuse those same prefab and bundle names.
            creator.tempAvailableChars = new List<AvailableClasses>
            {
                new AvailableClasses { charName = "Knight", characterPrefab = "knight", assetBundle = "heroes" },
                new AvailableClasses { charName = "Wizard", characterPrefab = "wizard", assetBundle = "heroes" },
                new AvailableClasses { charName = "Rogue", characterPrefab = "rogue", assetBundle = "scoundrels" }
            };
            creator.presetCharacters = new List<PlayerCharacter>
            {
                new PlayerCharacter { characterName = "Sir Aldric", prefabName = "knight", assetBundleName = "heroes" },
                new PlayerCharacter { characterName = "Nyx", prefabName = "rogue", assetBundleName = "scoundrels" }
            };
            Ui.Label("CharactersTitle", _main, "Your characters:");
            creator.availableCharactersScrollRect = Ui.SizedScroll("CharacterList", _main);
            Ui.Btn("Create Character", _main, creator.OpenCharacterCreatorWindow);
            GameObject window = creator.characterCreatorWindow = Ui.Panel("CharacterCreator", _main, false);
            Ui.Label("Title", window.transform, "Choose a class and a name");
            creator.characterModelsScrollRect = Ui.SizedScroll("ClassList", window.transform);
            creator.givenCharName = Ui.Field("CharacterName", window.transform);
            Ui.Btn("Create", window.transform, creator.FinaliseCreation);
            Ui.Btn("Cancel", window.transform, creator.CloseCharCreateWindow);

            // GM sets the GM role, starts the database events and only then runs the Wi-Fi check.
            // Player runs only its own Wi-Fi check.
            Ui.Btn("GM", _main, () =>
            {
                _menu.IsGM(true);
                _events.InitialiseEvents();
                _menu.CheckWifiForGM();
            });
            Ui.Btn("Player", _main, _menu.CheckWifiForPlayer);
            Ui.Btn("Sign Out", _main, _login.SignOut);
            // The WipeCache component is added to the main panel when the menu is built, and its
            // Wipe is the click handler.
            Ui.Btn("Wipe Cache", _main, _main.gameObject.AddComponent<WipeCache>().Wipe);
        }

        /// <summary>2: hosts found ("HostBtnList"); 3: joined a host; 6: the GM's sessions, then its lobby ("PlayerInfoList").</summary>
        static DatabaseEvents Lobbies(MenuUIController _menu, Transform _lobby, Transform _joined, Transform _sessions)
        {
            Ui.Label("Title", _lobby, "Games nearby:");
            // Tags are set on the content objects, and each tag must be defined in the Unity
            // project. Assigning an undefined tag raises an error.
            Ui.SizedScroll("HostList", _lobby).content.gameObject.tag = "HostBtnList";
            Ui.Btn("Back", _lobby, () => _menu.EnableMenuElement(0));

            Ui.Label("Title", _joined, "Joined. Waiting for the Game Master to start the session.");
            Ui.Btn("Leave", _joined, () =>
            {
                // This reads PlayerNetworkManager.Instance without a null check, so the player
                // network manager must exist when Leave is pressed. After disconnecting it returns
                // to the lobby (2).
                PlayerNetworkManager.Instance.netClient.Disconnect();
                _menu.EnableMenuElement(2);
            });

            // DatabaseEvents lives on the sessions panel and fills its SessionList content using
            // the Session button template.
            DatabaseEvents events = _sessions.gameObject.AddComponent<DatabaseEvents>();
            Ui.Label("Title", _sessions, "Your sessions:");
            events.content = Ui.SizedScroll("SessionList", _sessions).content;
            events.listButton = Ui.ButtonTemplate("Session");
            events.normal = new Color(1f, 1f, 1f);
            events.selected = new Color(1f, 0.8f, 0.2f);
            events.checkBlocker = Ui.Panel("CheckBlocker", _sessions, false);
            // The loading screen and the GM lobby are both hidden panels under the sessions panel.
            GameObject loading = Ui.Panel("GMLoadingScreen", _sessions, false);
            loading.AddComponent<GMLoadingScreen>();
            Ui.Label("Text", loading.transform, "Loading the session...");
            GameObject gmLobby = Ui.Panel("GMLobby", _sessions, false);
            // Host Session starts hidden. When pressed, it calls ChooseSession, then shows the
            // loading screen and the GM lobby.
            events.chooseSessionButton = Ui.Btn("Host Session", _sessions, () =>
            {
                events.ChooseSession();
                loading.SetActive(true);
                gmLobby.SetActive(true);
            }).gameObject;
            events.chooseSessionButton.SetActive(false);
            Ui.Label("Title", gmLobby.transform, "Players in your lobby:");
            Ui.SizedScroll("PlayerList", gmLobby.transform).content.gameObject.tag = "PlayerInfoList";
            Ui.Btn("Start Game", gmLobby.transform, _menu.StartGame);
            // Back stops broadcasting and cleans up only when a GMNetworkManager exists and is
            // broadcasting. It then cleans up the events, hides the lobby and the Host Session
            // button, and returns to the main menu.
            Ui.Btn("Back", _sessions, () =>
            {
                if (GMNetworkManager.Instance != null && GMNetworkManager.Instance.isBroadcasting)
                {
                    GMNetworkManager.Instance.StopBroadcasting();
                    GMNetworkManager.Instance.Cleanup();
                }
                events.CleanUp();
                gmLobby.SetActive(false);
                events.chooseSessionButton.SetActive(false);
                _menu.EnableMenuElement(0);
            });
            return events;
        }
    }
}
