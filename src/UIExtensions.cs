using UnityEngine.UI;

/// <summary>
/// Sets UI values from data without raising onValueChanged, whose listeners mark the data unsaved.
/// </summary>
public static class UIExtensions
{
    /// <summary>Sets the field's text without notifying.</summary>
    public static void SetValue(this InputField _field, string _value)
    {
        _field.SetTextWithoutNotify(_value);
    }

    /// <summary>Sets the toggle's state without notifying.</summary>
    public static void SetValue(this Toggle _toggle, bool _value)
    {
        _toggle.SetIsOnWithoutNotify(_value);
    }
}
