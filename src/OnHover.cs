using System;
using UnityEngine;

/// <summary>
/// Runs hoverEnterListener when the pointer enters the element (the example's "hover" command calls OnPointerEnter).
/// </summary>
public class OnHover : MonoBehaviour
{
    /// <summary>Called on pointer enter.</summary>
    public Action hoverEnterListener;

    /// <summary>The pointer entered the element.</summary>
    public void OnPointerEnter()
    {
        if (hoverEnterListener != null)
        {
            hoverEnterListener();
        }
    }
}
