using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using System.IO;
using Evleren.Core.Utils;
using UnityEngine.Events;
using Firebase.Database;
using Firebase.Auth;
using Firebase.Storage;
using Evleren.Core.FirebaseFriends;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using UnityEngine.SceneManagement;
using System.Text;
using Evleren.Ardent.Data;
using Evleren.Core.Assets;

/// <summary>
/// The CampaignManager manages all creation and editing of campaign data. Note that all "data" is automatically saved to the local machine
/// This does means that if you are working with an asset bundle, you HAVE to have that asset bundle up and running prior to creating
/// And edity any data that uses that asset bundle. Interactble and Transform information are used in this, so you will not be able to save
/// Campaigns without the respective asset bundle.
/// </summary>
public class CampaignManager : MonoBehaviour
{
    /// <summary>
    /// Used to ensure that any changes to the save structure of save data data don't break saves on different versions of the app.
    /// Always update this to the current day as YYYYMMDD in the old format (e.g. 2018-08-07 turns to 20180807).
    /// Might need to make it YYYYMMDDTT for versions that can happen on the same day.
    /// </summary>
    public const int saveVersionDate = 20190211;

    #region Campaign UI Variables

    [Header("Campaign Menu UI Variables")]
    /// <summary>
    /// The new campaign name.
    /// </summary>
    public InputField newCampaignName;
    /// <summary>
    /// The new campaign description.
    /// </summary>
    public InputField newCampaignDescription;
    /// <summary>
    /// The edit campaign name.
    /// </summary>
    public InputField editCampaignName;
    /// <summary>
    /// The edit campaign description.
    /// </summary>
    public InputField editCampaignDescription;
    /// <summary>
    /// The new session name.
    /// </summary>
    public InputField newSessionName;
    /// <summary>
    /// The new session description.
    /// </summary>
    public InputField newSessionDescription;
    /// <summary>
    /// The edit session name.
    /// </summary>
    public InputField editSessionName;
    /// <summary>
    /// The edit session description.
    /// </summary>
    public InputField editSessionDescription;

    /// <summary>
    /// The manage stage transform name.
    /// </summary>
    public InputField manageStageTransformName;

    /// <summary>
    /// The state name field.
    /// </summary>
    public InputField stateNameField;

    /// <summary>
    /// The state info field.
    /// </summary>
    public InputField stateInfoField;

    /// <summary>
    /// The state rotation field.
    /// </summary>
    public InputField stateRotationField;



    /// <summary>
    /// A list of all of the currently planned campaigns
    /// </summary>
    [Tooltip("A list of all of the currently planned campaigns")]
    public List<CampaignClass> m_campaignList = new List<CampaignClass>();

    // All the gameobjects for switching between menus
    /// <summary>
    /// The campaign menu select.
    /// </summary>
    public GameObject campaignMenuSelect;
    /// <summary>
    /// The creation kit main.
    /// </summary>
    public GameObject creationKitMain;

    /// <summary>
    /// The creation kit button.
    /// </summary>
    public GameObject creationKitButton;

    /// <summary>
    /// The creation kit toggle.
    /// </summary>
    public GameObject creationKitToggle;

    /// <summary>
    /// The create session menu.
    /// </summary>
    public GameObject createSessionMenu;

    /// <summary>
    /// The edit session menu.
    /// </summary>
    public GameObject editSessionMenu;

    /// <summary>
    /// The edit campaign menu.
    /// </summary>
    public GameObject editCampaignMenu;

    /// <summary>
    /// The edit encounter menu.
    /// </summary>
    public GameObject editEncounterMenu;

    /// <summary>
    /// The manage encounter menu.
    /// </summary>
    public GameObject manageEncounterMenu;

    /// <summary>
    /// The select prefab menu.
    /// </summary>
    public GameObject selectPrefabMenu;

    /// <summary>
    /// The select asset menu.
    /// </summary>
    public GameObject selectAssetMenu;

    /// <summary>
    /// The saved encounters menu.
    /// </summary>
    public GameObject savedEncountersMenu;
    public GameObject ScanMenu;

    /// <summary>
    /// The main parent menu.
    /// </summary>
    public GameObject mainParentMenu;

    /// <summary>
    /// The model viewer parent.
    /// </summary>
    public GameObject modelViewerParent;

    /// <summary>
    /// The menu navigation used to switch between menus.
    /// </summary>
    public MenuNavigation menuNavigation;

    /// <summary>
    /// The scroll rect containing all our campaigns.
    /// </summary>
    public ScrollRect campaignScrollRect;
    /// <summary>
    /// The scroll rect containing all our sessions for a given campaign
    /// </summary>
    public ScrollRect sessionScrollRect;
    /// <summary>
    /// The edit session scroll rect.
    /// </summary>
    public ScrollRect editSessionScrollRect;
    /// <summary>
    /// The new session scroll rect.
    /// </summary>
    public ScrollRect newSessionScrollRect;
    /// <summary>
    /// The asset scroll rect.
    /// </summary>
    public ScrollRect assetScrollRect;
    /// <summary>
    /// The prefab scroll rect.
    /// </summary>
    public ScrollRect prefabScrollRect;

    /// <summary>
    /// The scroll rect containing all the viewable stages.
    /// </summary>
    public ScrollRect viewableStageScrollRect;

    /// <summary>
    /// The interactable scroll rect.
    /// </summary>
    public ScrollRect interactableScrollRect;

    /// <summary>
    /// The viewable state contents.
    /// </summary>
    public ScrollRect viewableStateContents;

    /// <summary>
    /// The tag filter scroll.
    /// </summary>
    public ScrollRect tagFilterScroll;

    /// <summary>
    /// The encounter display scroll.
    /// </summary>
    public ScrollRect encounterDisplayScroll;
    #endregion

    #region Database Reference Session Variables
    private DatabaseReference m_sessionDatabseReference;
    private Dictionary<string, DataSnapshot> m_sessionDatabaseEntries = new Dictionary<string, DataSnapshot>();
    private string m_sessionToDelete;
    #endregion

    #region Campaign Menu UI Buttons
    [Header("Campaign Menu UI Buttons")]
    /// <summary>
    /// The approach button.
    /// </summary>
    public Button approachButton;

    /// <summary>
    /// The show model button.
    /// </summary>
    public Button showModelButton;
    /// <summary>
    /// The buttonForDeleteState
    /// </summary>
    public Button deleteStateButton;
    /// <summary>
    /// The save session.
    /// </summary>
    public Button saveSession;

    /// <summary>
    /// The save encounter.
    /// </summary>
    public Button saveEncounter;

    /// <summary>
    /// The save campaign.
    /// </summary>
    public Button saveCampaign;

    #endregion

    #region Session Data
    [Tooltip("A list of all the created Stage Transforms")]
    private Session.StageTransform m_currStageTransform;

    private ReturnableViewStates m_tempStageGameObjects;

    private VisState m_currentSelectedVisState;

    // To store the current edit state, so that nothing needs to be remade each time
    private ChosenStageData m_currentEditedStage;
    #endregion

    #region UI Related Fields
    public Material tempButtonMat;
    public Text encounterDetails;

    public ColorBlock miscColor;
    public Color selectedAVRRColor;
    public Color oldAVRRCColor;

    public ColorBlock stateSelectedColors;
    public ColorBlock oldStateColors;

    #endregion

    #region Asset Bundle Selection Variables 
    // We check the initial asset bundle when starting up,
    // because then we can keep the asset bundle up and running,
    // So we can always search through the already loaded bundle.
    private Button m_lastSelectedState;
    private Button m_lastSelectedAVRR;
    private int m_selectedAssetIndex;

    // So we can locally save each prefab
    private GameObject m_stagePrefabToLoad;

    private GameObject m_stageInstance;

    #endregion



    #region DocData for Variabe Tag and Stage Names
    /// <summary>
    /// The asset list downloader.
    /// </summary>
    public SheetsDownloader assetListDownloader;

    /// <summary>
    /// The default tag document.
    /// </summary>
    public DocData defaultTagDoc;

    /// <summary>
    /// The image target document.
    /// </summary>
    public DocData imageTargetDoc;

    /// <summary>
    /// The upload blocker.
    /// </summary>
    public GameObject uploadBlocker;

    /// <summary>
    /// The unsaved changes handler.
    /// </summary>
    public UnsavedChangesScreen unsavedChangesHandler;

    private List<UnityEngine.UI.Button> m_campaignScrollButtons = new List<UnityEngine.UI.Button>();
    private List<UnityEngine.UI.Button> m_sessionScrollButtons = new List<UnityEngine.UI.Button>();
    private List<UnityEngine.UI.Button> m_stageTransformScrollButtons = new List<UnityEngine.UI.Button>();
    private List<UnityEngine.UI.Button> m_assetScrollButtons = new List<UnityEngine.UI.Button>();
    private List<UnityEngine.UI.Button> m_prefabScrollButtons = new List<UnityEngine.UI.Button>();
    private List<ExtensionsToggle> m_interactablesButtons = new List<ExtensionsToggle>();
    private List<ExtensionsToggle> m_viewStateButtons = new List<ExtensionsToggle>();
    private List<ExtensionsToggle> m_availableTagButtons = new List<ExtensionsToggle>();
    private List<Button> m_savedStageButtons = new List<Button>();
    private List<ChosenStageData> selectedStageData = new List<ChosenStageData>();
    private List<Tag> m_CreatedTags = new List<Tag>();
    private List<string> m_assetList = new List<string>();
    private List<string> m_defaultTagData = new List<string>();
    #endregion

    #region Asset Tracker
    /// <summary>
    /// The dataset image bundles.
    /// </summary>
    public List<string> datasetImageBundles = new List<string>();
    #endregion

    public CampaignClass currentCampaign
    {
        get;
        private set;
    }

    public Session currentSession
    {
        get;
        private set;
    }


    public bool isCampaignUploading { get; private set; }
    public bool isSessionUploading { get; private set; }



    public bool encounterUnsaved
    {
        get
        {
            return m_encounterUnsaved;
        }
        set
        {
            m_encounterUnsaved = value;
            this.saveEncounter.interactable = value;
        }
    }
    public bool sessionUnsaved
    {
        get
        {
            return m_sessionUnsaved;
        }
        set
        {
            m_sessionUnsaved = value;
            this.saveSession.interactable = value;
        }
    }
    public bool campaignUnsaved
    {
        get
        {
            return m_campaignUnsaved;
        }
        set
        {
            m_campaignUnsaved = value;
            this.saveCampaign.interactable = value;
        }
    }

    private bool m_encounterUnsaved;
    private bool m_sessionUnsaved;
    private bool m_campaignUnsaved;

    void Start()
    {
        if (CoreFileIO.CheckFileExists(Path.Combine(Application.persistentDataPath, "CampaignCreation/CampaignData.bin")))
        {
            BinaryLoadCampaignData(Application.persistentDataPath, "CampaignCreation/CampaignData");
        }


        menuNavigation.ChangeMenu(campaignMenuSelect);
        PopulateCampaignScrollList(campaignScrollRect);

        InitSheetData();

        SetUpListeners();


        Screen.orientation = ScreenOrientation.LandscapeRight;
    }

    /// <summary>
    /// Auto gets and initializes sheet data.
    /// </summary>
    private void InitSheetData()
    {
        StartCoroutine(this.assetListDownloader.GetSheetData(m_assetList));

        StartCoroutine(this.assetListDownloader.GetSheetData(m_defaultTagData, defaultTagDoc, delegate

        {
            for (int i = 0; i < m_defaultTagData.Count; i++)
            {
                Tag tempTag;
                string valueName = m_defaultTagData[i];
                i++;
                string typeName = m_defaultTagData[i];

                tempTag = new Tag(valueName, typeName);

                m_CreatedTags.Add(tempTag);
            }
            Debug.Log("Complete");
        }));
        StartCoroutine(this.assetListDownloader.GetSheetData(datasetImageBundles, imageTargetDoc, delegate
        {
            Debug.Log("Obtained Image Target Bundles");
        }));
    }

    /// <summary>
    /// Listeners for when UI elements are changed to inform app that something is now unsaved.
    /// </summary>
    private void SetUpListeners()
    {
        this.stateNameField.onValueChanged.AddListener((string input) =>
        {
            CheckNameFieldIsValid(input);

            encounterUnsaved = true;
        });

        this.manageStageTransformName.onValueChanged.AddListener((string input) =>
        {
            this.encounterUnsaved = true;
        });


        this.editSessionName.onValueChanged.AddListener((string input) =>
        {
            this.sessionUnsaved = true;
        });
        this.editSessionDescription.onValueChanged.AddListener((string input) =>
        {
            this.sessionUnsaved = true;
        });


        this.editCampaignName.onValueChanged.AddListener((string input) =>
        {
            this.campaignUnsaved = true;
        });
        this.editCampaignDescription.onValueChanged.AddListener((string input) =>
        {
            this.campaignUnsaved = true;
        });


        this.sessionUnsaved = false;
        this.encounterUnsaved = false;
        this.campaignUnsaved = false;
    }
    // Handling the querying for the edited session.
    private void InitialiseFirebaseEvents()
    {
        if (m_sessionDatabseReference != null)
        {
            m_sessionDatabseReference.ChildAdded -= UpdateList;
            m_sessionDatabseReference.ChildRemoved -= RemoveChildData;
        }

        m_sessionDatabaseEntries.Clear();
        m_sessionDatabseReference =
            FirebaseFriends.CreateDatabaseReference(
                "users/" + FirebaseFriends.user.UserId + "/CampaignCreation/SessionData");

        m_sessionDatabseReference.ChildAdded += UpdateList;
        m_sessionDatabseReference.ChildRemoved += RemoveChildData;



        // The check waits until the database has answered with every session entry, however slow
        // the network; when it cannot answer, no session is removed.
        m_sessionDatabseReference.GetValueAsync().ContinueWith(_task =>
        {
            if (_task.IsFaulted || _task.IsCanceled) { return; }

            foreach (var entry in _task.Result.Children)
            {
                if (!m_sessionDatabaseEntries.ContainsKey(entry.Key))
                {
                    m_sessionDatabaseEntries.Add(entry.Key, entry);
                }
            }
            CheckCampaignSessionsAgainstFirebase();
        });


        PopulateSessionScrollList(sessionScrollRect);
    }

    private void UpdateList(System.Object sender, ChildChangedEventArgs args)
    {
        if (args.DatabaseError != null)
        {
            Debug.Log(args.DatabaseError.Message);
            return;
        }

        if (!m_sessionDatabaseEntries.ContainsKey(args.Snapshot.Key))
        {
            m_sessionDatabaseEntries.Add(args.Snapshot.Key, args.Snapshot);
        }

        PopulateSessionScrollList(sessionScrollRect);
    }
    public void RemoveChildData(System.Object sender, ChildChangedEventArgs args)
    {
        if (args.DatabaseError != null)
        {
            Debug.Log(args.DatabaseError.Message);
            return;
        }
        if (m_sessionDatabaseEntries.ContainsKey(args.Snapshot.Key))
        {
            m_sessionDatabaseEntries.Remove(args.Snapshot.Key);
        }

        PopulateSessionScrollList(sessionScrollRect);
    }

    private void FirebaseCleanUp()
    {
        if (m_sessionDatabseReference != null)
        {
            m_sessionDatabseReference.ChildAdded -= UpdateList;
            m_sessionDatabseReference.ChildRemoved -= RemoveChildData;
        }

        m_sessionDatabaseEntries.Clear();
        m_sessionDatabseReference = null;
    }

    public void CleanUp()
    {
        FirebaseCleanUp();
        m_tempStageGameObjects = null;
        m_stagePrefabToLoad = null;
        m_currStageTransform = null;
        currentCampaign = null;
        currentSession = null;

        if (m_stageInstance != null)
        {
            Destroy(m_stageInstance);
        }
    }

    /// <summary>
    /// Check if all sessions in the local campaign classes are in the database. If not remove them.
    /// </summary>
    private void CheckCampaignSessionsAgainstFirebase()
    {
        if (currentCampaign == null) { return; }

        var currentDatabaseSessions = currentCampaign.GetSessionList();

        var listOfKeys = new List<string>(currentDatabaseSessions.Keys);

        for (var i = listOfKeys.Count - 1; i >= 0; i--)
        {
            var wasSessionFound = false;

            foreach (var sessionName in m_sessionDatabaseEntries.Keys)
            {
                if (sessionName == listOfKeys[i])
                {

                    wasSessionFound = true;
                }
            }
            if (!wasSessionFound)
            {
                Debug.Log("Removing Session: " + listOfKeys[i]);
                currentCampaign.RemoveSession(currentDatabaseSessions[listOfKeys[i]]);
            }
        }
    }

    #region Campaign Scroll View UI Functions

    /// <summary>
    /// Exits to menu.
    /// </summary>
    public void ExitToMenu()
    {
        CleanUp();
        SceneManager.UnloadSceneAsync(4);
        SceneManager.LoadScene((int)AppScene.CreationKit, LoadSceneMode.Additive);
    }

    /// <summary>
    /// Deletes the campaign.
    /// </summary>
    public void DeleteCampaign()
    {
        m_campaignList.Remove(currentCampaign);

        SaveCampaignData();
    }


    /// <summary>
    /// Initializes a new blank campaign, ready to have things added into it.
    /// </summary>
    public void InitializeNewCampaign()
    {
        var newCampaign = new CampaignClass(newCampaignName.text, newCampaignDescription.text);

        m_campaignList.Add(newCampaign);

        newCampaign.timeCreated = DateTime.Now.Ticks;

        currentCampaign = newCampaign;


        campaignMenuSelect.SetActive(false);
        LoadCampaignToEdit();
        BinarySaveCampaignData(Application.persistentDataPath, "CampaignCreation/CampaignData");

    }

    /// <summary>
    /// Loads the campaign into the edit menu.
    /// </summary>
    public void LoadCampaignToEdit()
    {
        editCampaignName.SetValue(currentCampaign.CampaignName);
        editCampaignDescription.SetValue(currentCampaign.CampaignDescription);

        menuNavigation.ChangeMenu(editCampaignMenu);

        InitialiseFirebaseEvents();
    }

    /// <summary>
    /// Save the edited campaign information into the current campaign.
    /// </summary>
    public void EditCampaign()
    {
        this.campaignUnsaved = false;

        currentCampaign.CampaignName = editCampaignName.text;
        currentCampaign.CampaignDescription = editCampaignDescription.text;

        // Saves campaign data upon edit of campaign
        SaveCampaignData();
    }

    //Shows the name of the campaign on the button the user presses, loads the next menu as well
    /// <summary>
    /// Populates the campaign scroll list that shows all the current campaigns.
    /// </summary>
    /// <param name="_scrollRect">The scroll rect that is populated.</param>
    public void PopulateCampaignScrollList(ScrollRect _scrollRect)
    {
        foreach (var campaignButtons in m_campaignScrollButtons)
        {
            Destroy(campaignButtons.gameObject);
        }
        m_campaignScrollButtons.Clear();

        foreach (var campaign in m_campaignList)
        {
            var tempButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<UnityEngine.UI.Button>();

            tempButton.GetComponentInChildren<Text>().text = campaign.CampaignName;
            tempButton.onClick.AddListener((() =>
            {
                this.currentCampaign = campaign;

                this.InitialiseFirebaseEvents();
            }));
            tempButton.onClick.AddListener(() => { campaignMenuSelect.SetActive(false); });
            m_campaignScrollButtons.Add(tempButton);

        }

 
        var newCampaignButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<UnityEngine.UI.Button>();
        newCampaignButton.GetComponentInChildren<Text>().text = "Create New Campaign";
        newCampaignButton.colors = miscColor;
        newCampaignButton.onClick.AddListener(() => { InitializeNewCampaign(); });
        m_campaignScrollButtons.Add(newCampaignButton);



        _scrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
    }


    /// <summary>
    /// Saves the campaign data.
    /// </summary>
    public void SaveCampaignData()
    {
        BinarySaveCampaignData(Application.persistentDataPath, "CampaignCreation/CampaignData");

        foreach (var sessions in currentCampaign.GetSessionList())
        {
            BinarySaveSessionData(Application.persistentDataPath, "CampaignCreation/SessionData", sessions.Value);
        }

        this.encounterUnsaved = false;
        this.campaignUnsaved = false;
        this.sessionUnsaved = false;
    }

    #endregion
    #region Session Scroll View UI Functions
    /// <summary>
    /// Adds a new session to the current campaign.
    /// </summary>
    public void AddNewSession()
    {
        var thisSession = new Session { sessionName = "New Session" };

        thisSession.sessionDescription = string.Empty;

        currentSession = thisSession;

        currentCampaign.AddNewSession(thisSession);
    }

    /// <summary>
    /// Removes the session.
    /// </summary>
    public void RemoveSession()
    {
        CloudFunctionHandler.DeleteSessionData(currentSession.sessionName);

        currentCampaign.RemoveSession(currentSession);

        BinarySaveCampaignData(Application.persistentDataPath, "CampaignCreation/CampaignData");
    }


    /// <summary>
    /// Loads the session to edit.
    /// </summary>
    /// <param name="_session">The session to edit.</param>
    public void LoadSessionToEdit(Session _session)
    {
        editSessionName.SetValue(_session.sessionName);
        editSessionDescription.SetValue(_session.sessionDescription);

        currentSession = _session;
    }

    /// <summary>
    /// Edits the session to the information passed in via the inputs.
    /// </summary>
    public void EditSession()
    {
        var oldSessionName = currentSession.sessionName;

        currentCampaign.RemoveSession(currentSession);

        currentSession.sessionName = editSessionName.text;

        // A name that another session holds is refused: the session stays as it was and the edit stays in the fields.
        if (!currentCampaign.AddNewSession(currentSession))
        {
            currentSession.sessionName = oldSessionName;
            currentCampaign.AddNewSession(currentSession);
            return;
        }

        if (oldSessionName != currentSession.sessionName)
        {
            CloudFunctionHandler.DeleteSessionData(oldSessionName);
        }

        currentSession.sessionDescription = editSessionDescription.text;

        BinarySaveSessionData(Application.persistentDataPath, "CampaignCreation/SessionData", currentSession);
        BinarySaveCampaignData(Application.persistentDataPath, "CampaignCreation/CampaignData");

        this.encounterUnsaved = false;
        this.sessionUnsaved = false;
    }


    //Shows the name of the session
    //When a session is pressed, it will load the edit menu for that session, with the inputfields filled with the texts
    //Previously saved which can be edited and saved
    /// <summary>
    /// Populates the session scroll list.
    /// </summary>
    /// <param name="_scrollRect">The scroll rect that is populated.</param>
    public void PopulateSessionScrollList(ScrollRect _scrollRect)
    {
        foreach (var sessionButton in m_sessionScrollButtons)
        {
            Destroy(sessionButton.gameObject);
        }
        m_sessionScrollButtons.Clear();

        var sessions = currentCampaign.GetSessionList();

        foreach (var session in m_sessionDatabaseEntries.Keys)
        {
            var storedName = (m_sessionDatabaseEntries[session]).Child("sessionName").Value.ToString();
            Debug.Log("stored name: " + storedName);
            if (sessions.ContainsKey(storedName))
            {


                var tempButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<UnityEngine.UI.Button>();

                tempButton.GetComponentInChildren<Text>().text = storedName;
                tempButton.onClick.AddListener((() =>
                {
                    CheckBeforeEditSession(sessions[storedName]);
                }));

                m_sessionScrollButtons.Add(tempButton);
            }
            else {

                Debug.LogFormat("Couldn't find matching session. Attempted Session: {0}",storedName);
            }
        }




        var newSessionButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<UnityEngine.UI.Button>();
        newSessionButton.GetComponentInChildren<Text>().text = "Create New Session";
        newSessionButton.onClick.AddListener((() => { CheckBeforeCreateSession(); }));

        newSessionButton.colors = miscColor;
        m_sessionScrollButtons.Add(newSessionButton);


        _scrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
    }
    #endregion
    #region Encounter/Stage Transform UI Functions
    /// <summary>
    /// A list of all the Stage Transforms inside the campaign.
    /// </summary>
    /// <value>The stage transform scroll list.</value>
    public List<UnityEngine.UI.Button> stageTransformScrollList
    {
        get
        {
            return m_stageTransformScrollButtons;
        }
    }

    /// <summary>
    /// The stage transforms of the current campaign.
    /// </summary>
    public List<Session.StageTransform> stageTransforms
    {
        get
        {
            return currentCampaign.stageTransforms;
        }
    }


    /// <summary>
    /// Initiliazes a new stage transform. Initializes the temp stage transform into a new transform
    /// and then gets the viewable objects once the asset bundle is selected.
    /// </summary>
    public void InitilizeNewStageTransform()
    {
        Debug.Log(m_assetList.Count);
        m_currStageTransform = new Session.StageTransform();
        m_currStageTransform.name = "NEW STAGE";

        manageStageTransformName.SetValue(m_currStageTransform.name);
        SaveCampaignData();

    }


    /// <summary>
    /// Updates the model viewer based on the current edit stage. this is called when a viewable state button is pressed.
    /// </summary>
    public void UpdateModelViewer()
    {
        if (m_currentEditedStage == null) { return; }

        var viewStateSelector = m_stageInstance.GetComponent<ViewStateSelector>();

        // This is what actually does the toggling of the interactable game objects (i.e. make them visible to the camera.)
        viewStateSelector.ToggleVisData(m_currentEditedStage.myState, m_currentEditedStage.chosenIndex, m_currentEditedStage.interactableIndexes);
    }

    /// <summary>
    /// Loads the stage transform to edit.
    /// </summary>
    /// <param name="_stageTransform">The stage transform to edit.</param>
    public void LoadStageTransformToEdit(Session.StageTransform _stageTransform)
    {

        m_currStageTransform = _stageTransform;
        manageStageTransformName.SetValue(_stageTransform.name);



    }

    /// <summary>
    /// Loads the given viewable state to edit. This is the set of data associated with a given
    /// viewable state button from the left side of the manage encounters menu.
    /// </summary>
    /// <param name="_state">The state to edit.</param>
    public void LoadViewableStateToEdit(List<ChosenStageData> _state)
    {
        // Initially set this back to null.
        m_currentEditedStage = null;


        if (_state.Count > 0)
        {
            m_currentEditedStage = _state[0];
            stateInfoField.SetValue(_state[0].stateInfo);

            stateNameField.SetValue(m_currentEditedStage.stateName);

            stateRotationField.SetValue(_state[0].stateRotation.ToString());

            SetButtonsActive(true);
        }
        else
        {

            stateInfoField.SetValue("No State Selected");
            stateNameField.SetValue("No State Selected");

            SetButtonsActive(false);
        }

    }

    // Overload Function of LoadViewableStateToEdit above
    public void LoadViewableStateToEdit(ChosenStageData _state)
    {
        if (_state == null)
        {
            Debug.LogError("Supplied ChosenStageData is null. Cannot load viewable state.");
            return;
        }
 
        m_currentEditedStage = null;

        m_currentEditedStage = _state;


        stateInfoField.SetValue(_state.stateInfo);

        stateNameField.SetValue(m_currentEditedStage.stateName);

        stateRotationField.SetValue(_state.stateRotation.ToString());

        SetButtonsActive(true);

    }
    /// <summary>
    /// Sets the value of the state buttons to be interactable or not.
    /// <b>Interactable</b> True - Make all state buttons interactable.
    /// <b>Interactable</b> False - Make all state buttons unintearctablle.
    /// </summary>
    /// <param name="_val"></param>
    private void SetButtonsActive(bool _val)
    {
        stateInfoField.interactable = _val;
        stateNameField.interactable = _val;
        showModelButton.interactable = _val;
        deleteStateButton.interactable = _val;
    }
    /// <summary>
    /// Pushes the state data to the current viewable show. Also updates the state
    /// in the CampaignClass.
    /// Only the Name and Description can be changed, to update the viewables
    /// Remove THIS state and create a new one.
    /// </summary>
    public void SaveViewableState()
    {
        if (m_currentEditedStage == null) { return; }

        m_currentEditedStage.stateName = stateNameField.text;

        // Different from the addViewableState, All this does is save all the states details into the campaign, to save again, click the approach/view etc. button
        PopulateGivenStateContents(viewableStateContents);

    }

    /// <summary>
    /// Removes this state from the Stage Transform..
    /// </summary>
    public void RemoveViewableState()
    {
        if (m_currentEditedStage == null) { return; }

        switch (m_currentEditedStage.myState)
        {
            case VisState.e_Approach:
                m_currStageTransform.approachData.Remove(m_currentEditedStage);
                m_currentEditedStage = m_currStageTransform.approachData.Count > 0 ? m_currStageTransform.approachData[0]:null;
                break;
            case VisState.e_View:
                m_currStageTransform.viewData.Remove(m_currentEditedStage);
                m_currentEditedStage = m_currStageTransform.viewData.Count > 0 ? m_currStageTransform.viewData[0] : null;
                break;
            case VisState.e_Reveal:
                m_currStageTransform.revealData.Remove(m_currentEditedStage);
                m_currentEditedStage = m_currStageTransform.revealData.Count > 0 ? m_currStageTransform.revealData[0] : null;
                break;
            case VisState.e_Resolve:
                m_currStageTransform.resolveData.Remove(m_currentEditedStage);
                m_currentEditedStage = m_currStageTransform.resolveData.Count > 0 ? m_currStageTransform.resolveData[0] : null;
                break;
            default:
                break;
        }

        if (m_currentEditedStage == null)
        {
            stateInfoField.text = "No State Selected";
            stateNameField.text = "No State Selected";

            SetButtonsActive(false);
        }
        else
        {
            LoadViewableStateToEdit(m_currentEditedStage);
        }
        
        // repopulate all options
        PopulateViewableOptions(viewableStageScrollRect);
        PopulateInteractableList(interactableScrollRect);
        PopulateGivenStateContents(viewableStateContents);

        
        this.encounterUnsaved = true;
    }

    /// <summary>
    /// Edits the stage transform with the given parameters in the menus leftover. Loads
    /// the stage transform back into the Campaign Class 
    /// </summary>
    public void EditStageTransform()
    {
        if (!currentCampaign.stageTransforms.Contains(m_currStageTransform))
        {
            currentCampaign.stageTransforms.Add(m_currStageTransform);
        }

        m_currStageTransform.name = manageStageTransformName.text;



        // Updates Campaign Data
        SaveCampaignData();


    }
    /// <summary>
    /// Removes the stage transform. Setting the current stage transform to null afterwards.
    /// </summary>
    /// <param name="_scrollRect">The scroll rect that is populated.</param>
    public void RemoveStageTransform(ScrollRect _scrollRect)
    {
        currentCampaign.stageTransforms.Remove(m_currStageTransform);

        m_currStageTransform = null;

        editEncounterMenu.SetActive(false);
        savedEncountersMenu.SetActive(true);

        PopulateStageTransformScrollList(_scrollRect);
    }

    /// <summary>
    /// Adds a new tag to the current Stage Transform.
    /// </summary>
    /// <param name="_editGrouping">The current edit grouping, i.e. the gameobject that houses the 'add' button.</param>
    public void AddStageTransformTag(GameObject _editGrouping)
    {
        string valueToAdd = null;

        var list = _editGrouping.GetComponentsInChildren<InputField>();

        foreach (var inputField in list)
        {
            if (inputField.name == "AddTagInputField")
            {
                valueToAdd = inputField.text;
                break;
            }
            else
            {
                Debug.LogError("No InputField found in children");
            }
        }

        var tagType = _editGrouping.name.EndsWith("Edit") ? _editGrouping.name.Substring(0, _editGrouping.name.Length - "Edit".Length) : _editGrouping.name;

        m_currStageTransform.tags.Add(new Tag(valueToAdd, tagType));
    }


    /// <summary>
    /// Populates the asset scroll list based off assets passed in from the SheetsToCheck script.
    /// </summary>
    /// <param name="_scrollRect">The scroll rect that is populated.</param>
    public void PopulateAssetScrollList(ScrollRect _scrollRect)
    {
        //Destories the prefab when changing the assetbundle
        m_stagePrefabToLoad = null;
        if (m_stageInstance != null)
        {
            Destroy(m_stageInstance);
        }

        //Destorys the asset bundle buttons which load the bundle
        foreach (var assetButtons in m_assetScrollButtons)
        {
            Destroy(assetButtons.gameObject);
        }
        m_assetScrollButtons.Clear();

        foreach (var asset in m_assetList)
        {
            var tempButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<UnityEngine.UI.Button>();
            tempButton.GetComponentInChildren<Text>().text = asset;
            tempButton.onClick.AddListener((() => { selectAssetMenu.SetActive(false); }));
            tempButton.onClick.AddListener((() => { selectPrefabMenu.SetActive(true); }));
            tempButton.onClick.AddListener((() =>
            {
                DownloadAsset.Instance.DownloadGetDatabase(asset,
                    delegate
                    {
                        m_selectedAssetIndex = AssetBundleHandler.Instance.loadedAssetBundles.Count - 1;

                        PopulatePrefabScrollList(prefabScrollRect);

                    },
                    delegate { menuNavigation.ChangeMenu(campaignMenuSelect); });

            }));
            tempButton.onClick.AddListener(() => { m_currStageTransform.assetBundleUsed = asset; });
            m_assetScrollButtons.Add(tempButton);
        }
        _scrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
    }


    /// <summary>
    /// Populates the prefab scroll list based off the currently loaded asset bundle.
    /// </summary>
    /// <param name="_scrollRect">The scroll rect that is populated.</param>
    public void PopulatePrefabScrollList(ScrollRect _scrollRect)
    {
        foreach (var prefabButton in m_prefabScrollButtons)
        {
            Destroy(prefabButton.gameObject);
        }

        m_prefabScrollButtons.Clear();

        var assetBundleNames = AssetBundleHandler.Instance.loadedAssetBundles[m_selectedAssetIndex].GetAllAssetNames();

        for (int i = 0; i < assetBundleNames.Length; i++)
        {

            var prefabName = assetBundleNames[i];

            // The AMB Master file is instantiated inactive and gets no button.
            if (prefabName.Contains("amb_master"))
            {
                var temp =
                    Instantiate(
                            AssetBundleHandler.Instance.LoadObject(
                                AssetBundleHandler.Instance.loadedAssetBundles[m_selectedAssetIndex], prefabName), this.transform) as
                        GameObject;
                temp.SetActive(false);

                continue;
            }
            var tempButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<UnityEngine.UI.Button>();

            tempButton.GetComponentInChildren<Text>().text = Path.GetFileNameWithoutExtension(prefabName);
            tempButton.onClick.AddListener((() => { editEncounterMenu.SetActive(true); }));
            tempButton.onClick.AddListener((() => { selectPrefabMenu.SetActive(false); }));
            tempButton.onClick.AddListener((() =>
            {
                InstantiatePrefabFromAssetBundle(prefabName);
                m_currStageTransform.prefabUsed = prefabName;

                m_currStageTransform.name = string.IsNullOrEmpty(m_tempStageGameObjects.stageName)
                    ? Path.GetFileNameWithoutExtension(prefabName)
                    : m_tempStageGameObjects.stageName;
                manageStageTransformName.SetValue(m_currStageTransform.name);



                PopulateGivenStateContents(viewableStateContents);
                approachButton.onClick.Invoke();
            }));
            m_prefabScrollButtons.Add(tempButton);

        }
        _scrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
    }
    /// <summary>
    /// Populates the stage transform scroll list for all stage transforms in the given campaign.
    /// This one method populates "all" the Stage Transforms, no matter the manu. Different
    /// methods of population could be needed depending on the desired usage in different menus
    /// (e.g. in the edit menu, the stage transform button activates more methods than when
    /// in the manage session menu.)
    /// This is also used to create a new Stage Transform button.
    /// </summary>
    /// <param name="_scrollRect">The scroll rect that is populated.</param>
    public void PopulateStageTransformScrollList(ScrollRect _scrollRect)
    {
        foreach (var stageTransformButtons in m_stageTransformScrollButtons)
        {
            Destroy(stageTransformButtons.gameObject);
        }
        m_stageTransformScrollButtons.Clear();


        foreach (var stageTransform in currentCampaign.stageTransforms)
        {
            var tempButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<Button>();

            tempButton.GetComponentInChildren<Text>().text = stageTransform.name;

            if (menuNavigation.currentMenu == manageEncounterMenu)
            {
                tempButton.onClick.AddListener((() => { LoadStageTransformToEdit(stageTransform); }));

                tempButton.onClick.AddListener((() => { PopulateStageTransformScrollList(_scrollRect); }));
                tempButton.onClick.AddListener((() => { editEncounterMenu.SetActive(true); }));
                tempButton.onClick.AddListener((() => { savedEncountersMenu.SetActive(false); }));
                tempButton.onClick.AddListener((() =>
                {
                    DownloadAsset.Instance.DownloadGetDatabase(stageTransform.assetBundleUsed,
                        delegate
                        {
                            InstantiatePrefabFromAssetBundle(stageTransform.prefabUsed);
                            approachButton.onClick.Invoke();
                        }, delegate
                        {
                            menuNavigation.ChangeMenu(campaignMenuSelect);
                        });
                    
                }));

                var hoverEvents = tempButton.GetComponent<OnHover>();

                hoverEvents.hoverEnterListener = delegate
                {
                    var strb = new StringBuilder();

                    strb.Append("Encounter Name: " + stageTransform.name + "\n");
                    strb.AppendLine("Approach States: \n");

                    foreach (var state in stageTransform.approachData)
                    {
                        strb.AppendLine("State Name: " + state.stateName + "\n");
                        strb.AppendLine("State Info: " + state.stateInfo + "\n");
                        strb.AppendLine("State Tags: \n");

                        foreach (var tags in state.tags)
                        {
                            strb.AppendLine(tags.TagType + " : " + tags.TagValue + "\n");
                        }
                    }

                    strb.AppendLine("View States: \n");
                    foreach (var state in stageTransform.viewData)
                    {
                        strb.AppendLine("State Name: " + state.stateName + "\n");
                        strb.AppendLine("State Info: " + state.stateInfo + "\n");
                        strb.AppendLine("State Tags: \n");

                        foreach (var tags in state.tags)
                        {
                            strb.AppendLine(tags.TagType + " : " + tags.TagValue + "\n");
                        }
                    }

                    strb.AppendLine("Reveal States: \n");
                    foreach (var state in stageTransform.revealData)
                    {
                        strb.AppendLine("State Name: " + state.stateName + "\n");
                        strb.AppendLine("State Info: " + state.stateInfo + "\n");
                        strb.AppendLine("State Tags: \n");

                        foreach (var tags in state.tags)
                        {
                            strb.AppendLine(tags.TagType + " : " + tags.TagValue + "\n");
                        }
                    }

                    strb.AppendLine("Resolve States: \n");
                    foreach (var state in stageTransform.resolveData)
                    {
                        strb.AppendLine("State Name: " + state.stateName + "\n");
                        strb.AppendLine("State Info: " + state.stateInfo + "\n");
                        strb.AppendLine("State Tags: \n");

                        foreach (var tags in state.tags)
                        {
                            strb.AppendLine(tags.TagType + " : " + tags.TagValue + "\n");
                        }
                    }

                    encounterDetails.text = strb.ToString();
                    encounterDetails.transform.parent.parent.GetComponent<ScrollRect>().ScrollToTop();
                };

            }
            else
            {
                tempButton.gameObject.AddComponent<LayoutElement>();
            }
            m_stageTransformScrollButtons.Add(tempButton);
        }

        if (_scrollRect != newSessionScrollRect && _scrollRect != editSessionScrollRect)
        {
            var newEncounterButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<Button>();
            newEncounterButton.colors = miscColor;

            newEncounterButton.GetComponentInChildren<Text>().text = "Create New Encounter";
            newEncounterButton.onClick.AddListener((() => { InitilizeNewStageTransform(); }));
            newEncounterButton.onClick.AddListener((() => { PopulateStageTransformScrollList(_scrollRect); }));
            newEncounterButton.onClick.AddListener((() => { PopulateAssetScrollList(assetScrollRect); }));
            newEncounterButton.onClick.AddListener((() => { selectAssetMenu.SetActive(true); }));
            newEncounterButton.onClick.AddListener((() => { savedEncountersMenu.SetActive(false); }));
            m_stageTransformScrollButtons.Add(newEncounterButton);
        }
        _scrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
    }

    /// <summary>
    /// Populates the tag scroll list for the current Stage Transform.
    /// </summary>
    /// <param name="_scrollRect">The scroll rect that is populated.</param>
    /// <param name="_dictValue">The dictionary value that this tag is placed under.</param>
    public void PopulateTagScrollList(ScrollRect _scrollRect, string _dictValue)
    {
        var children = _scrollRect.content.GetComponentsInChildren<UnityEngine.UI.Button>();
        foreach (var child in children)
        {
            Destroy(child.gameObject);
        }



        foreach (var tag in m_currStageTransform.tags)
        {
            if (tag.TagType == _dictValue)
            {
                var tempButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<UnityEngine.UI.Button>();

                tempButton.GetComponentInChildren<Text>().text = tag.TagValue;

                tempButton.onClick.AddListener((() => { m_currStageTransform.tags.Remove(tag); }));
                tempButton.onClick.AddListener((() => { PopulateTagScrollList(_scrollRect, _dictValue); }));
            }
        }

        _scrollRect.content.GetComponent<RectTransform>().sizeDelta = new Vector2(0,
            creationKitButton.GetComponent<RectTransform>().rect.height * m_currStageTransform.tags.Count(_tag => _tag.TagType == _dictValue));

    }

    /// <summary>
    /// Populates the interactable list. Interactables are 3d models that are static and can be clicked on,
    /// Not job specific interactables.
    /// </summary>
    /// <param name="_scrollRect">The scroll rect that is populated.</param>
    public void PopulateInteractableList(ScrollRect _scrollRect)
    {
        foreach (var interactableButtons in m_interactablesButtons)
        {
            Destroy(interactableButtons.gameObject);
        }
        m_interactablesButtons.Clear();

        if (m_currentEditedStage == null)
        {
            _scrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
            return;
        }

        foreach (var interactable in m_tempStageGameObjects.viewableInteractables)
        {
            var tempButton = Instantiate(creationKitToggle, _scrollRect.content).GetComponent<ExtensionsToggle>();

            tempButton.GetComponentInChildren<Text>().text = interactable.interactableName;
            tempButton.Set(false);

            tempButton.onValueChanged.AddListener(((isOn) => { ToggleSelectedViewableState(true); this.encounterUnsaved = true; }));


            m_interactablesButtons.Add(tempButton);
        }

        foreach (var interactIndex in m_currentEditedStage.interactableIndexes)
        {
            if (interactIndex < m_interactablesButtons.Count)
            {
                m_interactablesButtons[interactIndex].Set(true, false);
            }
        }

        _scrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
    }

    /// <summary>
    /// Sets the current state used for editing.
    /// </summary>
    /// <param name="_givenState">The current state of the campaign.</param>
    public void SetCurrentEditState(int _givenState)
    {
        VisState tempVisState = (VisState)_givenState;

        m_currentSelectedVisState = tempVisState;

        switch (tempVisState)
        {
            case VisState.e_Approach:
                LoadViewableStateToEdit(m_currStageTransform.approachData);
                break;
            case VisState.e_View:
                LoadViewableStateToEdit(m_currStageTransform.viewData);
                break;
            case VisState.e_Reveal:
                LoadViewableStateToEdit(m_currStageTransform.revealData);
                break;
            case VisState.e_Resolve:
                LoadViewableStateToEdit(m_currStageTransform.resolveData);
                break;
            default:
                break;
        }

        PopulateViewableOptions(viewableStageScrollRect);
        PopulateInteractableList(interactableScrollRect);
        PopulateGivenStateContents(viewableStateContents);
    }
    /// <summary>
    /// Sets the most recent clicked button on the interactable scroll list
    /// To be 'selected' (i.e. the colours be the selected colours and not the default colors).
    /// </summary>
    /// <param name="_val">The button pressed.</param>
    public void SelectLastPressedAVRRButton(Button _val)
    {
        if (m_lastSelectedAVRR != null)
            m_lastSelectedAVRR.image.color = oldAVRRCColor;

        m_lastSelectedAVRR = _val;
        m_lastSelectedAVRR.image.color = selectedAVRRColor;
    }
    /// <summary>
    /// Sets the current states text based on the inputfield.
    /// </summary>
    /// <param name="_stageDescription">The stage description.</param>
    public void SetCurrentStageDataText(InputField _stageDescription)
    {
        if (m_currentEditedStage == null) { return; }

        m_currentEditedStage.stateInfo = _stageDescription.text;

        this.encounterUnsaved = true;
    }

    /// <summary>
    /// Sets the current stages rotation. This will actually rotate the main gameobject.
    /// </summary>
    /// <param name="_stageRotation">The stage rotation.</param>
    public void SetCurrentStageDataRotation(InputField _stageRotation)
    {
        if (m_currentEditedStage == null) { return; }
        if (string.IsNullOrEmpty(_stageRotation.text))
        {
            _stageRotation.SetValue("0");
        }

        var val = 0f;
        try
        {
            val = float.Parse(_stageRotation.text);
        }
        catch
        {
            val = 0;
        }

        m_currentEditedStage.stateRotation = val;

        this.encounterUnsaved = true;
    }

    /// <summary>
    /// Updates the available tag list.
    /// </summary>
    public void UpdateAvailableTagList()
    {
        foreach (var avtagButtons in m_availableTagButtons)
        {
            Destroy(avtagButtons.gameObject);
        }
        m_availableTagButtons.Clear();

        if (m_currentEditedStage == null)
        {
            tagFilterScroll.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
            return;
        }

        foreach (var tag in m_CreatedTags)
        {
            var tempButton = Instantiate(creationKitToggle, tagFilterScroll.content).GetComponent<ExtensionsToggle>();
            tempButton.GetComponentInChildren<Text>().text = tag.TagValue;
            tempButton.Set(false);

            var max = m_currentEditedStage.tags.Count;


            for (var i = 0; i < max; i++)
            {
                if (tag.Equals(m_currentEditedStage.tags[i]))
                {
                    tempButton.Set(true, false);
                    
                    m_currentEditedStage.tags[i] = tag;

                    break;
                }
                
            }

            tempButton.onValueChanged.AddListener((delegate (bool _toggelValue) {

                Debug.Log("Toggle Changed");

                if (_toggelValue)
                {
                    if (!m_currentEditedStage.tags.Contains(tag)) {
                        m_currentEditedStage.tags.Add(tag);
                    }
                }
                else if (m_currentEditedStage.tags.Contains(tag) )
                {
                    m_currentEditedStage.tags.Remove(tag);
                }

                this.encounterUnsaved = true;
            }
            ));
            m_availableTagButtons.Add(tempButton);
        }
        tagFilterScroll.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
    }

    #region UIRelated Stage Transform Functions

    /// <summary>
    /// Populates the viewable options. These are the states (1,2,3 etc) in the left hand scroll in the manage encounters menu
    /// </summary>
    /// <param name="_scrollRect">The scroll rect that is populated.</param>
    public void PopulateViewableOptions(ScrollRect _scrollRect)
    {
        List<StateType> availableObjects = new List<StateType>();

        switch (m_currentSelectedVisState)
        {
            case VisState.e_Approach:
                availableObjects = m_tempStageGameObjects.viewableApproach;
                break;
            case VisState.e_View:
                availableObjects = m_tempStageGameObjects.viewableView;
                break;
            case VisState.e_Reveal:
                availableObjects = m_tempStageGameObjects.viewableView;
                break;
            case VisState.e_Resolve:
                availableObjects = m_tempStageGameObjects.viewableView;
                break;
            default:
                break;
        }

        var thisToggleGroup = _scrollRect.content.GetComponent<ExtensionsToggleGroup>();

        foreach (var viewState in m_viewStateButtons)
        {
            Destroy(viewState.gameObject);
        }
        m_viewStateButtons.Clear();

        if(m_currentEditedStage == null)
        {
            return;
        }

        foreach (var data in availableObjects)
        {
            var tempToggle = Instantiate(creationKitToggle, _scrollRect.content).GetComponent<ExtensionsToggle>();

            tempToggle.Group = thisToggleGroup;
            tempToggle.Set(false, false);

            var userfriendlyName = string.Empty;

            if (string.IsNullOrEmpty(data.stateName))
            {
                userfriendlyName = data.selectedObjects[0].gameObject.name;
            }
            else
            {
                userfriendlyName = data.stateName;
            }

            tempToggle.GetComponentInChildren<Text>().text = userfriendlyName;

            tempToggle.onValueChanged.AddListener((isOn) =>
            {
                var childIndex = availableObjects.IndexOf(data);
                ToggleSelectedViewableState(childIndex, isOn);
                PopulateInteractableList(interactableScrollRect);

                
            });
            tempToggle.onValueChanged.AddListener((delegate {

                this.encounterUnsaved = true;
            }
            ));
            m_viewStateButtons.Add(tempToggle);
        }
        _scrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);

        PopulateGivenStateContents(viewableStateContents);

        if (m_viewStateButtons.Count > 0)
        {
            m_viewStateButtons[m_currentEditedStage.chosenIndex].Set(true, false);
        }

    }

    /// <summary>
    /// Populates the given state contents. This is the button list on the right hand
    /// Side which is used to create new states, or select new states to edit. 
    /// </summary>
    /// <param name="_scrollRect">The scroll rect that is populated.</param>
    public void PopulateGivenStateContents(ScrollRect _scrollRect)
    {
        foreach (var stageButtons in m_savedStageButtons)
        {
            Destroy(stageButtons.gameObject);
        }
        m_savedStageButtons.Clear();

        List<StateType> availableObjects = new List<StateType>();

        switch (m_currentSelectedVisState)
        {
            case VisState.e_Approach:
                selectedStageData = m_currStageTransform.approachData;
                availableObjects = m_tempStageGameObjects.viewableApproach;
                break;
            case VisState.e_View:
                selectedStageData = m_currStageTransform.viewData;
                availableObjects = m_tempStageGameObjects.viewableView;
                break;
            case VisState.e_Reveal:
                selectedStageData = m_currStageTransform.revealData;
                availableObjects = m_tempStageGameObjects.viewableView;
                break;
            case VisState.e_Resolve:
                selectedStageData = m_currStageTransform.resolveData;
                availableObjects = m_tempStageGameObjects.viewableView;
                break;
            default:
                break;
        }

        foreach (var stageData in selectedStageData)
        {
            var tempButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<Button>();

            tempButton.GetComponentInChildren<Text>().text = stageData.stateName;



            tempButton.onClick.AddListener((() =>
            {
                LoadViewableStateToEdit(stageData);
                PopulateViewableOptions(viewableStageScrollRect);
                PopulateInteractableList(interactableScrollRect);
                PopulateGivenStateContents(_scrollRect);
                UpdateAvailableTagList();
                
            }));

            m_savedStageButtons.Add(tempButton);
        }

        if (availableObjects.Count > 0)
        {
            //Add to the End of the list of stageData (i.e. on all the approach view etc buttons)
            //This is to create a new stage with all the infomration from this campaign transform
            var newStageButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<Button>();
            newStageButton.GetComponentInChildren<Text>().text = "Create New Viewable State";
            newStageButton.onClick.AddListener((() =>
            {
                var created = CreateNewViewableState();
                PopulateViewableOptions(viewableStageScrollRect);
                PopulateInteractableList(interactableScrollRect);
                PopulateGivenStateContents(_scrollRect);
                UpdateAvailableTagList();
                LoadViewableStateToEdit(created);
                this.encounterUnsaved = true;
            }));

            newStageButton.colors = miscColor;

            m_savedStageButtons.Add(newStageButton);

        }
        else
        {
            var newStageButton = Instantiate(creationKitButton, _scrollRect.content).GetComponent<Button>();
            newStageButton.GetComponentInChildren<Text>().text = "No Available Stages for this State";
            newStageButton.interactable = false;
            m_savedStageButtons.Add(newStageButton);
        }
        _scrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);

        var index = selectedStageData.IndexOf(m_currentEditedStage);

        if (selectedStageData.Count > 0 && index != -1)
        {
            SelectLastPressedStateButton(m_savedStageButtons[index]);

        }


    }

    /// <summary>
    /// Selects the last pressed state button. This is a cpolour change selection as opposed to an actual UI element selection.
    /// The element no longer has the UI 'selected' parameter, we use it for the colours.
    /// </summary>
    /// <param name="_val">Value.</param>
    public void SelectLastPressedStateButton(Button _val)
    {
        if (m_lastSelectedState == _val || _val == null)
        {
            return;
        }

        if (m_lastSelectedState != null)
            m_lastSelectedState.colors = oldStateColors;

        


        m_lastSelectedState = _val;
        m_lastSelectedState.colors = stateSelectedColors;
    }
    #endregion
    #endregion


    /// <summary>
    /// Creates the new viewable state. Creates a new Stage data Object, "naming" it via the given VisState of the current operation
    /// </summary>
    private ChosenStageData CreateNewViewableState()
    {
        var temp = new ChosenStageData();
        temp.stateName = string.Empty;
        temp.stateInfo = string.Empty;
        temp.myState = m_currentSelectedVisState;
        temp.interactableIndexes = new List<int>();
        temp.chosenIndex = 0;

        switch (m_currentSelectedVisState)
        {
            case VisState.e_Approach:
                m_currStageTransform.approachData.Add(temp);
                break;
            case VisState.e_View:
                m_currStageTransform.viewData.Add(temp);
                break;
            case VisState.e_Reveal:
                m_currStageTransform.revealData.Add(temp);
                break;
            case VisState.e_Resolve:
                m_currStageTransform.resolveData.Add(temp);
                break;
            default:
                break;
        }

        LoadViewableStateToEdit(temp);

        return temp;
    }


    /// <summary>
    /// Creates the oneof each viewable state, this is what occurs when a new "estimation encounter" is created.
    /// </summary>
    private void CreateOneofEachViewableState()
    {
        var approach = new ChosenStageData();
        approach.stateName = "New Approach";
        approach.myState = VisState.e_Approach;
        m_currStageTransform.approachData.Add(approach);

        var view = new ChosenStageData();
        view.stateName = "New View";
        view.myState = VisState.e_View;
        m_currStageTransform.viewData.Add(view);

        var reveal = new ChosenStageData();
        reveal.stateName = "New Reveal";
        reveal.myState = VisState.e_Reveal;
        m_currStageTransform.revealData.Add(reveal);

        var resolve = new ChosenStageData();
        resolve.stateName = "New Resolve";
        resolve.myState = VisState.e_Resolve;
        m_currStageTransform.resolveData.Add(resolve);


        m_currentEditedStage = approach;
    }

    public void CheckNameFieldIsValid(string _value)
    {
        SaveViewableState();
    }

    /// <summary>
    /// Toggles viewable state data and adds data to the current Stage Data
    /// </summary>
    /// <param name="_childIndex">The child index of the current selected object.</param>
    /// <param name="_isOn">If set to <c>true</c> this is wanting to turn on the game object.</param>
    private void ToggleSelectedViewableState(int _childIndex, bool _isOn)
    {
        var interactableChildList = new List<int>();

        if (_isOn)
        {
            m_currentEditedStage.chosenIndex = _childIndex;

            foreach (var button in m_interactablesButtons)
            {
                if (button.IsOn)
                {
                    interactableChildList.Add(m_interactablesButtons.IndexOf(button));
                }
            }

            m_currentEditedStage.interactableIndexes = interactableChildList;
        }
    }

    private void ToggleSelectedViewableState(bool _isOn)
    {
        ToggleSelectedViewableState(m_currentEditedStage.chosenIndex, _isOn);
    }

    /// <summary>
    /// Instantiates the prefab from asset bundle. This handles the loading of the prefab and destruction of the last loaded instance.
    /// </summary>
    /// <param name="_prefabName">The prefab name to load. Takes this from the prefabs store in the bundle.</param>
    private void InstantiatePrefabFromAssetBundle(string _prefabName)
    {
        if (m_stageInstance != null)
        {
            Destroy(m_stageInstance);
        }

        m_stagePrefabToLoad = null;

        Debug.LogFormat("Current Gameobject Attempting to load: {0}.", _prefabName);

        AssetBundleHandler.Instance.LoadObject(_prefabName, delegate (GameObject returnedPrefab)
         {
             m_stagePrefabToLoad = returnedPrefab;
         });

        if (m_stagePrefabToLoad == null)
        {
            Debug.LogErrorFormat("Unable to get prefab for gameobject: {0}", _prefabName);
            return;
        }

        m_stageInstance = Instantiate(m_stagePrefabToLoad, modelViewerParent.transform);

        m_tempStageGameObjects = m_stageInstance.GetComponent<ViewStateSelector>().GetViewableStatesData();

        if (m_tempStageGameObjects == null)
        {
            Debug.LogErrorFormat("Unable to get Viewable States Component on gameobject: {0}.", _prefabName);
        }
    }


    /// <summary>
    /// Binaries the save campaign data. Saves the campaign data directly to the filepath given.
    /// Also uploads the saved campaign data to the users specific database.
    /// </summary>
    /// <param name="_filePath">The file path of where to save the data.</param>
    /// <param name="_fileName">The file name to use, to find the data again in future.</param>
    public void BinarySaveCampaignData(string _filePath, string _fileName)
    {
        var campaignBytes = m_campaignList.ConvertAll(_campaign => _campaign.ToByteArray());

        var temp = new byte[sizeof(int) * 2 + campaignBytes.Sum(_bytes => sizeof(int) + _bytes.Length)];

        var byteWrap = new ByteWrap(temp);


        byteWrap.SetSInt(saveVersionDate);
        byteWrap.SetSInt(m_campaignList.Count);

        for (var i = 0; i < m_campaignList.Count; i++)
        {
            byteWrap.JoinByteArray(campaignBytes[i]);
        }

        var returnTemp = new byte[byteWrap.CurrentIndex()];

        for (var i = 0; i < byteWrap.CurrentIndex(); i++)
        {
            returnTemp[i] = temp[i];
        }

        CoreFileIO.SaveBinaryFile(_filePath, _fileName, returnTemp);

        if (isCampaignUploading == false)
        {
            var guidFileName = string.Format("{0}.bin", DateTime.Now.Ticks);
            guidFileName = "CampaignCreation/" + guidFileName;
            CoreFileIO.SaveBinaryFile(_filePath, guidFileName, returnTemp);

            isCampaignUploading = true;
            string uploadPath = "userData/" + FirebaseFriends.user.UserId + "/CampaignData.bin";
            string localPath = Application.persistentDataPath + "/" + guidFileName;
            Debug.Log(uploadPath + " < / > " + localPath);


            uploadBlocker.SetActive(true);
            StartCoroutine(FirebaseFriends.UploadFileToStoragePath(uploadPath, localPath, true, delegate
            {
                isCampaignUploading = false;

                if (!isSessionUploading)
                {
                    uploadBlocker.SetActive(false);
                }
            }));

        }
    }
    /// <summary>
    /// Binaries the save session data. Saves the session information to the filepath given.
    /// </summary>
    /// <param name="_filePath">The file path of where to save the data.</param>
    /// <param name="_fileName">The file name to use, to find the data again in future.</param>
    /// <param name="_sessionToSave">The session to save.</param>
    public void BinarySaveSessionData(string _filePath, string _fileName, Session _sessionToSave)
    {
        if (_sessionToSave == null)
        {
            return;
        }

        var sessionBytes = _sessionToSave.ToByteArray();
        CoreFileIO.SaveBinaryFile(_filePath, _fileName, sessionBytes);

        if (isSessionUploading == false)
        {
            var guidFileName = string.Format("{0}.bin", DateTime.Now.Ticks);
            guidFileName = "SessionFolder/" + guidFileName;
            CoreFileIO.SaveBinaryFile(_filePath, guidFileName, sessionBytes);

            StartCoroutine(FirebaseFriends.SetValueOfDatabase(_sessionToSave.sessionName,
                    new string[]
                    {
                        "users/" + FirebaseFriends.user.UserId + "/CampaignCreation/SessionData/" +
                        _sessionToSave.sessionName + "/sessionName"

                    }, () =>
                    {
                        Debug.LogFormat("CampaignCreation/SessionData: {0} saved to database at {1}",
                            _sessionToSave.sessionName,
                            "users/" + FirebaseFriends.user.UserId + "/CampaignCreation/SessionData/" +
                            _sessionToSave.sessionName);

                        string uploadPath = "userData/" + FirebaseFriends.user.UserId + "/" + _sessionToSave.sessionName + ".bin";
                        string localPath = Application.persistentDataPath + "/" + guidFileName;

                        isSessionUploading = true;

                        uploadBlocker.SetActive(true);

                        PopulateSessionScrollList(sessionScrollRect);


                        StartCoroutine(FirebaseFriends.UploadFileToStoragePath(uploadPath, localPath, true, delegate
                        {
                            Debug.LogFormat("CampaignCreation/SessionData Uploaded to {0} from {1}", uploadPath, localPath);
                            isSessionUploading = false;

                            if (!isCampaignUploading)
                            {
                                uploadBlocker.SetActive(false);
                            }
                        }));

                    }));
        }
    }

    /// <summary>
    /// Binaries the load campaign data. This will overwrite the campaign list, with the loaded list from the binary file.
    /// </summary>
    /// <param name="_filePath">The file path.</param>
    /// <param name="_fileName">The file name.</param>
    /// <param name="_maximumBytesToRead">The maximum bytes to read. NOTE: This should be larger than the expected load.</param>
    public void BinaryLoadCampaignData(string _filePath, string _fileName, int _maximumBytesToRead = 100000)
    {
        var temp = CoreFileIO.ReadBinaryFile(_filePath, _fileName, _maximumBytesToRead);

        var byteWrap = new ByteWrap(temp);

        try { byteWrap.GetSInt(); }
        catch (Exception e)
        {
            // Cache reset because of incompatability of current loaded data with save data
            Debug.LogError("Version Failure Exception, Clearing Data: " + e);
            AssetBundleHandler.Instance.ClearBundleCache(); 
            InitializeNewCampaign();
            return;
        }




        var count = byteWrap.GetSInt();

        m_campaignList.Clear();

        for (var i = 0; i < count; i++)
        {
            var campaign = new CampaignClass(String.Empty, String.Empty);

            campaign.InitilizeFromByteArray(byteWrap.GetByteArray());
            m_campaignList.Add(campaign);

            if (currentCampaign != null)
            {
                if (campaign.timeCreated != 0 && campaign.timeCreated == currentCampaign.timeCreated)
                {
                    currentCampaign = campaign;
                }
                else if (campaign.timeCreated == 0 && string.Equals(campaign.CampaignName, currentCampaign.CampaignName)) {
                    currentCampaign = campaign;
                    currentCampaign.timeCreated = DateTime.Now.Ticks;
                }
            }
        }

    }

    /// <summary>
    /// Binaries the load session data.
    /// </summary>
    /// <returns>The load session data.</returns>
    /// <param name="_filePath">The file path of where to load the info from.</param>
    /// <param name="_fileName">The file name to load the data from.</param>
    /// <param name="_maximumBytesToRead">The maximum bytes to read. NOTE: This should be larger than the expected load.</param>
    public static Session BinaryLoadSessionData(string _filePath, string _fileName, int _maximumBytesToRead = 100000)
    {
        Debug.Log(_filePath);
        var sessionData = CoreFileIO.ReadBinaryFile(_filePath, _fileName, _maximumBytesToRead);

        var temp = new Session();

        temp.InitilizeFromByteArray(sessionData);

        return temp;
    }
    
    public void CheckBeforeCampaignSelect()
    {
        List<Action> actions = new List<Action>();

        actions.Add(() =>
        {
            CleanUp();
            if (CoreFileIO.CheckFileExists(Path.Combine(Application.persistentDataPath,
                "CampaignCreation/CampaignData.bin")))
            {
                BinaryLoadCampaignData(Application.persistentDataPath, "CampaignCreation/CampaignData");
            }
        });
        actions.Add(() => { menuNavigation.ChangeMenu(campaignMenuSelect); });
        actions.Add(() => { PopulateCampaignScrollList(campaignScrollRect); });
        actions.Add(() => { AssetBundleHandler.Instance.UnloadAllLoadedBundles(); });

        SendUnsavedActions(actions);

    }
    
    public void CheckBeforeEditCampaign()
    {
        List<Action> actions = new List<Action>();

        actions.Add(() =>
        {
            if (CoreFileIO.CheckFileExists(Path.Combine(Application.persistentDataPath,
                "CampaignCreation/CampaignData.bin")))
            {
                BinaryLoadCampaignData(Application.persistentDataPath, "CampaignCreation/CampaignData");
            }

            LoadCampaignToEdit();
        });

        SendUnsavedActions(actions);
    }
    
    public void CheckBeforeManageEncounters()
    {
        List<Action> actions = new List<Action>();

        actions.Add(() =>
        {
            if (CoreFileIO.CheckFileExists(Path.Combine(Application.persistentDataPath,
                "CampaignCreation/CampaignData.bin")))
            {
                BinaryLoadCampaignData(Application.persistentDataPath, "CampaignCreation/CampaignData");
            }
        });
        actions.Add(() => { menuNavigation.ChangeMenu(manageEncounterMenu); });
        actions.Add(() => { savedEncountersMenu.SetActive(true); });
        actions.Add(() => { editEncounterMenu.SetActive(false); });
        actions.Add(() => { PopulateStageTransformScrollList(encounterDisplayScroll); });

        SendUnsavedActions(actions);
    }
    
    public void CheckBeforeEditSession(Session _givenSession)
    {
        List<Action> actions = new List<Action>();

        actions.Add(() =>
        {
            if (CoreFileIO.CheckFileExists(Path.Combine(Application.persistentDataPath,
                "CampaignCreation/CampaignData.bin")))
            {
                BinaryLoadCampaignData(Application.persistentDataPath, "CampaignCreation/CampaignData");
            }
        });
        actions.Add(() => { menuNavigation.ChangeMenu(editSessionMenu); });
        actions.Add(() =>
        {
            LoadSessionToEdit(currentCampaign.GetSession(_givenSession));
            PopulateStageTransformScrollList(editSessionScrollRect);
            StartCoroutine(EncounterDragDrop.Instance.PopulateMarkerList(EncounterDragDrop.Instance.gridList));

        });

        SendUnsavedActions(actions);

    }
    
    public void CheckBeforeCreateSession()
    {
        List<Action> actions = new List<Action>();

        actions.Add(() => { menuNavigation.ChangeMenu(editSessionMenu); });
        actions.Add(() =>
        {
            if (CoreFileIO.CheckFileExists(Path.Combine(Application.persistentDataPath,
                "CampaignCreation/CampaignData.bin")))
            {
                BinaryLoadCampaignData(Application.persistentDataPath, "CampaignCreation/CampaignData");
            }

            AddNewSession();

            LoadSessionToEdit(currentSession);
            PopulateStageTransformScrollList(editSessionScrollRect);

            this.sessionUnsaved = true;
            StartCoroutine(EncounterDragDrop.Instance.PopulateMarkerList(EncounterDragDrop.Instance.gridList));
        });

        SendUnsavedActions(actions);
    }

    /// <summary>
    /// Sets a list of actions to do based off of whether there are unsaved changes to the campaign.
    /// </summary>
    /// <param name="_toDo">To do.</param>
    private void SendUnsavedActions(List<Action> _toDo)
    {
        if (this.encounterUnsaved || this.sessionUnsaved || this.campaignUnsaved)
        {
            unsavedChangesHandler.gameObject.SetActive(true);
            unsavedChangesHandler.GiveDiscardActions(_toDo);
        }
        else
        {
            _toDo.ForEach((Action activate) => { activate.Invoke(); });
        }
    }
}
