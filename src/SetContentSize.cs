using System.Collections;
using UnityEngine;

/// <summary>
/// On a scroll content: fits its height to its active children stacked top-down, after a delay that lets added and
/// destroyed children settle.
/// </summary>
public class SetContentSize : MonoBehaviour
{
    /// <summary>Space between two children.</summary>
    public float spacing;

    private Coroutine m_resize;

    /// <summary>Fits the size to the children after the delay.</summary>
    public void ResizeDelay(float _delay = 0.1f)
    {
        if (!gameObject.activeInHierarchy)
        {
            Resize();
            return;
        }
        if (m_resize != null)
        {
            StopCoroutine(m_resize);
        }
        m_resize = StartCoroutine(ResizeAfter(_delay));
    }

    IEnumerator ResizeAfter(float _delay)
    {
        yield return new WaitForSeconds(_delay);
        m_resize = null;
        Resize();
    }

    void Resize()
    {
        float height = 0f;
        int count = 0;
        for (int i = 0; i < transform.childCount; i++)
        {
            RectTransform child = transform.GetChild(i).GetComponent<RectTransform>();
            if (child != null && child.gameObject.activeSelf)
            {
                height += child.rect.height;
                count++;
            }
        }
        RectTransform rect = GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(rect.sizeDelta.x, height + spacing * System.Math.Max(0, count - 1));
    }
}
