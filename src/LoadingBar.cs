/*
 * Shows one progress bar per tracked asset and fills the current bar from a polled source. During
 * download the source is FirebaseFriends.downloadPercentage on a 0–100 scale; during unpacking it
 * is AssetBundleHandler's local web request progress on a 0–1 scale. StartFirebaseDownloadProgress
 * builds the bars and enables download polling, StartUnpackingProgress zeroes the bars and
 * switches polling, and EndAll destroys everything. Setting currentIndex marks the previous bar
 * full and makes the indexed bar current.
 */
using Evleren.Core.FirebaseFriends;
using System.Collections.Generic;
using Evleren.Core;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Links one asset name to the fill image and percentage label of its bar.
/// </summary>
public class LoadingBarData
{
    public string relatedAssetName;
    public Image loadingBarImage;
    public Text loadingBarText;
}

public class LoadingBar : MonoBehaviour
{
    //Prefab to instantiate required.
    public GameObject barPrefab;
    public Transform targetRect;
    public Text debugText;

    private List<string> assetsToTrack;
    private List<GameObject> m_instantiatedBars = new List<GameObject>();
    private List<LoadingBarData> m_loadingBarData = new List<LoadingBarData>();
    private LoadingBarData m_currentLoadingBar;
    private int m_currentIndex = 0;
    private bool m_firebaseDownloadCheck;
    private bool m_assetUnpackCheck;

    public int currentIndex
    {
        get
        {
            return m_currentIndex;
        }
        set
        {
            m_currentIndex = value;
            ChangeCurrentLoadingBar(m_currentIndex);
        }
    }

    /// <summary>
    /// Download polling takes precedence over unpack polling. Neither runs until a bar has been
    /// made current through currentIndex.
    /// </summary>
    private void FixedUpdate()
    {
        if (m_firebaseDownloadCheck == true && m_currentLoadingBar != null)
        {
            UpdateFirebaseDownloads();
        }
        else if(m_assetUnpackCheck == true && m_currentLoadingBar != null)
        {
            UpdateUnpackProgress();
        }
    }


    public void UpdateFirebaseDownloads()
    {
        // Dividing by 100 converts the percentage to a 0–1 fill; 42.6 becomes a fill of 0.426 and
        // the label "43%".
        m_currentLoadingBar.loadingBarImage.fillAmount = FirebaseFriends.downloadPercentage / 100f;
        m_currentLoadingBar.loadingBarText.text = $"{FirebaseFriends.downloadPercentage.ToString("F0")}%";

        if (AppManager.Instance.isDev)
        {
            debugText.text = $"Downloading File:\n{assetsToTrack[currentIndex]}";
        }
    }

    public void UpdateUnpackProgress()
    {
        // This progress value is already on a 0–1 scale, so it is multiplied by 100 only for the
        // label; 0.5 shows "50%".
        m_currentLoadingBar.loadingBarImage.fillAmount = AssetBundleHandler.Instance.localWebRequest.downloadProgress;
        m_currentLoadingBar.loadingBarText.text = $"{(AssetBundleHandler.Instance.localWebRequest.downloadProgress * 100).ToString("F0")}%";

        if (AppManager.Instance.isDev)
        {
            debugText.text = $"Unpacking File:\n{assetsToTrack[currentIndex]}";
        }
    }

    public void CreateLoadingBars()
    {
        m_instantiatedBars.ForEach(obj =>
        {
            Destroy(obj);
        });
        m_instantiatedBars.Clear();
        m_loadingBarData.Clear();

        foreach (var asset in assetsToTrack)
        {
            var bar = Instantiate(barPrefab, targetRect);
            m_instantiatedBars.Add(bar);

            // Takes the second Image found with the root searched first, so the prefab's hierarchy
            // order decides which image acts as the fill.
            var loadingImage = bar.GetComponentsInChildren<Image>()[1];
            loadingImage.fillAmount = 0;
            var text = bar.GetComponentInChildren<Text>();
            text.text = "0%";

            var barData = new LoadingBarData
            {
                relatedAssetName = asset,
                loadingBarImage = loadingImage,
                loadingBarText = text
            };

            m_loadingBarData.Add(barData);
        }
    }

    private void ChangeCurrentLoadingBar(int _index)
    {
        if (m_loadingBarData.Count == 0)
            return;

        // Moving to a nonzero index marks the previous bar complete, so setting index 1 fills bar
        // 0 to 100%. Index 0 means a fresh start, so no bar is marked.
        if (_index != 0 && m_currentLoadingBar != null)
        {
            m_currentLoadingBar.loadingBarImage.fillAmount = 1;
            m_currentLoadingBar.loadingBarText.text = "100%";
        }

        // With three bars, index 3 lands here: the previous bar is already marked full and the
        // current bar stays unchanged.
        if (_index > m_loadingBarData.Count - 1)
        {
            Debug.LogErrorFormat("Attempted to Swap loading bar with invalid index. Index: {0}. Number of loading bars: {1}", _index, m_loadingBarData.Count);
            return;
        }

        m_currentLoadingBar = m_loadingBarData[_index];
        m_currentLoadingBar.loadingBarImage.fillAmount = 0f;
        m_currentLoadingBar.loadingBarText.text = "0%";
    }

    public void StartFirebaseDownloadProgress(List<string> _assets)
    {
        debugText.text = "Downloading Files...";
        // Stores the caller's list object rather than a copy, so the Clear in EndAll also empties
        // the caller's list.
        assetsToTrack = _assets;
        CreateLoadingBars();
        m_firebaseDownloadCheck = true;
    }

    public void StartUnpackingProgress()
    {
        // Every bar is reset to zero, but the current bar stays as it was until the next
        // currentIndex change.
        m_firebaseDownloadCheck = false;
        m_assetUnpackCheck = true;
        debugText.text = "Unpacking Files...";
        m_loadingBarData.ForEach(data =>
        {
            data.loadingBarImage.fillAmount = 0f;
            data.loadingBarText.text = "0%";
        });
    }

    public void EndAll()
    {
        m_assetUnpackCheck = false;
        m_firebaseDownloadCheck = false;
        // Clearing the current bar and the data first makes the final currentIndex = 0 return
        // early at the empty-count check, so nothing is marked full.
        m_currentLoadingBar = null;
        m_instantiatedBars.ForEach(obj =>
        {
            Destroy(obj);
        });
        m_instantiatedBars.Clear();
        m_loadingBarData.Clear();
        assetsToTrack.Clear();
        currentIndex = 0;
    }

}
