/*
 * Gets asset bundles for the running platform, reading a local cache folder when the file exists
 * and downloading from cloud storage otherwise, then has AssetBundleHandler load them under
 * InstanceTarget. DownloadGetDatabase handles a single bundle through callbacks.
 * DownloadGetDatabaseMultiple is a coroutine that downloads missing bundles one at a time and then
 * unpacks each in order, waiting on a flag between steps. Both drive the DownloadManager display
 * in the same order: BeginDownloadProcess, then BeginUnpack when loading starts, then
 * HideDownloadBar at the end or on failure. PlatformSwitch supplies both the bundle-name suffix
 * and the storage folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Evleren.Core;
using Evleren.Core.FirebaseFriends;
using Evleren.Core.Utils;
using UnityEngine;
using UnityEngine.Networking;

public class DownloadAsset : MonoBehaviour
{
    /// <summary>
    /// Singleton; Awake keeps the first instance and destroys any later component's GameObject.
    /// </summary>
    public static DownloadAsset Instance;
    public GameObject InstanceTarget;

    void Awake()
    {
        if (Instance != null)
        {
            DestroyImmediate(gameObject);
        }
        else
        {
            Instance = this;
        }

        FirebaseFriends.InitialiseFirebaseDatabase("https://YOUR-FIREBASE-PROJECT.firebaseio.com/");
    }

    /// <summary>
    /// Resolves the platform-specific bundle id and its local file path. It reuses an already
    /// loaded bundle, loads a cached file, or downloads and then loads. The fail callback runs only
    /// when the storage download fails.
    /// </summary>
    public void DownloadGetDatabase(string _assetName, Action _successCallback, Action _failCallback, bool _instantiateObjects = false)
    {
        // A fallback parent for loaded objects is created on first use if none was assigned.
        if (InstanceTarget == null)
            InstanceTarget = new GameObject();

        var platform = PlatformSwitch();

        string bundleId = string.Empty;

        // The platform is matched anywhere in the name, so on iOS "maps" becomes "mapsios" while
        // "mapsios" is kept unchanged.
        if (_assetName.Contains(platform))
        {
            bundleId = _assetName;
        }
        else
        {
            bundleId = _assetName + platform;
        }

        AppManager.Instance.downloadManager.BeginDownloadProcess(bundleId);

        // Continuing the example, the storage path is ios/mapsios and the local file is
        // AssetBundles/mapsios under persistentDataPath.
        var bundlePath = platform + "/" + bundleId;
        string local_url = Path.Combine(Application.persistentDataPath, "AssetBundles");

        if (!Directory.Exists(local_url))
        {
            Directory.CreateDirectory(local_url);
        }

        local_url = local_url + "/" + bundleId;

        Debug.Log($"{bundlePath}");

        // A file already on disk skips the download entirely; the code then checks whether the
        // bundle is also already loaded in memory.
        if (CoreFileIO.CheckFileExists(local_url))
        {
            var isFound = false;
            AssetBundle data = null;

            foreach (var bundle in AssetBundleHandler.Instance.loadedAssetBundles)
            {
                if (bundle.name == bundleId)
                {
                    data = bundle;
                    isFound = true;
                    break;
                }
            }

            if (isFound == false)
            {
                StartCoroutine(AssetBundleHandler.Instance.InitialiseAssetBundle(bundleId, InstanceTarget.transform, () =>
                {
                    _successCallback();
                    AppManager.Instance.downloadManager.HideDownloadBar();
                }, _instantiateObjects));

                // This switches the progress display from download mode to unpack mode for the
                // load that has just been started.
                AppManager.Instance.downloadManager.BeginUnpack();
            }
            else
            {
                // Removing and re-adding moves the already loaded bundle to the end of the
                // handler's list instead of loading it again.
                AssetBundleHandler.Instance.loadedAssetBundles.Remove(data);
                AssetBundleHandler.Instance.loadedAssetBundles.Add(data);
                AppManager.Instance.downloadManager.HideDownloadBar();
                _successCallback();
            }
        }
        else
        {
            Debug.Log("Downloading");

            // The download destination is passed as a file URL rather than a plain path.
            local_url = "file://" + local_url;

            Debug.Log($"{local_url}");

            // There are three callbacks: success loads the new file, failure reports the error and
            // tears down, and the third only logs here.
            StartCoroutine(FirebaseFriends.GetFileFromStoragePath(bundlePath, local_url, true, () =>
            {
                StartCoroutine(AssetBundleHandler.Instance.InitialiseAssetBundle(bundleId, InstanceTarget.transform, () =>
                {
                    _successCallback();
                    AppManager.Instance.downloadManager.HideDownloadBar();
                }, _instantiateObjects));

                AppManager.Instance.downloadManager.BeginUnpack();
            }, () =>
            {
                //Failure getting the asset from firebase
                _failCallback();
                AppManager.Instance.downloadManager.HideDownloadBar();
                // On failure, every loaded bundle is unloaded and the cache is cleared, not only
                // the bundle that failed.
                AssetBundleHandler.Instance.UnloadAllLoadedBundles();
                AssetBundleHandler.Instance.ClearBundleCache();

                ErrorHandler.Instance.DisplayErrorMessage("Asset Bundle Download Failure", $"Failed to download file: {bundlePath}");
            }, () =>
            {
                Debug.Log("Show Download Bar");
            }));
        }
    }

    /// <summary>
    /// Coroutine with two serial passes: first download every missing bundle, then load every
    /// bundle. The success callback fires only after both passes complete.
    /// </summary>
    public IEnumerator DownloadGetDatabaseMultiple(List<string> _assets, Action _successCallback, Action<string> _failCallback)
    {
        int index = 0;

        var toActivate = new List<string>();

        var platform = PlatformSwitch();

        foreach(var asset in _assets)
        {
            Debug.LogFormat("Device Platform: {0}", platform);

            string bundleId = string.Empty;

            if (asset.Contains(platform))
            {
                bundleId = asset;
            }
            else
            {
                bundleId = asset + platform;
            }

            toActivate.Add(bundleId);
        }

        // Every id is registered before any download starts, so the loader creates one bar per
        // bundle and bar i matches toActivate[i].
        AppManager.Instance.downloadManager.BeginDownloadProcess(toActivate);
        
        foreach (var bundleId in toActivate)
        {

            var bundlePath = platform + "/" + bundleId;
            string local_url = Path.Combine(Application.persistentDataPath, "AssetBundles");

            if (!Directory.Exists(local_url))
            {
                Directory.CreateDirectory(local_url);
            }

            local_url = local_url + "/" + bundleId;

            Debug.Log($"{bundlePath}");

            // The flag is set before the download starts and cleared by either callback; WaitWhile
            // polls it every frame, so only one download runs at a time.
            bool isDownloading = false;

            if (!CoreFileIO.CheckFileExists(local_url))
            {
                Debug.Log("Downloading");

                local_url = "file://" + local_url;

                isDownloading = true;
                StartCoroutine(FirebaseFriends.GetFileFromStoragePath(bundlePath, local_url, true, () =>
                {
                    Debug.Log("Finished Downloading");
                    Debug.Log(local_url);
                    isDownloading = false;
                }, () =>
                {
                    //Failure getting the asset from firebase
                    _failCallback(bundlePath);
                    isDownloading = false;
                    // This stops this coroutine as well as the other coroutines started on this
                    // component, so the unpack pass and the success callback never run after a
                    // failure.
                    StopAllCoroutines();
                    AppManager.Instance.downloadManager.HideDownloadBar();
                    AssetBundleHandler.Instance.UnloadAllLoadedBundles();
                    AssetBundleHandler.Instance.ClearBundleCache();
                }, () =>
                {
                    // The lambda reads index when it runs, and index only advances after the
                    // download finishes, so the second bundle moves the display to bar 1.
                    AppManager.Instance.downloadManager.IterateDownload(index);
                }));
                yield return new WaitWhile(() => isDownloading == true);
            }
            else
            {
                var isFound = false;
                AssetBundle data = null;

                foreach (var bundle in AssetBundleHandler.Instance.loadedAssetBundles)
                {
                    if (bundle.name == bundleId)
                    {
                        data = bundle;
                        isFound = true;
                        break;
                    }
                }

                // A cached and loaded bundle is moved to the end of the list; a cached but
                // unloaded bundle is left for the unpack pass.
                if (isFound == true)
                {
                    AssetBundleHandler.Instance.loadedAssetBundles.Remove(data);
                    AssetBundleHandler.Instance.loadedAssetBundles.Add(data);
                }
            }

            // The index advances for every bundle, whether downloaded or cached, so progress
            // positions stay aligned with toActivate.
            index++;
        }

        var isUnpacking = false;

        // The index is reset so the unpack pass starts again from the first bar.
        index = 0;

        AppManager.Instance.downloadManager.BeginUnpack();

        foreach(var bundle in toActivate)
        {
            isUnpacking = true;

            StartCoroutine(AssetBundleHandler.Instance.InitialiseAssetBundle(bundle, InstanceTarget.transform, () =>
            {
                isUnpacking = false;
                AppManager.Instance.downloadManager.IterateUnpack(index);
            }));

            // Bundles are loaded strictly one after another, each waiting until its completion
            // callback clears the flag.
            yield return new WaitWhile(() => isUnpacking == true);

            index++;
        }

        AppManager.Instance.downloadManager.HideDownloadBar();
        _successCallback();
    }

    /// <summary>
    /// Maps the Application.platform enum name to a lowercase folder and suffix. Unlisted platforms
    /// fall back to the lowercased enum name, for example Android becomes "android".
    /// </summary>
    public string PlatformSwitch()
    {
        switch (Application.platform.ToString())
        {
            case "WindowsEditor":
            case "WindowsPlayer":
                return "standalonewindows";

            case "OSXPlayer":
            case "OSXEditor":
                return "standaloneosx";

            case "IPhonePlayer":
                return "ios";

            default:
                Debug.LogFormat("No valid platform given. Using default value of: {0}", Application.platform.ToString());
                return Application.platform.ToString().ToLower();
        }
    }
    
}
