/*
 * Checks a pair of password fields. The finish button stays usable only when the first password
 * has at least six characters and both fields match exactly; otherwise a message gives the reason.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CheckPassword : MonoBehaviour
{
    public InputField firstPassword;
    public InputField secondPassword;
    public Button finishButton;
    public Text failedText;

    public void Start()
    {
        failedText.text = string.Empty;
    }

    public void CheckCorrectPassword()
    {
        // The button and message are reset on every call, so an earlier error clears once the
        // input is valid. A 5-character password stops at the length check even if both fields
        // match.
        failedText.text = string.Empty;
        finishButton.interactable = true;

        if (firstPassword.text.Length < 6)
        {
            failedText.text = "Password Not Long Enough";
            finishButton.interactable = false;
        }
        else if (!string.Equals(firstPassword.text, secondPassword.text))
        {
            failedText.text = "Passwords not matching";
            finishButton.interactable = false;
        }
    }
}
