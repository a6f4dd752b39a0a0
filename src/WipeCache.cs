/*
 * Logs, then clears the asset bundle cache through AssetBundleHandler's shared instance.
 */
using UnityEngine;

public class WipeCache : MonoBehaviour
{
    public void Wipe()
    {
        Debug.Log("Wiping bundle cache");
        AssetBundleHandler.Instance.ClearBundleCache();
    }
}
