/*
 * Opens, closes or flips a panel by setting the "open" bool on the panel's Animator. Each method
 * does nothing when Panel is unassigned or has no Animator.
 */
using UnityEngine;

public class PanelOpener : MonoBehaviour
{
    public GameObject Panel;

    public void TogglePanel()
    {
        if (Panel != null)
        {
            Animator anim = Panel.GetComponent<Animator>();
            if (anim != null)
            {
                // Toggle reads the current value first, so it flips from whatever state OpenPanel
                // or ClosePanel last set.
                bool isOpen = anim.GetBool("open");
                anim.SetBool("open", !isOpen);
            }
        }
    }

    public void OpenPanel()
    {
        if (Panel != null)
        {
            Animator anim = Panel.GetComponent<Animator>();
            if (anim != null)
            {
                anim.SetBool("open", true);
            }
        }
    }
    public void ClosePanel()
    {
        if (Panel != null)
        {
            Animator anim = Panel.GetComponent<Animator>();
            if (anim != null)
            {
                anim.SetBool("open", false);
            }
        }
    }
}
