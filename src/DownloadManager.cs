/*
 * Selects which loading-bar UI is active and forwards download and unpack steps to it. Awake
 * registers this component on AppManager, which is how DownloadAsset reaches it, and selects the
 * mobile canvas and loader.
 */
using Evleren.Core;
using System.Collections.Generic;
using UnityEngine;

public class DownloadManager : MonoBehaviour
{
    public LoadingBar mobileLoadScreen;
    public LoadingBar pcLoadScreen;
    public Canvas mobileCanvas;
    public Canvas pcCanvas;

    private LoadingBar m_currentLoader;

    public Canvas m_currentCanvas { get; private set; }

    private void Awake()
    {
        // AppManager.Instance must already exist when this Awake runs.
        AppManager.Instance.downloadManager = this;

        m_currentCanvas = mobileCanvas;
        m_currentLoader = mobileLoadScreen;
        m_currentCanvas.gameObject.SetActive(true);
        // The loader stays hidden until a download process begins.
        m_currentLoader.gameObject.SetActive(false);
    }

    public void BeginDownloadProcess(List<string> _assets)
    {
        m_currentLoader.gameObject.SetActive(true);
        m_currentLoader.StartFirebaseDownloadProgress(_assets);
    }

    /// <summary>
    /// Wraps a single asset into a one-element list, so that download tracks exactly one bar.
    /// </summary>
    public void BeginDownloadProcess(string _asset)
    {
        BeginDownloadProcess(new List<string> { _asset });

        //Reset the debug text to show the first one.
        m_currentLoader.currentIndex = 0;
    }

    public void BeginUnpack()
    {
        m_currentLoader.StartUnpackingProgress();
    }

    /// <summary>
    /// Both iterate methods only set the index; the LoadingBar setter completes the previous bar
    /// and switches to the new one.
    /// </summary>
    public void IterateDownload(int _value)
    {
        m_currentLoader.currentIndex = _value;
    }

    public void IterateUnpack(int _value)
    {
        m_currentLoader.currentIndex = _value;
    }

    /// <summary>
    /// EndAll destroys the bars and resets state before the loader is hidden.
    /// </summary>
    public void HideDownloadBar()
    {
        m_currentLoader.EndAll();
        m_currentLoader.gameObject.SetActive(false);
    }

}
