using UnityEngine;

/// <summary>
/// Shows one menu of the creation kit at a time.
/// </summary>
public class MenuNavigation : MonoBehaviour
{
    /// <summary>The menu shown now.</summary>
    public GameObject currentMenu;

    /// <summary>Hides the current menu and shows the given one.</summary>
    public void ChangeMenu(GameObject _menu)
    {
        if (currentMenu != null && currentMenu != _menu)
        {
            currentMenu.SetActive(false);
        }
        currentMenu = _menu;
        if (_menu != null)
        {
            _menu.SetActive(true);
        }
    }
}
