/*
 * Unpacks the session a GM hosts or a player joins. The session file is persistentDataPath/SessionFolder/<sessionName>:
 * the GM first downloads it from storage at AppManager.sessionFirebasePath, the player's bytes were saved there by
 * PlayerNetworkManager. The Session is loaded from it, then the stage bundles and image-target datasets it uses are
 * downloaded and unpacked. On the player side the default visibility states are stored once the AR scene's
 * VisibilityHandler exists; the GM's UI starts from them when GMUIManager starts. isDownloading stays true until done.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using Evleren.Core;
using Evleren.Core.Networking;
using Evleren.Core.FirebaseFriends;
using Evleren.Core.Utils;
using Evleren.Ardent.Data;

/// <summary>
/// Sits beside GMData or PlayerData and fills currentSessionData.
/// </summary>
public class SessionInitialiser : MonoBehaviour
{
    /// <summary>File name of the session inside SessionFolder.</summary>
    public string sessionName = "SessionData.bin";
    /// <summary>True from the start of unpacking until the session, its bundles and datasets are ready.</summary>
    public bool isDownloading;
    /// <summary>The session being played.</summary>
    public Session currentSessionData;

    /// <summary>Where the session file is kept on this device.</summary>
    public string SessionFilePath => Path.Combine(Application.persistentDataPath, "SessionFolder", sessionName);

    private bool IsGM => GetComponent<GMData>() != null;

    /// <summary>
    /// Starts unpacking the session. False when there is nothing to unpack: no chosen session path (GM), no saved
    /// session file or no stages in it (player).
    /// </summary>
    public bool UnpackSessionData()
    {
        if (IsGM ? string.IsNullOrEmpty(AppManager.Instance.sessionFirebasePath) : !LoadSession())
        {
            Debug.LogWarning("No session data to unpack.");
            return false;
        }
        isDownloading = true;
        StartCoroutine(Unpack());
        return true;
    }

    private IEnumerator Unpack()
    {
        if (IsGM)
        {
            bool isFetched = false;
            CoreFileIO.CheckFileDirectory(SessionFilePath, true);
            yield return FirebaseFriends.GetFileFromStoragePath(AppManager.Instance.sessionFirebasePath, SessionFilePath, true,
                () => { isFetched = true; }, () => { }, () => { });
            if (!isFetched || !LoadSession())
            {
                Fail("Session Download Failure", $"Failed to load session file: {AppManager.Instance.sessionFirebasePath}");
                yield break;
            }
        }

        // Started on DownloadAsset so that its failure branch (StopAllCoroutines there) ends the download.
        bool isDone = false;
        string failedBundle = null;
        var bundles = currentSessionData.GetStageAssetBundles().Union(currentSessionData.GetDataSetsRequired()).Where(_b => !string.IsNullOrEmpty(_b)).ToList();
        DownloadAsset.Instance.StartCoroutine(DownloadAsset.Instance.DownloadGetDatabaseMultiple(bundles,
            () => { isDone = true; }, _bundle => { failedBundle = _bundle; isDone = true; }));
        yield return new WaitWhile(() => !isDone);
        if (failedBundle != null)
        {
            Fail("Asset Bundle Download Failure", $"Failed to download Asset Bundles. Bundle File: {failedBundle}");
            yield break;
        }

        if (!IsGM)
        {
            // The AR scene loads beside this; its VisibilityHandler registers itself with the network manager.
            yield return new WaitWhile(() => PlayerNetworkManager.Instance.visHandler == null);
            PlayerNetworkManager.Instance.visHandler.InitDefaultData();
        }
        Debug.LogFormat("Session unpacked: {0}", currentSessionData.sessionName);
        isDownloading = false;
    }

    /// <summary>Reads the session file; false when it is missing or holds no stages.</summary>
    private bool LoadSession()
    {
        currentSessionData = null;
        if (!File.Exists(SessionFilePath)) return false;
        Session session = CampaignManager.BinaryLoadSessionData(Application.persistentDataPath, Path.Combine("SessionFolder", sessionName), (int)new FileInfo(SessionFilePath).Length);
        if (session.GetStageTransforms().Count == 0) return false;
        currentSessionData = session;
        return true;
    }

    /// <summary>Reports the failure and ends the GM's start, as a false return does.</summary>
    private void Fail(string _title, string _message)
    {
        ErrorHandler.Instance.DisplayErrorMessage(_title, _message);
        isDownloading = false;
        GMData gmData = GetComponent<GMData>();
        if (gmData != null)
        {
            gmData.StopAllCoroutines();
        }
    }
}
