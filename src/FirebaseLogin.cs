/*
 * Drives the menu's account screens through Firebase: signing in, creating an account, setting a
 * display name, signing out and requesting a password reset. Each action starts a FirebaseFriends
 * coroutine and reacts in its callbacks, either showing a dialogue through ErrorHandler or
 * switching menus on the MenuUIController on the same GameObject. On start and after each
 * successful sign-in, the user's id is looked up under the "devs" database node to set
 * AppManager's developer flag. The sign-in and sign-up buttons are disabled while a login is
 * pending and re-enabled on each path that leaves the user on the login screen.
 */
using UnityEngine;
using UnityEngine.UI;
using Evleren.Core.FirebaseFriends;
using Firebase.Database;
using System;
using Evleren.Core;
using Evleren.Core.Utils;
using Evleren.Core.Assets;
using Firebase.Storage;

public class FirebaseLogin : MonoBehaviour
{
    public InputField loginEmailInput;
    public InputField loginPasswordInput;
    public InputField createEmailInput;
    public InputField createPasswordInput;
    public InputField createVerifyPassword;
    public InputField usernameInput;
    public InputField ResetEmail;

    public Text displayNameLabel;
    public Text resetNotWork;

    private MenuUIController m_menuController;

    public GameObject emailConfirmation;
    public GameObject creationKitButton;

    public Button signIn;
    public Button signUp;

    private void Start()
    {
        // The menu controller must sit on the same GameObject as this component.
        m_menuController = GetComponent<MenuUIController>();

        bool debug = false;

        // An already signed-in user skips the login screen and goes straight to the main menu. The
        // developer lookup runs alongside and does not delay the switch.
        if (FirebaseFriends.user != null && !debug)
        {
            StartCoroutine(FirebaseFriends.GetValueFromDatabase(new string[] { "devs" },
                () =>
                {
                    // isDev is true when the devs node has a child named after the user's id.
                    AppManager.Instance.isDev = FirebaseFriends.snapshot.Child(FirebaseFriends.user.UserId).Exists;
                    Debug.Log("Is a developer");
                }, () => { }));

            m_menuController.EnableMenuElement((int)UnityMenus.MainMenu);
        }
        if (debug)
        {
            FirebaseFriends.SignOut();
        }

        signIn.interactable = true;
        signUp.interactable = true;
    }

    public void LoginWithEmailAndPassword()
    {
        string _email = loginEmailInput.text;
        string _password = loginPasswordInput.text;

        // Both buttons stay disabled until a failure path below re-enables them, so a second
        // sign-in cannot start while one is pending.
        signIn.interactable = false;
        signUp.interactable = false;

        if (string.IsNullOrEmpty(_email) || string.IsNullOrEmpty(_password))
        {
            ErrorHandler.Instance.DisplayDialogueBox("Empty fields", "Email or Password field is empty.");
            signIn.interactable = true;
            signUp.interactable = true;
            return;
        }

        StartCoroutine(FirebaseFriends.SignInWithEmailAndPassword(_email, _password, true, () =>
        {
            if (FirebaseFriends.user == null)
            {
                ErrorHandler.Instance.DisplayDialogueBox("Login Failure", "Incorrect Email or Password provided. Please try again.");
                signIn.interactable = true;
                signUp.interactable = true;
            }
            else if (FirebaseFriends.user.IsEmailVerified == false)
            {
                ErrorHandler.Instance.DisplayDialogueBox("Email not Verified", "Your account has been created, but not verified. Please check your emails, and click the supplied link to verify your account.");
                signIn.interactable = true;
                signUp.interactable = true;
            }
            else
            {
                // The developer lookup is not awaited and the menu switch below happens at once,
                // so isDev may be set after the next menu appears.
                StartCoroutine(FirebaseFriends.GetValueFromDatabase(new string[] { "devs" },
                () =>
                {
                    AppManager.Instance.isDev = FirebaseFriends.snapshot.Child(FirebaseFriends.user.UserId).Exists;
                    Debug.Log("Is Dev: " + AppManager.Instance.isDev);
                }, () => { Debug.Log("Is not Dev: " + AppManager.Instance.isDev); }));

                // Users without a display name are sent to the username screen, where
                // ContinueWithLogin sets it.
                if (string.IsNullOrEmpty(FirebaseFriends.user.DisplayName))
                {
                    Debug.Log("No display name found");
                    m_menuController.EnableMenuElement((int)UnityMenus.EnterUsername);
                }
                else
                {
                    Debug.LogFormat("Display name found: {0}", FirebaseFriends.user.DisplayName);
                    m_menuController.EnableMenuElement((int)UnityMenus.MainMenu);
                }
            }

        }, () => {
            ErrorHandler.Instance.DisplayDialogueBox("Email not Verified", "Your account has been created, but not verified. Please check your emails, and click the supplied link to verify your account.");
            signIn.interactable = true;
            signUp.interactable = true;
        }));
    }

    public void SignUpWithEmailAndPassword()
    {
        string _email = createEmailInput.text;
        string _password = createPasswordInput.text;
        string _verify = createVerifyPassword.text;

        // Checks that all three fields are filled and the passwords match before contacting
        // Firebase. Unlike sign-in, this path leaves the buttons enabled.
        if (string.IsNullOrEmpty(_email) || string.IsNullOrEmpty(_password) || string.IsNullOrEmpty(_verify))
        {
            ErrorHandler.Instance.DisplayDialogueBox("Empty fields", "Email or Password fields are empty.");
            return;
        }

        if (!_verify.Equals(_password))
        {
            ErrorHandler.Instance.DisplayDialogueBox("Passwords don't Match", "Given Passwords don't match.");
            return;
        }

        StartCoroutine(FirebaseFriends.CreateUserWithEmailAndPassword(_email, _password, true, () => {
            // Either outcome returns to the sign-up/sign-in menu. A created account must still
            // have its email verified before LoginWithEmailAndPassword lets it through.
            if (FirebaseFriends.user == null)
            {
                Debug.Log("Account failed to create");
                ErrorHandler.Instance.DisplayDialogueBox("Failed to Create Account", "Something went wrong creating your Ardent Roleplay account.\nThis could be because your email wasn't properly formatted.\nIf this is not the case, please contact our support at " +
                                                         "feedback@support.example");
                m_menuController.EnableMenuElement((int)UnityMenus.SignUpIn);
            }
            else
            {
                ErrorHandler.Instance.DisplayDialogueBox("Account Confirmation Sent", "Thanks for signing up to Ardent Roleplay!\n" +
                                                         "An email with a confirmation link has been sent." +
                                                         "You must confirm your account before logging in.");
                m_menuController.EnableMenuElement((int)UnityMenus.SignUpIn);
            }

            // The fields are cleared after both outcomes, so the typed password is not left in the
            // form.
            createEmailInput.text = string.Empty;
            createPasswordInput.text = string.Empty;
            createVerifyPassword.text = string.Empty;
        }));
    }

    public void ContinueWithLogin()
    {
        string _displayName = usernameInput.text;

        // The main menu opens only from the success callback of the profile update.
        StartCoroutine(FirebaseFriends.UpdateUserProfileUsername(_displayName, () =>
        {
            Debug.LogFormat("Display name updated with: {0}", _displayName);
            m_menuController.EnableMenuElement((int)UnityMenus.MainMenu);
        }));
    }

    public void SignOut()
    {
        FirebaseFriends.SignOut();
        m_menuController.EnableMenuElement((int)UnityMenus.SignUpIn);
        // Clearing isDev stops developer access from carrying over to the next account that signs
        // in.
        AppManager.Instance.isDev = false;
        signIn.interactable = true;
        signUp.interactable = true;
    }

    public void SignOutCreationKit()
    {
        // Signs out without changing menus, unlike SignOut.
        FirebaseFriends.SignOut();
        AppManager.Instance.isDev = false;
        signIn.interactable = true;
        signUp.interactable = true;
    }

    public void OpenCreationKit()
    {
        AppManager.Instance.isCreationKit = true;
        m_menuController.LoadCreationKit((int)AppScene.CreationKit);
    }

    public void SendPasswordResetEmail()
    {
        // The error label is hidden at each attempt and shown again only if the reset request
        // fails; success returns to the sign-in menu.
        resetNotWork.gameObject.SetActive(false);

        StartCoroutine(FirebaseFriends.SendPasswordReset(ResetEmail.text, () => 
        {
            m_menuController.EnableMenuElement((int)UnityMenus.SignUpIn);
        }, () => { resetNotWork.gameObject.SetActive(true); })
        );
    }
}
