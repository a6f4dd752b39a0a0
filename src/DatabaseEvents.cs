/*
 * Mirrors two realtime-database lists as a column of selectable buttons: the signed-in user's
 * saved session records and, in beta builds, a shared beta session list. InitialiseEvents
 * subscribes handlers to child events on both references. Each handler updates its cached snapshot
 * list and then calls UpdateSessionList, which rebuilds every button from scratch. Clicking a
 * button stores that session's storage path on AppManager and reveals the choose button. CleanUp
 * detaches the handlers and clears all cached and spawned state, so InitialiseEvents must run
 * again before the list refreshes.
 */
using System.Collections.Generic;
using Evleren.Core;
using Evleren.Core.FirebaseFriends;
using Firebase.Database;
using UnityEngine;
using UnityEngine.UI;

public class DatabaseEvents : MonoBehaviour
{
    public RectTransform content;

    public GameObject listButton;

    public GameObject chooseSessionButton;

    public GameObject checkBlocker;

    [HideInInspector]
    public Button currentSessionDelete;

    [HideInInspector]
    public Button currentSession;

    int buffer = 0;
    DatabaseReference m_playerReference;
    DatabaseReference m_betaReference;

    /// <summary>
    /// Cached snapshots from the realtime database; the add handlers check keys first, so each key
    /// appears at most once per list.
    /// </summary>
    List<DataSnapshot> m_databaseObjects = new List<DataSnapshot>();
    List<DataSnapshot> m_betaDataBaseObjects = new List<DataSnapshot>();
    
    /// <summary>
    /// Buttons currently parented under content; every list change destroys and recreates all of
    /// them.
    /// </summary>
    List<GameObject> spawnedButtons = new List<GameObject>();

    string m_sessionToDelete;

    public Color normal;
    public Color selected;

    /// <summary>
    /// Image of the highlighted session button; at most one is tinted with the selected colour at a
    /// time.
    /// </summary>
    Image m_currentButton;

    public void InitialiseEvents()
    {
        // Detaching from the old references first means events from an earlier subscription stop
        // reaching this component once the new references are wired up.
        if (m_playerReference != null)
        {
            m_playerReference.ChildAdded -= UpdateList;
            m_playerReference.ChildRemoved -= RemoveChildData;
        }

        if(m_betaReference != null)
        {
            m_betaReference.ChildAdded -= UpdateListBeta;
        }

        m_databaseObjects.Clear();
        m_betaDataBaseObjects.Clear();

        // The path is built from the signed-in user's id, so a user must be signed in before this
        // runs.
        m_playerReference = FirebaseFriends.CreateDatabaseReference($"users/{FirebaseFriends.user.UserId}/CampaignCreation/SessionData");
        m_playerReference.ChildAdded += UpdateList;
        m_playerReference.ChildRemoved += RemoveChildData;

        if (AppManager.Instance.isBeta == true)
        {
            m_betaReference = FirebaseFriends.CreateDatabaseReference($"beta/betaSessions");
            m_betaReference.ChildAdded += UpdateListBeta;
        }
    }

    void UpdateList(object sender, ChildChangedEventArgs args)
    {
        if(args.DatabaseError != null)
        {
            Debug.Log(args.DatabaseError.Message);
            return;
        }

        // Find returns null only when no cached snapshot shares the key, so a repeated add event
        // for the same key keeps the first snapshot rather than adding a duplicate.
        if(m_databaseObjects.Find(data => data.Key == args.Snapshot.Key) == null)
            m_databaseObjects.Add(args.Snapshot);

        UpdateSessionList();
    }

    void UpdateListBeta(object sender, ChildChangedEventArgs args)
    {
        if(args.DatabaseError != null)
        {
            Debug.Log(args.DatabaseError.Message);
            return;
        }

        if(m_betaDataBaseObjects.Find(data => data.Key == args.Snapshot.Key) == null)
            m_betaDataBaseObjects.Add(args.Snapshot);

        UpdateSessionList();
    }

    public void RemoveChildData(object sender, ChildChangedEventArgs args)
    {
        if(args.DatabaseError != null)
        {
            Debug.Log(args.DatabaseError.Message);
            return;
        }

        // A removal for a key that isn't cached leaves the list unchanged but still triggers a
        // rebuild.
        var existing = m_databaseObjects.Find(data => data.Key == args.Snapshot.Key);
        if(existing != null)
            m_databaseObjects.Remove(existing);

        UpdateSessionList();
    }

    void UpdateSessionList()
    {
        // Destroying every old button before rebuilding makes removals show up, at the cost of
        // recreating the whole list on each event.
        spawnedButtons.ForEach(obj =>
        {
            Destroy(obj);
        });
        spawnedButtons.Clear();
        
        foreach(var data in m_databaseObjects)
        {
            // The sessionName value serves as both the button label and the file name; a session
            // named Keep for user u1 maps to userData/u1/Keep.bin.
            var sessionName = data.Child("sessionName").Value.ToString();

            var sessionPath = $"userData/{FirebaseFriends.user.UserId}/{sessionName}.bin";

            CreateSessionButton(sessionPath, sessionName);
        }

        if(AppManager.Instance.isBeta == true)
        {
            foreach(var data in m_betaDataBaseObjects)
            {
                var sessionName = data.Child("sessionName").Value.ToString();

                // Beta sessions use the record's key as their folder, so key k1 with name Keep
                // maps to beta/k1/Keep.bin.
                var sessionPath = $"beta/{data.Key}/{sessionName}.bin";

                CreateSessionButton(sessionPath, sessionName);
            }
        }

        // Destroy only takes effect at the end of the frame, so an immediate measurement could
        // still count the removed buttons; the resize is therefore requested with a short delay.
        content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
    }

    void CreateSessionButton(string _sessionPath, string _sessionName)
    {
        var sessionButton = Instantiate(listButton, content);

        var button = sessionButton.GetComponent<Button>();
        var text = button.GetComponentInChildren<Text>();
        text.text = _sessionName;

        // Each listener captures its own path and button instance, so clicking any button selects
        // exactly that session.
        button.onClick.AddListener(() =>
        {
            AppManager.Instance.sessionFirebasePath = _sessionPath;

            chooseSessionButton.SetActive(true);  

            // After a rebuild this may reference a destroyed button; Unity's overloaded null check
            // treats destroyed objects as null, so the reset is skipped in that case.
            if(m_currentButton != null)
            {
                m_currentButton.color = normal;
            }

            m_currentButton = sessionButton.GetComponent<Image>();
            m_currentButton.color = selected;
        });

        spawnedButtons.Add(sessionButton);
    }

    /// <summary>Hosts the selected session (the choose button): GMData unpacks it, then starts hosting.</summary>
    public void ChooseSession() => Evleren.Ardent.Data.GMData.Instance.StartCoroutine(Evleren.Ardent.Data.GMData.Instance.InitSessionData());

    public void CleanUp()
    {
        if (m_playerReference != null)
        {
            m_playerReference.ChildAdded -= UpdateList;
            m_playerReference.ChildRemoved -= RemoveChildData;
        }

        if(m_betaReference != null)
        {
            m_betaReference.ChildAdded -= UpdateListBeta;
        }

        spawnedButtons.ForEach(obj =>
        {
            Destroy(obj);
        });
        spawnedButtons.Clear();

        m_databaseObjects.Clear();
        m_betaDataBaseObjects.Clear();
        
        m_playerReference = null;
        m_betaReference = null;
    }
}
