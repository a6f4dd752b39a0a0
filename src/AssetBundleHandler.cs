/*
 * Unpacks the asset bundles DownloadAsset caches in persistentDataPath/AssetBundles and finds objects in them.
 * loadedAssetBundles holds the bundles in use, the most recently loaded or reused last. A bundle file is read through
 * localWebRequest, whose downloadProgress the loading bar shows while unpacking. Objects are found by full asset
 * path or by bare name (no folder, no extension), ignoring case, newest bundle first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Loads cached asset bundles and the objects in them.
/// </summary>
public class AssetBundleHandler : MonoBehaviour
{
    /// <summary>Singleton instance.</summary>
    public static AssetBundleHandler Instance;

    /// <summary>Bundles in use; the last is the most recent.</summary>
    public List<AssetBundle> loadedAssetBundles = new List<AssetBundle>();

    /// <summary>Request reading the bundle file being unpacked.</summary>
    public UnityWebRequest localWebRequest;

    private static string CachePath => Path.Combine(Application.persistentDataPath, "AssetBundles");

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
    }

    #region Loading
    /// <summary>
    /// Makes the cached bundle the most recent loaded one (reusing it when already loaded), optionally instantiates
    /// its objects under _parent, then runs _onLoaded (also when the file cannot be unpacked, after an error).
    /// </summary>
    public IEnumerator InitialiseAssetBundle(string _bundleId, Transform _parent, Action _onLoaded, bool _instantiateObjects = false)
    {
        AssetBundle bundle = loadedAssetBundles.Find(_b => _b.name == _bundleId);
        if (bundle == null)
        {
            string path = Path.Combine(CachePath, _bundleId);
            localWebRequest = UnityWebRequest.Get("file://" + path);
            yield return localWebRequest.SendWebRequest();
            bundle = AssetBundle.LoadFromFile(path);
        }
        if (bundle == null)
        {
            ErrorHandler.Instance.DisplayErrorMessage("Asset Bundle Unpack Failure", $"Failed to unpack file: {_bundleId}");
        }
        else
        {
            loadedAssetBundles.Remove(bundle);
            loadedAssetBundles.Add(bundle);
            if (_instantiateObjects)
            {
                foreach (string asset in bundle.GetAllAssetNames())
                {
                    if (bundle.LoadAsset(asset) is GameObject prefab)
                    {
                        Instantiate(prefab, _parent);
                    }
                }
            }
            Debug.LogFormat("Asset bundle ready: {0}", _bundleId);
        }
        _onLoaded?.Invoke();
    }

    /// <summary>The asset of the bundle with the given path or bare name; null when it has none.</summary>
    public UnityEngine.Object LoadObject(AssetBundle _bundle, string _assetName)
    {
        string asset = FindAsset(_bundle, _assetName);
        return asset == null ? null : _bundle.LoadAsset(asset);
    }

    /// <summary>Finds the object in the loaded bundles, newest first, and hands it (or null) to _onLoaded before returning.</summary>
    public void LoadObject(string _assetName, Action<GameObject> _onLoaded)
    {
        GameObject found = null;
        for (int i = loadedAssetBundles.Count - 1; i >= 0 && found == null; i--)
        {
            found = LoadObject(loadedAssetBundles[i], _assetName) as GameObject;
        }
        if (found == null)
        {
            Debug.LogWarningFormat("No loaded asset bundle holds: {0}", _assetName);
        }
        _onLoaded(found);
    }

    private static string FindAsset(AssetBundle _bundle, string _assetName)
    {
        if (_bundle == null || string.IsNullOrEmpty(_assetName)) return null;
        string[] assets = _bundle.GetAllAssetNames();
        string bare = Path.GetFileNameWithoutExtension(_assetName);
        Func<string, string, bool> same = (_a, _b) => string.Equals(_a, _b, StringComparison.OrdinalIgnoreCase);
        // A full path must match exactly; only a bare name (with or without extension) matches an asset in any folder.
        return assets.FirstOrDefault(_a => same(_a, _assetName))
            ?? (_assetName.Contains('/') ? null : assets.FirstOrDefault(_a => same(Path.GetFileNameWithoutExtension(_a), bare)));
    }
    #endregion

    #region Cache
    /// <summary>Unloads every loaded bundle.</summary>
    public void UnloadAllLoadedBundles()
    {
        loadedAssetBundles.ForEach(_b => _b.Unload(false));
        loadedAssetBundles.Clear();
    }

    /// <summary>Deletes the cached bundle files, so they are downloaded again.</summary>
    public void ClearBundleCache()
    {
        if (Directory.Exists(CachePath))
        {
            Directory.Delete(CachePath, true);
        }
        Debug.Log("Asset bundle cache cleared");
    }

    /// <summary>The platform folder of the bundles in storage (DownloadAsset names it).</summary>
    public string PlatformSwitch() => DownloadAsset.Instance.PlatformSwitch();
    #endregion
}
