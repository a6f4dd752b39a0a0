/*
 * Adds a Contains overload that takes a StringComparison, such as OrdinalIgnoreCase. It throws on
 * a null substring or an undefined comparison, and otherwise tests IndexOf >= 0.
 */
using System;
using UnityEngine;

public static class StringExtensions
{
    public static bool Contains(this string str, string substr, StringComparison cmp)
    {
        if (substr == null)
            throw new ArgumentNullException("substring substring", " cannot be null.");
        else if (!Enum.IsDefined(typeof(StringComparison), cmp))
            throw new ArgumentException("comp is not a member of", "StringComparison, comp");

        return str.IndexOf(substr, cmp) >= 0;
    }
}
