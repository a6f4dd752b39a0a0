/*
 * Drives the game master's screen. It builds one party entry per connected client, loads the
 * stage's marker image and prefab from asset bundles, and fills the approach, view, reveal and
 * resolve dropdowns. It also builds tag filter toggles and sends visibility updates to players
 * through GMNetworkManager. Start needs GMData to already hold a session, because it reads the
 * first stage transform that DisplayPrefabMarker and later steps rely on. Panels in gmPanels and
 * buttons in AVRRButtons are paired by index and switched together. The prefab on show is borrowed
 * from the app's object pool and must go back with the same prefab it came from.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;

using Vuforia;

using Evleren.Ardent.Data;
using Evleren.Core;
using Evleren.Core.Networking;

public class GMUIManager : UIController
{
    #region Public Members
    /// <summary>
    /// Set in Awake to the most recently awakened component; an older one is destroyed.
    /// </summary>
    [Header("GM UI Specific")]
    public static GMUIManager Instance = null;

    public GameObject gMUI;
    public GameObject playerUI;
    public GameObject arCam;

    /// <summary>
    /// Rebuilt by CreatePlayerData with one entry per connected client, in the order connClients
    /// lists them.
    /// </summary>
    public List<PlayerVisData> playerData = new List<PlayerVisData>();
    /// <summary>
    /// Holds the tags whose filter toggle is on. Each toggle adds its tag at most once and removes
    /// it when switched off, then refreshes every dropdown.
    /// </summary>
    public List<Tag> selectedTagFilters = new List<Tag>();

    public Dropdown stageSelectDropdown;
    public FillDropdownData approachDrop;
    public FillDropdownData viewDrop;
    public FillDropdownData revealDrop;
    public FillDropdownData resolveDrop;

    public ScrollRect tagFilterScroll;

    /// <summary>
    /// Paired with AVRRButtons by index. EnableMenuElement loops over AVRRButtons.Count, so this
    /// list needs at least that many entries.
    /// </summary>
    public List<GameObject> gmPanels = new List<GameObject>();

    public Image markerDisplay;
    public Text welcomeText;

    /// <summary>
    /// Pooled instance of the stage prefab, parented under instanceHolder. It is null when nothing
    /// is shown or when loading found no prefab.
    /// </summary>
    public GameObject currSelectedPrefab;
    public GameObject playerRevealDropdown;
    public GameObject stateSelectButton;
    public GameObject tagSelectToggle;
    public GameObject partyInfoHolder;
    public GameObject characterInfoPrefab;

    public Coroutine loadingObjects { get; private set; } = null;
    public bool isDownloadingObject { get; private set; }
    #endregion

    #region Private Members
    /// <summary>
    /// The prefab that currSelectedPrefab was taken from. It is the pool key when the instance is
    /// returned, so it must still hold that prefab whenever an instance is out.
    /// </summary>
    private GameObject m_prefabToLoad;

    public Color selectedColor;
    public Color normalColor;

    /// <summary>
    /// Parent of the shown prefab; destroying it in OnDestroy also destroys any instance still
    /// parented to it.
    /// </summary>
    public GameObject instanceHolder;

    private List<GameObject> m_instantiatedApproachButtons = new List<GameObject>();
    private List<GameObject> m_instantiatedViewButtons = new List<GameObject>();
    private List<GameObject> m_instantiatedRevealButtons = new List<GameObject>();
    private List<GameObject> m_instantiatedResolveButtons = new List<GameObject>();
    /// <summary>
    /// Tag toggles currently in tagFilterScroll. Their GameObject names equal the tag values, which
    /// the duplicate check searches on.
    /// </summary>
    private List<GameObject> m_instantiatedTagButtons = new List<GameObject>();
    /// <summary>
    /// Party entries under partyInfoHolder, destroyed and rebuilt together with playerData.
    /// </summary>
    private List<GameObject> m_instantiatedPlayerDisplays = new List<GameObject>();
    #endregion

    /// <summary>
    /// List of the objects that are used in the AVRR bar (use these to avoid magic number problems)
    /// </summary>
    public List<GameObject> AVRRButtons = new List<GameObject>();

    #region Unity Functions
    private void OnDestroy()
    {
        Destroy(instanceHolder);
    }

    private void Awake()
    {
        // The GM layout uses landscape; SwitchPlayerGMView changes to portrait for the player view
        // and back again.
        Screen.orientation = ScreenOrientation.LandscapeLeft;
        // Only the newest component is kept as Instance. An existing one is destroyed immediately,
        // not at the end of the frame, before this one takes its place.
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

    private void Start()
    {
        CreatePlayerData();
        // Casting VisState to int assumes its values match panel indices, so e_Approach selects
        // the approach panel and button.
        EnableMenuElement((int)VisState.e_Approach);

        welcomeText.text = GMData.Instance.sessionInit.currentSessionData.sessionName;

        // Must come before DisplayPrefabMarker, which reads imageTargetName from this transform.
        GMData.Instance.currentStageTransform = GMData.Instance.sessionInit.currentSessionData.GetFirstStageTransform();

        DisplayPrefabMarker();
        InitUI();
    }
    #endregion

    #region PublicFunctions

    /// <summary>
    /// Begin setting up the UI once the markers and GameObjects have Loaded
    /// </summary>
    public void InitUI()
    {
        //trigger the first dropdown selection to make the rest of the visController initialize
        stageSelectDropdown.onValueChanged.Invoke(0);
    }

    public void DisplayPrefabMarker()
    {
        Debug.Log("Platform Switch: " + AssetBundleHandler.Instance.PlatformSwitch());

        GameObject recievedImage = null;

        // The sprite comes from the SpriteRenderer of the loaded object. If no object is found,
        // only an error is logged and markerDisplay keeps its previous sprite.
        AssetBundleHandler.Instance.LoadObject(GMData.Instance.currentStageTransform.imageTargetName, toLoad =>
        {
            recievedImage = toLoad;

            if (recievedImage != null)
            {
                Sprite reconstructedSprite = recievedImage.GetComponent<SpriteRenderer>().sprite;
                markerDisplay.sprite = reconstructedSprite;
            }
            else
            {
                Debug.LogError("Image not found in asset bundle, check for naming errors and remake in creation kit");
            }
        });
    }

    public void StopServer()
    {
        GMNetworkManager.Instance.Cleanup();
    }

    public void CreatePlayerData()
    {
        // Clears the data and destroys the old entries first, so repeated calls don't stack
        // duplicate party entries.
        playerData.Clear();

        foreach(GameObject playerDisplay in m_instantiatedPlayerDisplays)
        {
            Destroy(playerDisplay);
        }

        m_instantiatedPlayerDisplays.Clear();

        GMNetworkManager networkManager = GMNetworkManager.Instance;
        foreach (Evleren.Core.Networking.PlayerInfo player in networkManager.connClients)
        {
            PlayerVisData vis = new PlayerVisData();

            vis.playerName = player.name;
            vis.IP = player.ip;
            vis.ID = (byte)player.id;

            playerData.Add(vis);

            //Instantiate Character info prefabs into list
            GameObject playerInfo = Instantiate(characterInfoPrefab, partyInfoHolder.transform);

            //Set the info for each prefab

            if (player.userCharacter == null)
            {
                // A client with no character shows its network name; otherwise the entry shows the
                // character's name.
                playerInfo.GetComponentInChildren<Text>().text = vis.playerName;
            }
            else
            {
                playerInfo.GetComponentInChildren<Text>().text = player.userCharacter.characterName;
            }

            //Add listeners to prefab (retain button functionality in creation kit)
            m_instantiatedPlayerDisplays.Add(playerInfo);

            Button displayButton = playerInfo.GetComponentInChildren<Button>();
            // The handler reads markerDisplay.sprite and currentStageData at click time, not when
            // the entry is built. It sends whatever marker and state are current then, and only to
            // this one client's IP.
            displayButton.onClick.AddListener(() => 
            {
                GMNetworkManager.Instance.SendVisibilityUpdate(vis.IP, markerDisplay.sprite.name, currentStageData);
            });
        }
        
        // Resized once, after all entries are added, so the container fits the final count.
        partyInfoHolder.GetComponent<SetContentSize>().ResizeDelay();
    }

    public void ChangeCurrentSelectedStage(string _stageName)
    {
        // The prefab for the new stage is requested before GMData's current transform is switched
        // to that stage name.
        string prefabNameToLoad = GMData.Instance.sessionInit.currentSessionData.GetPrefabNameFromStageName(_stageName);

        InstantiatePrefabFromAssetBundle(prefabNameToLoad);
        GMData.Instance.UpdateCurrentTransformData(_stageName);
    }

    public void UpdateAllViewableStates()
    {
        approachDrop.FillDropdownStates(VisState.e_Approach);
        viewDrop.FillDropdownStates(VisState.e_View);
        revealDrop.FillDropdownStates(VisState.e_Reveal);
        resolveDrop.FillDropdownStates(VisState.e_Resolve);

        // After all four dropdowns are refilled, the first non-empty phase is brought forward. For
        // example, with 0 approach entries and 3 view entries, the View panel is enabled and
        // viewDrop is updated. With both empty it goes to Reveal without checking its count. When
        // approach has entries, the visible panel is left as it is.
        if (GMData.Instance.currentStageTransform.approachData.Count == 0)
        {
            if (GMData.Instance.currentStageTransform.viewData.Count == 0)
            {
                EnableMenuElement((int)VisState.e_Reveal);

                revealDrop.UpdateViewState();
            }
            else
            {
                EnableMenuElement((int)VisState.e_View);

                viewDrop.UpdateViewState();
            }
        }
        else
        {
            approachDrop.UpdateViewState();
        }
    }

    public void UpdateAvailableTagList()
    {
        //1. Destroy all existing instantiated tags
        foreach (GameObject tagToggle in m_instantiatedTagButtons)
        {
            Destroy(tagToggle);
        }
        // Clearing after destruction keeps the list matching the toggles on screen, which the
        // duplicate checks below depend on.
        m_instantiatedTagButtons.Clear();

        //2. Instantiate New tag toggles
        Session.StageTransform currentStage = GMData.Instance.currentStageTransform;

        //2a. Check approach tags
        foreach (ChosenStageData toCheck in currentStage.approachData)
        {
            foreach(Tag tag in toCheck.tags)
            {
                //Check to avoid duplicates
                if (m_instantiatedTagButtons.Where(obj => obj.name == tag.TagValue).SingleOrDefault())
                {
                    // A toggle named after this tag already exists, possibly from an earlier
                    // phase, so each tag appears once across all four phases. Because names stay
                    // unique, SingleOrDefault finds at most one match.
                    continue;
                }

                GameObject toggle = Instantiate(tagSelectToggle, tagFilterScroll.content);
                // The name doubles as the key that the duplicate check searches on.
                toggle.name = tag.TagValue;
                toggle.GetComponentInChildren<Text>().text = tag.TagValue;
                toggle.GetComponent<Toggle>().SetValue(false);

                toggle.GetComponent<Toggle>().onValueChanged.AddListener((_toggelValue) =>
                {
                    // The lambda captures this iteration's tag. Switching on adds it if absent,
                    // switching off removes it if present, and either way every dropdown is
                    // refilled with the new filter set.
                    if(_toggelValue)
                    {
                        if(!selectedTagFilters.Contains(tag))
                        {
                            selectedTagFilters.Add(tag);
                        }
                    }
                    else
                    {
                        if(selectedTagFilters.Contains(tag))
                        {
                            selectedTagFilters.Remove(tag);
                        }
                    }

                    UpdateAllViewableStates();
                });

                m_instantiatedTagButtons.Add(toggle);
            }
        }

        //2b. Check view tags
        foreach (ChosenStageData toCheck in currentStage.viewData)
        {
            // Same steps as for approach tags; tags that already have a toggle from the approach
            // phase are skipped.
            foreach (Tag tag in toCheck.tags)
            {
                //Check to avoid duplicates
                if (m_instantiatedTagButtons.Where(obj => obj.name == tag.TagValue).SingleOrDefault())
                {
                    continue;
                }

                GameObject toggle = Instantiate(tagSelectToggle, tagFilterScroll.content);
                toggle.name = tag.TagValue;
                toggle.GetComponentInChildren<Text>().text = tag.TagValue;
                toggle.GetComponent<Toggle>().SetValue(false);

                toggle.GetComponent<Toggle>().onValueChanged.AddListener((_toggelValue) =>
                {
                    if (_toggelValue)
                    {
                        if(!selectedTagFilters.Contains(tag))
                        {
                            selectedTagFilters.Add(tag);
                        }
                    }
                    else
                    {
                        if(selectedTagFilters.Contains(tag))
                        {
                            selectedTagFilters.Remove(tag);
                        }
                    }

                    UpdateAllViewableStates();
                });

                m_instantiatedTagButtons.Add(toggle);
            }
        }

        //2c. Check reveal tags
        foreach (ChosenStageData toCheck in currentStage.revealData)
        {
            // Same steps for reveal tags; tags already given a toggle by approach or view are
            // skipped.
            foreach (Tag tag in toCheck.tags)
            {
                //Check to avoid duplicates
                if (m_instantiatedTagButtons.Where(obj => obj.name == tag.TagValue).SingleOrDefault())
                {
                    continue;
                }

                GameObject toggle = Instantiate(tagSelectToggle, tagFilterScroll.content);
                toggle.name = tag.TagValue;
                toggle.GetComponentInChildren<Text>().text = tag.TagValue;
                toggle.GetComponent<Toggle>().SetValue(false);

                toggle.GetComponent<Toggle>().onValueChanged.AddListener((_toggelValue) =>
                {
                    if (_toggelValue)
                    {
                        if(!selectedTagFilters.Contains(tag))
                        {
                            selectedTagFilters.Add(tag);
                        }
                    }
                    else
                    {
                        if(selectedTagFilters.Contains(tag))
                        {
                            selectedTagFilters.Remove(tag);
                        }
                    }

                    UpdateAllViewableStates();
                });

                m_instantiatedTagButtons.Add(toggle);
            }
        }

        //2d. Check resolve tags
        foreach (ChosenStageData toCheck in currentStage.resolveData)
        {
            // Same steps for resolve tags, checked against the toggles of all earlier phases.
            foreach (Tag tag in toCheck.tags)
            {
                //Check to avoid duplicates
                if (m_instantiatedTagButtons.Where(obj => obj.name == tag.TagValue).SingleOrDefault())
                {
                    continue;
                }

                GameObject toggle = Instantiate(tagSelectToggle, tagFilterScroll.content);
                toggle.name = tag.TagValue;
                toggle.GetComponentInChildren<Text>().text = tag.TagValue;
                toggle.GetComponent<Toggle>().SetValue(false);

                toggle.GetComponent<Toggle>().onValueChanged.AddListener((_toggelValue) =>
                {
                    if (_toggelValue)
                    {
                        if(!selectedTagFilters.Contains(tag))
                        {
                            selectedTagFilters.Add(tag);
                        }
                    }
                    else
                    {
                        if(selectedTagFilters.Contains(tag))
                        {
                            selectedTagFilters.Remove(tag);
                        }
                    }

                    UpdateAllViewableStates();
                });

                m_instantiatedTagButtons.Add(toggle);
            }
        }

        // Resized once, after all four phases have added their toggles.
        tagFilterScroll.content.GetComponent<SetContentSize>().ResizeDelay();
    }
    #endregion

    #region Private Functions
    private void InstantiatePrefabFromAssetBundle(string _prefabName)
    {
        // Stays true until LoadObject's callback runs and clears it.
        isDownloadingObject = true;
        if (currSelectedPrefab != null)
        { 
            // The old instance is returned with the prefab it came from, so this must happen
            // before m_prefabToLoad is reset below.
            AppManager.Instance.objectPooler.ReturnToPool(m_prefabToLoad, currSelectedPrefab);
            currSelectedPrefab = null;
        }

        m_prefabToLoad = null;

        Debug.LogFormat("Current Gameobject Attempting to load: {0}.", _prefabName);

        AssetBundleHandler.Instance.LoadObject(_prefabName, returnedPrefab =>
        {
            m_prefabToLoad = returnedPrefab;
            isDownloadingObject = false;
        });

        // If no prefab has been set by the time LoadObject returns, the method logs and returns,
        // leaving currSelectedPrefab null.
        if(m_prefabToLoad == null)
        {
            Debug.LogErrorFormat("Unable to get prefab for gameobject: {0}", _prefabName);
            return;
        }

        currSelectedPrefab = AppManager.Instance.objectPooler.GetPrefabInstance(m_prefabToLoad);

        // The instance is placed at the holder's origin, turned half a turn about Y, and handed to
        // rotateViewer, which then moves this instance.
        currSelectedPrefab.transform.parent = instanceHolder.transform;
        currSelectedPrefab.transform.localPosition = Vector3.zero;
        currSelectedPrefab.transform.localRotation = Quaternion.Euler(0, 180, 0);

        rotateViewer.objectToMove = currSelectedPrefab;
    }

    public void SendUpdatePacket(ChosenStageData _toSend)
    {
        // The marker ID is looked up from the current stage's prefab. The packet goes to every
        // client, unlike the party buttons, which target one IP.
        string currMarkerID = GMData.Instance.sessionInit.currentSessionData.GetMarkerNameFromPrefab(GMData.Instance.currentStageTransform.prefabUsed);
        Debug.LogFormat("Sending Updata packet to all players. Marker ID Sent: {0}. State Name: {1}. Sending State: {2}.", currMarkerID, _toSend.stateName, _toSend.myState);

        GMNetworkManager.Instance.SendVisibilityUpdateToClients(currMarkerID, _toSend);
    }

    public void SendUpdatePacket()
    {
        // Sends the current state data through the overload above.
        SendUpdatePacket(currentStageData);
    }

    public void EnableMenuElement(int _elementNum)
    {
        // Only the pair at _elementNum is shown and coloured selectedColor. For example, 2
        // activates gmPanels[2] and colours AVRRButtons[2]. An out-of-range number hides every
        // panel and gives all buttons normalColor.
        for (int i = 0; i < AVRRButtons.Count; i++)
        {
            gmPanels[i].SetActive(i == _elementNum);
            AVRRButtons[i].GetComponent<Image>().color = (i == _elementNum) ? selectedColor : normalColor;
        }
    }

    public void SwitchPlayerGMView()
    {
        // Whether gMUI is active decides the direction of the switch.
        if(gMUI.activeInHierarchy)
        {
            // Going to the player view turns on the AR camera and Vuforia, switches to portrait,
            // and returns the shown prefab to the pool.
            arCam.SetActive(true);
            VuforiaBehaviour.Instance.enabled = true;
            playerUI.SetActive(true);
            gMUI.SetActive(false);
            Screen.orientation = ScreenOrientation.Portrait;
            AppManager.Instance.objectPooler.ReturnToPool(m_prefabToLoad, currSelectedPrefab);
            currSelectedPrefab = null;
        }
        else
        {
            VuforiaBehaviour.Instance.enabled = false;
            arCam.SetActive(false);
            playerUI.SetActive(false);
            gMUI.SetActive(true);
            Screen.orientation = ScreenOrientation.LandscapeLeft;
            // Re-invoking the dropdown with its current value runs its listeners again for the
            // same stage, since the shown prefab was returned to the pool on the way out.
            stageSelectDropdown.onValueChanged.Invoke(stageSelectDropdown.value);
        }
    }

    public void DisplayStateText(Text _textArea)
    {
        // A null or empty stateInfo shows a fallback message; the text area is made visible in
        // both cases.
        if(string.IsNullOrEmpty(currentStageData.stateInfo))
        {
            _textArea.text = "No existing text for this state";
        }
        else
        {
            _textArea.text = currentStageData.stateInfo;
        }

        _textArea.gameObject.SetActive(true);
    }
    #endregion
}
