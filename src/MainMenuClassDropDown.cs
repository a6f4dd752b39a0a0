/*
 * Component with a single private Dropdown field and no methods.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainMenuClassDropDown : MonoBehaviour
{
    Dropdown drop = null;
}
