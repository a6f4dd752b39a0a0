// Stand-in for Unity's UnityEngine.UI and UnityEngine.EventSystems (the real ones ship with the Unity engine, which is not available here).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of every UI component.</summary>
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    #region Graphics

    /// <summary>A UI element drawn with a colour.</summary>
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_color = Color.white;

        /// <summary>Tint of the element.</summary>
        public Color color { get => m_color; set => m_color = value; }
    }

    /// <summary>A label.</summary>
    public class Text : Graphic
    {
        [SerializeField] private string m_text = string.Empty;

        /// <summary>Shown text.</summary>
        public string text { get => m_text; set => m_text = value ?? string.Empty; }
    }

    /// <summary>A picture.</summary>
    public class Image : Graphic
    {
        /// <summary>Shown sprite (may be null).</summary>
        public Sprite sprite;

        /// <summary>Filled part, 0..1 (loading bars).</summary>
        public float fillAmount = 1f;
    }

    #endregion

    #region Selectables

    /// <summary>Colours of a selectable's states.</summary>
    [Serializable]
    public struct ColorBlock
    {
        /// <summary>State colours.</summary>
        public Color normalColor, highlightedColor, pressedColor, disabledColor;
    }

    /// <summary>A UI element the user can interact with.</summary>
    public class Selectable : UIBehaviour
    {
        /// <summary>Whether the user may use it.</summary>
        public bool interactable = true;

        /// <summary>State colours.</summary>
        public ColorBlock colors;

        Image m_image;

        /// <summary>The graphic tinted by the states (Unity falls back to the Image beside it).</summary>
        public Image image
        {
            get => m_image ?? GetComponent<Image>();
            set => m_image = value;
        }

        /// <summary>True when interactable, enabled and in an active hierarchy (a tap would reach it).</summary>
        public bool IsInteractable() => interactable && enabled && gameObject.activeInHierarchy;
    }

    /// <summary>A push button; the example taps it by invoking onClick.</summary>
    public class Button : Selectable
    {
        /// <summary>Event type of onClick.</summary>
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        /// <summary>Raised when the button is tapped.</summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    /// <summary>A text field.</summary>
    public class InputField : Selectable
    {
        /// <summary>Event type of onValueChanged.</summary>
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private string m_text = string.Empty;

        /// <summary>Raised with the new text when it changes.</summary>
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        /// <summary>The text; setting a different value raises onValueChanged.</summary>
        public string text
        {
            get => m_text;
            set
            {
                value ??= string.Empty;
                if (value == m_text)
                {
                    return;
                }
                m_text = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>Sets the text without raising onValueChanged.</summary>
        public void SetTextWithoutNotify(string _text) => m_text = _text ?? string.Empty;
    }

    /// <summary>A drop-down list.</summary>
    public class Dropdown : Selectable
    {
        /// <summary>One entry.</summary>
        [Serializable]
        public class OptionData
        {
            /// <summary>Entry text.</summary>
            public string text;
            /// <summary>Empty entry.</summary>
            public OptionData() { }
            /// <summary>Entry with a text.</summary>
            public OptionData(string _text) { text = _text; }
        }

        /// <summary>Event type of onValueChanged.</summary>
        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private List<OptionData> m_options = new List<OptionData>();
        [SerializeField] private int m_value;

        /// <summary>Raised with the new index when value changes.</summary>
        public DropdownEvent onValueChanged = new DropdownEvent();

        /// <summary>The entries.</summary>
        public List<OptionData> options { get => m_options; set => m_options = value ?? new List<OptionData>(); }

        /// <summary>Chosen index; setting a different one (clamped to the options) raises onValueChanged.</summary>
        public int value
        {
            get => m_value;
            set
            {
                value = Math.Clamp(value, 0, Math.Max(m_options.Count - 1, 0));
                if (value == m_value || m_options.Count == 0)
                {
                    return;
                }
                m_value = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>Removes every entry (value goes to 0 silently).</summary>
        public void ClearOptions()
        {
            m_options.Clear();
            m_value = 0;
        }

        /// <summary>Appends entries with the given texts.</summary>
        public void AddOptions(List<string> _options)
        {
            foreach (string s in _options)
            {
                m_options.Add(new OptionData(s));
            }
        }
    }

    /// <summary>A check box.</summary>
    public class Toggle : Selectable
    {
        /// <summary>Event type of onValueChanged.</summary>
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_isOn;

        /// <summary>Raised with the new state when it changes.</summary>
        public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>The state; setting a different one raises onValueChanged.</summary>
        public bool isOn
        {
            get => m_isOn;
            set
            {
                if (value == m_isOn)
                {
                    return;
                }
                m_isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>Sets the state without raising onValueChanged.</summary>
        public void SetIsOnWithoutNotify(bool _isOn) => m_isOn = _isOn;
    }

    #endregion

    #region Layout

    /// <summary>A scrolling view over its content.</summary>
    public class ScrollRect : UIBehaviour
    {
        /// <summary>The scrolled content, parent of the listed items.</summary>
        public RectTransform content;

        /// <summary>Vertical scroll position: 1 top, 0 bottom.</summary>
        public float verticalNormalizedPosition = 1f;
    }

    /// <summary>Layout size hints for an element (no fields are used).</summary>
    public class LayoutElement : UIBehaviour { }

    #endregion
}
