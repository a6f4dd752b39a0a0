/*
 * Sets the image fully white on every enable, then lowers its alpha by frame time after each fixed
 * step until it reaches zero, and hides the object.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class FlashFade : MonoBehaviour
{
    public Image img;

    void OnEnable()
    {
        StartCoroutine(DimFlash());
    }

    private IEnumerator DimFlash()
    {
        img.color = Color.white;

        Color tempColor = Color.white;
        do
        {
            tempColor.a -= Time.deltaTime;
            img.color = tempColor;

            yield return new WaitForFixedUpdate();

        } while (img.color.a > 0);

        gameObject.SetActive(false);
    }
}
