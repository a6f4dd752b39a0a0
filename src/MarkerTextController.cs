using UnityEngine;

using Evleren.Ardent.UI;

public class MarkerTextController : MonoBehaviour
{
    /// <summary>
    /// This variable is what will be displayed when this child is active.
    /// </summary>
    [TextArea(5, 20)]
    [Tooltip("This variable is what will be displayed when this child is activated.")]
    public string myText;

    private void OnEnable()
    {
        PlayerUIController.Instance.ChangeMarkerDisplayText(myText);
    }
}
