using UnityEngine;
using UnityEngine.UI;

namespace Evleren.Ardent.UI
{
    /// <summary>
    /// The player's AR-view UI: the received states of the marker in view, the state's text, the marker's text and the
    /// new-message indicator.
    /// </summary>
    public class PlayerUIController : UIController
    {
        public static PlayerUIController Instance;

        [Header("Player UI")]
        public GameObject messageIndicator;
        public Text markerDisplayText;

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        /// <summary>Shows or hides the new-message indicator.</summary>
        public void SetMessageSpriteState(bool _hasMessage)
        {
            messageIndicator.SetActive(_hasMessage);
        }

        /// <summary>Shows the text of the marker's active part.</summary>
        public void ChangeMarkerDisplayText(string _text)
        {
            markerDisplayText.text = _text;
        }
    }
}
