/*
 * Drives the character UI with two button lists. One lists the player's own characters and
 * highlights the one stored in AppManager. The other lists the classes in tempAvailableChars
 * inside the creator window. Clicking a button records that choice and rebuilds its list, so only
 * the chosen entry gets selectedColor. FinaliseCreation builds a PlayerCharacter from the chosen
 * class and the typed name, makes it the app-wide selection and closes the window, which clears
 * the inputs and redraws the owned list. The component registers itself with AppManager for its
 * lifetime.
 */
using System.Collections.Generic;
using UnityEngine;
using Evleren.Core;
using UnityEngine.UI;

public class CharacterCreator : MonoBehaviour
{
    public GameObject characterButtonPrefab;
    public GameObject characterCreatorWindow;

    public ScrollRect availableCharactersScrollRect;
    public Color normalColour;
    public Color selectedColor;

    public ScrollRect characterModelsScrollRect;
    public InputField givenCharName;

    public List<AvailableClasses> tempAvailableChars = new List<AvailableClasses>();
    public List<PlayerCharacter> presetCharacters = new List<PlayerCharacter>();

    //TEMP
    private List<PlayerCharacter> usersCharacters = new List<PlayerCharacter>();

    /// <summary>
    /// Class picked in the creator window; it is null until a class button is clicked and is reset
    /// on close, and FinaliseCreation stops while it is null.
    /// </summary>
    AvailableClasses m_currentSelectedCharacter;


    private List<GameObject> m_createdCharactersButtons = new List<GameObject>();
    private List<GameObject> m_databaseCharactersButtons = new List<GameObject>();

    public void Awake()
    {
        // Registers before populating, and OnDestroy clears the reference so AppManager does not
        // hold a destroyed creator.
        AppManager.Instance.charCreator = this;
        if (AppManager.Instance.isBeta)
        {
            // In beta the preset characters are copied into the owned list before the first
            // population, so they show as buttons at once.
            usersCharacters.AddRange(presetCharacters);
        }
        PopulateCreatedCharacters();
    }

    public void OnDestroy()
    {
        AppManager.Instance.charCreator = null;
    }

    public void OpenCharacterCreatorWindow()
    {
        characterCreatorWindow.SetActive(true);
        PopulateAvailableClasses();
    }

    public void PopulateCreatedCharacters()
    {
        // Old buttons are destroyed before rebuilding; otherwise every click would append a
        // duplicate set to the scroll content.
        foreach (GameObject g in m_createdCharactersButtons)
        {
            Destroy(g);
        }
        m_createdCharactersButtons.Clear();

        foreach (PlayerCharacter chars in usersCharacters)
        {
            Button b = Instantiate(characterButtonPrefab, availableCharactersScrollRect.content.transform).GetComponent<Button>();
            b.GetComponentInChildren<Text>().text = chars.characterName;
            // This is a reference comparison, so only the exact instance held by AppManager is
            // highlighted, not another character with the same name.
            if (AppManager.Instance.mySelectedChar == chars)
            {
                b.image.color = selectedColor;
            }
            // Each foreach iteration has its own chars variable, so every listener captures its
            // own character rather than the last one.
            b.onClick.AddListener(() =>
            {
                AppManager.Instance.mySelectedChar = chars;
                PopulateCreatedCharacters();
            });
            m_createdCharactersButtons.Add(b.gameObject);
        }

        availableCharactersScrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
    }

    public void PopulateAvailableClasses()
    {
        foreach (GameObject g in m_databaseCharactersButtons)
        {
            Destroy(g);
        }
        m_databaseCharactersButtons.Clear();

        foreach (AvailableClasses classes in tempAvailableChars)
        {
            Button b = Instantiate(characterButtonPrefab, characterModelsScrollRect.content).GetComponent<Button>();
            b.GetComponentInChildren<Text>().text = classes.charName;
            if (m_currentSelectedCharacter == classes)
            {
                b.image.color = selectedColor;
            }
            b.onClick.AddListener(() =>
            {
                m_currentSelectedCharacter = classes;
                PopulateAvailableClasses();
            });
            m_databaseCharactersButtons.Add(b.gameObject);
        }

        characterModelsScrollRect.content.GetComponent<SetContentSize>().ResizeDelay(0.1f);
    }

    public void FinaliseCreation()
    {
        // Both checks only log and return, which leaves the window open and the typed name and
        // chosen class in place.
        if (m_currentSelectedCharacter == null)
        {
            Debug.LogError("No selected Character");
            return;
        }

        if (string.IsNullOrEmpty(givenCharName.text))
        {
            Debug.LogError("No Name Given");
            return;
        }

        // iconName stays null here, and the chosen class supplies the prefab and bundle names.
        PlayerCharacter c = new PlayerCharacter()
        {
            characterName = givenCharName.text,
            prefabName = m_currentSelectedCharacter.characterPrefab,
            assetBundleName = m_currentSelectedCharacter.assetBundle
        };

        // The new character exists only in this component's in-memory list.
        usersCharacters.Add(c);
        AppManager.Instance.mySelectedChar = c;
        CloseCharCreateWindow();
    }

    public void CloseCharCreateWindow()
    {
        // Clearing the name and class makes the next opening start blank, and rebuilding the owned
        // list shows a newly created character as selected.
        givenCharName.text = string.Empty;
        m_currentSelectedCharacter = null;
        characterCreatorWindow.SetActive(false);
        PopulateCreatedCharacters();
    }
}

[System.Serializable]
public class PlayerCharacter
{
    public string characterName;
    public string iconName;
    public string assetBundleName;
    public string prefabName;
}

[System.Serializable]
public class AvailableClasses
{
    public string charName;
    public string characterPrefab;
    public string assetBundle;
}
