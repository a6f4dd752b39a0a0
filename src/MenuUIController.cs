/*
 * Runs the main menu. It shows one entry of menuElements at a time, sets the app up as game master
 * or player, and sends the GM's session to connected players before switching to the game scene.
 * It also downloads the user's campaign data before opening another scene. Entries are addressed
 * by index, so the order of menuElements must match the numbers used here, in UnityMenus and in
 * MenuElements. Awake makes the newest component the static Instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

using Evleren.Core;
using Evleren.Core.Assets;
using Evleren.Core.Utils;
using Evleren.Core.FirebaseFriends;
using Evleren.Core.FirebaseFriends.Data;

public class MenuUIController : MonoBehaviour
{
    /// <summary>
    /// menuElements [attached in order from top-down as it is in unity] (please attach root panel at index 0)
    /// </summary>
    public List<GameObject> menuElements = new List<GameObject>();

    public static MenuUIController Instance;

    /// <summary>
    /// Holds the serialized session once StartGame has built it, so the bytes stay reachable after
    /// the call.
    /// </summary>
    public byte[] dataToSend;

    public const int targetIndex = 10;

    /// <summary>
    /// Indexes of menuElements used by name from the player's network manager.
    /// </summary>
    public enum MenuElements
    {
        /// <summary>The player's lobby listing the hosts found.</summary>
        LobbyPanel = 2,
        /// <summary>Shown once connected to a host: the player picks the character to play.</summary>
        SelectRole = 3
    }

    #region Unity_Functions
    void Awake()
    {
        if (Instance != null)
        {
            DestroyImmediate(Instance);
            Instance = this;
        }
        else
        {
            Instance = this;
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        // The menu opens on the SignUpIn entry, in portrait.
        EnableMenuElement((int)UnityMenus.SignUpIn);
        Screen.orientation = ScreenOrientation.Portrait;
    }
    #endregion

    #region Public_Functions
    public void EnableMenuElement(int _elementNum)
    {
        // Only the entry at _elementNum stays active; a number outside the list hides them all.
        for (int i = 0; i < menuElements.Count; i++)
        {
            menuElements[i].SetActive(i == _elementNum);
        }
    }

    public void EnableMenuElement(GameObject _element)
    {
        // Same as the index overload, but matched by reference; an object not in the list leaves
        // every entry hidden.
        foreach (GameObject element in menuElements)
        {
            element.SetActive(element == _element);
        }
    }

    public void IsGM(bool _isGM)
    {
        if (_isGM)
        {
            AppManager.Instance.CreateGM();
        }
        else
            AppManager.Instance.CreatePlayer();

        // The player name is taken from the signed-in user after either role has been created.
        AppManager.Instance.playerName = FirebaseFriends.user.DisplayName;
    }

    public void CheckWifiForGM()
    {
        // Both branches end on entry 6. Without wifi the dialog warns first and opens that entry
        // from its callback.
        if (!AppManager.Instance.CheckWifiConnection())
        {
            ErrorHandler.Instance.DisplayDialogueBox("Wifi Not Enabled", "If you wish to host a session for players to join, then you will need to enable wifi on your device.\n" +
                                                        "However you can still continue and load your sessions with it disabled.",
                                                        () => { EnableMenuElement(6); });
        }
        else
            EnableMenuElement(6);
    }

    public void CheckWifiForPlayer()
    {
        // Without wifi the dialog has no follow-up action, so the menu stays where it is. With
        // wifi the lobby is shown and the player side is created.
        if (!AppManager.Instance.CheckWifiConnection())
        {
            ErrorHandler.Instance.DisplayDialogueBox("Wifi Not Enabled", "Ardent Roleplay requires a wifi connection to join a session hosted by a GM.\n" +
                                                        "Please enable your Wifi", null);
        }
        else
        {
            EnableMenuElement((int)MenuElements.LobbyPanel);
            IsGM(false);
        }
    }

    public void StartGame()
    {
        Evleren.Ardent.Data.GMData gmData = Evleren.Ardent.Data.GMData.Instance;

        Session session = gmData.sessionInit.currentSessionData;
        // A missing session stops the method before anything is sent.
        if (session != null)
        {

            dataToSend = session.ToByteArray();
        }
        else
        {
            Debug.LogError("Could not retrieve valid data from session.");
            return;
        }

        // A failed party send is only logged; the session send that follows decides whether the
        // game starts.
        if (!Evleren.Core.Networking.GMNetworkManager.Instance.SendPartyToPlayers())
            Debug.Log("Failed to Send Party to players");

        // Send session data for all clients
        if(!Evleren.Core.Networking.GMNetworkManager.Instance.DistributeSessionData(dataToSend))
        {
            // On failure the network side is cleaned up and the main menu is shown. The method
            // returns before the ambient sound and the in-game flag below are touched.
            Debug.LogError("Failed to send Session Data to players");
            Evleren.Core.Networking.GMNetworkManager.Instance.Cleanup();
            EnableMenuElement((int)UnityMenus.MainMenu);
            return;
        }
        else
        { 
            // The menu scene is unloaded and the game scene is loaded additively, so any other
            // loaded scenes stay open.
            SceneManager.UnloadSceneAsync((int)AppScene.Menu);
            SceneManager.LoadScene((int)AppScene.Game, LoadSceneMode.Additive);
        }

        if (AppManager.Instance.fmodSoundManager.ambientMaster != null)
        {
            AppManager.Instance.fmodSoundManager.ambientMaster.SetActive(true);
        }

        Evleren.Core.Networking.GMNetworkManager.Instance.isInGame = true;
    }

    /// <summary>
    /// Check which scenes are open and based on the data passed in, will load the params we need in the creation kit.
    /// Default loads the creation kit if it is not already open.
    /// </summary>
    /// <param name="_sceneIndex"></param>
    public void LoadCreationKit(int _sceneIndex)
    {
        Debug.Log("Loading GMCreation Kit");

        CoreFileIO.CheckFileDirectory(Application.persistentDataPath + "/CampaignCreation/", true);

        // Every file already in the folder is deleted first, so afterwards only a newly downloaded
        // file can be there.
        List<string> deleteList = CoreFileIO.GetFilesFromDirectoryFull(Application.persistentDataPath + "/CampaignCreation/", false, false);

        foreach (string fileToDelete in deleteList)
        {
            CoreFileIO.DeleteFile(fileToDelete);
        }

        // The storage path is built from the signed-in user's ID.
        string downloadFileName = "userData/" + FirebaseFriends.user.UserId + "/CampaignData.bin";
        Debug.Log(downloadFileName);
        string saveFilePath = Application.persistentDataPath + "/CampaignCreation/CampaignData.bin";

        // Used when no campaign data exists: the scene at build index 4 is still opened, just
        // without a save file.
        Action campaignDataAction = () =>
        {
            Debug.Log("No Campaign Data found. Loading Creation kit without save file.");
            SceneManager.UnloadSceneAsync(_sceneIndex);
            SceneManager.LoadScene(4, LoadSceneMode.Additive);
        };

        // On success the calling scene is swapped for build index 4. On a failed download an error
        // is shown, and _sceneIndex is unloaded and loaded again, leaving the user in the same
        // scene.
        StartCoroutine(FirebaseFriends.GetFileFromStoragePath(downloadFileName, saveFilePath,
            true, () =>
            {
                Debug.Log("Loaded Campaign Data");
                SceneManager.UnloadSceneAsync(_sceneIndex);
                SceneManager.LoadScene(4, LoadSceneMode.Additive);
            },
            () =>
            {
                ErrorHandler.Instance.DisplayErrorMessage("Campaign Data download Failure", "Failed to download Campaign Data file");
                SceneManager.UnloadSceneAsync(_sceneIndex);
                SceneManager.LoadScene(_sceneIndex, LoadSceneMode.Additive);
            }, () => { }, false, campaignDataAction));
    }

    public void CloseApplication()
    {
        Application.Quit();
    }
    #endregion
}
