using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public class EncounterDragDrop : MonoBehaviour
{
	public static EncounterDragDrop Instance;

	public CampaignManager campaignManager;
	public ReorderableList gridList;
	public GameObject markerScanner;

    public GameObject buttonPrefab;
    public GameObject imageTargetPrefab;
    public ScrollRect dataSetList;
    public ScrollRect imageTargetList;

    List<GameObject> m_assignedMarkerButtons = new List<GameObject>();
    List<Button> m_dataSetButtons = new List<Button>();
    List<GameObject> m_imageTargetButtons = new List<GameObject>();

    string m_selectedDataSetName;

    Session.StageTransform m_stageTransToChange;

	void Start()
	{
		//Ensure only one instance exists at any time
		if (Instance)
			DestroyImmediate(gameObject);
		else
		{
			Instance = this;
		}
	}

    //Resizes the element dragged to be the same size as it's original spawn. Mainly used so we can have them a set size in the hierarchy
	public void ResizeElementToBase(ReorderableList.ReorderableListEventStruct _eventStruct)
	{
		Debug.Log("Resizing");
		_eventStruct.DroppedObject.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);
	}

    //We've picked up an element to drag over whereby it will be used to edit a scene's stage transforms
	public void AssignMarkerStart(ReorderableList.ReorderableListEventStruct _eventStruct)
	{
		Debug.Log("Started");
		//Find the index of the stage trans we will be changing
		int index = campaignManager.stageTransformScrollList.IndexOf(_eventStruct.SourceObject.GetComponent<Button>());

		//Assign it to the temporary variable
		m_stageTransToChange = campaignManager.stageTransforms[index];
        
		//Set up the content holder
        dataSetList.transform.parent.gameObject.SetActive(true);
        PopulateDataSetList(dataSetList);

        //Destroy the dragged object
        Destroy(_eventStruct.DroppedObject);
	}

    //We've dropped an element onto a target - the values are then put over to our session
	public void AssignMarkerFinish(string _imageTarget)
	{
		Debug.LogFormat("Attempting to Add image target: {0}", _imageTarget);

		//If our current session doesnt already contain a marker stage that uses this marker
		if (!campaignManager.currentSession.GetStageTransforms().ContainsKey(_imageTarget))
		{
            m_stageTransToChange.imageTargetName = _imageTarget;
            m_stageTransToChange.datasetName = m_selectedDataSetName;

            Debug.Log(m_stageTransToChange.imageTargetName);

            string prefabName = Path.GetFileNameWithoutExtension(m_stageTransToChange.prefabUsed);
            string parsedDS = Path.GetFileNameWithoutExtension(m_stageTransToChange.datasetName);

            m_stageTransToChange.prefabUsed = prefabName;
            m_stageTransToChange.datasetName = parsedDS;

			campaignManager.currentSession.CreateStage(_imageTarget, m_stageTransToChange);
            imageTargetList.transform.parent.gameObject.SetActive(false);

            StartCoroutine(PopulateMarkerList(gridList));

            campaignManager.sessionUnsaved = true;
			m_stageTransToChange = null;
		}
		else
		{
			Debug.Log("Marker already used for this session");
		}
	}

    //We've cancelled the drag of an object
	public void CancelMarkerAssign()
	{
        StartCoroutine(PopulateMarkerList(gridList));
    }

    /// <summary>
    /// This coroutine populates the marker scroll list. It accesses the scene's stage transform list, and trys to find the prefab the marker is used for.
    /// It will then create a button with that image on it, which when clicked with remove said marker
    /// </summary>
    public IEnumerator PopulateMarkerList(ReorderableList _list)
    {
        //Clear data
        foreach (GameObject butt in m_assignedMarkerButtons)
        {
            Destroy(butt.gameObject);
        }
        m_assignedMarkerButtons.Clear();
        //For each stage transform in the current session, set it up
        foreach (Session.StageTransform stageTrans in campaignManager.currentSession.GetStageTransforms().Values)
        {
            // Download Target Database
            bool isDownloading = true;
            DownloadAsset.Instance.DownloadGetDatabase(stageTrans.datasetName, () => {

                Debug.Log("Initialised");
                isDownloading = false;

            }, () => {

                //Try to use the last usable scene, return to scene selection.
                campaignManager.menuNavigation.ChangeMenu(campaignManager.campaignMenuSelect);

            });
            yield return new WaitWhile(() => isDownloading == true);

            //Uses the most recently loaded bundle
            int assetBundleCount = AssetBundleHandler.Instance.loadedAssetBundles.Count;

            AssetBundle dataSetBundle = AssetBundleHandler.Instance.loadedAssetBundles[assetBundleCount - 1];

            Debug.LogFormat("Image target name is: {0}", stageTrans.imageTargetName);
            //Try to get the object from said bundle
            GameObject cachedObject = AssetBundleHandler.Instance.LoadObject(dataSetBundle, stageTrans.imageTargetName) as GameObject;
          
            if (cachedObject == null)
            {
                Debug.LogWarningFormat("Could not load dataset image. Attempted Name: {0}.",stageTrans.imageTargetName);
                continue;
            }

            //Find the image target sprite stored in the image target prefab
            Sprite imageTargetSprite = cachedObject.GetComponent<SpriteRenderer>().sprite;
            //Instantiate the button that will hold our image targets
            GameObject stageTransButton = Instantiate(imageTargetPrefab, _list.Content);
            //Assign the image
            stageTransButton.GetComponent<Image>().sprite = imageTargetSprite;
            //Rename for redundancy
            stageTransButton.name = imageTargetSprite.name;
            //Find the on click of the button, we're gonna have it so that by clicking on this it will remove
            //the reference of it from the scene, allowing for multiple updates to the scene
            Button butt = stageTransButton.GetComponent<Button>();
            butt.onClick.AddListener(() => {
                //Remove the stage trans with the imageTarget name as to ensure that the same imagetarget isn't used in the same scene
                campaignManager.currentSession.GetStageTransforms().Remove(stageTrans.imageTargetName);
                //Reset the variable
                stageTrans.imageTargetName = string.Empty;
                //Update this UI
                StartCoroutine(PopulateMarkerList(_list));
                //Allow saving
                campaignManager.sessionUnsaved = true;
            });
            //Cache for deletion
            m_assignedMarkerButtons.Add(stageTransButton);
        }

        // Update the session selection list
        campaignManager.PopulateStageTransformScrollList(campaignManager.editSessionScrollRect);
        _list.Content.GetComponent<SetContentSize>().ResizeDelay(0.1f); // Update scroll display
    }

    public void PopulateDataSetList(ScrollRect _list)
    {
        foreach (Button b in m_dataSetButtons)
        {
            Destroy(b.gameObject);
        }
        m_dataSetButtons.Clear();

        //For every dataset set up in campaign
        foreach (string dataSetName in campaignManager.datasetImageBundles)
        {
            Button dataSetButton = Instantiate(buttonPrefab, _list.content).GetComponent<Button>();
            dataSetButton.GetComponentInChildren<Text>().text = dataSetName;
            m_dataSetButtons.Add(dataSetButton);

            dataSetButton.onClick.AddListener(() => {
                m_selectedDataSetName = dataSetName;
            });

            dataSetButton.onClick.AddListener(() => {
                DownloadAsset.Instance.DownloadGetDatabase(dataSetName, () => {

                    Debug.Log("Initialised");
                    PopulateImageTargetList(imageTargetList);
                    imageTargetList.transform.parent.gameObject.SetActive(true);
                    dataSetList.transform.parent.gameObject.SetActive(false);

                }, () => {

                    //Try to use the last usable scene, return to scene selection.
                    campaignManager.menuNavigation.ChangeMenu(campaignManager.campaignMenuSelect);

                });
            });
        }
        _list.content.GetComponent<SetContentSize>().ResizeDelay(0.1f); // Update scroll display
    }

    public void PopulateImageTargetList(ScrollRect _list)
    {
        //Clear data
        foreach (GameObject butt in m_imageTargetButtons)
        {
            Destroy(butt.gameObject);
        }
        m_imageTargetButtons.Clear();

        int assetBundleCount = AssetBundleHandler.Instance.loadedAssetBundles.Count;

        AssetBundle dataSetBundle = AssetBundleHandler.Instance.loadedAssetBundles[assetBundleCount - 1];

        foreach (var asset in dataSetBundle.GetAllAssetNames())
        {
            GameObject cachedObject = AssetBundleHandler.Instance.LoadObject(dataSetBundle, asset) as GameObject;

            Sprite imageTargetSprite = cachedObject.GetComponent<SpriteRenderer>().sprite;

            //If the scene already has this specific image target in it, we will not instantiate it
            if (campaignManager.currentSession.GetStageTransforms().ContainsKey(imageTargetSprite.name))
            {
                continue;
            }
            
            if (asset.Contains("Party", System.StringComparison.CurrentCultureIgnoreCase)
               || asset.Contains("Pack", System.StringComparison.CurrentCultureIgnoreCase)
               || asset.Contains("Loot", System.StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }

            GameObject stageTransButton = Instantiate(imageTargetPrefab, _list.content);
            stageTransButton.GetComponent<Image>().sprite = imageTargetSprite;
            //Rename for redundancy
            stageTransButton.name = imageTargetSprite.name;

            stageTransButton.GetComponent<Button>().onClick.AddListener(() => AssignMarkerFinish(imageTargetSprite.name));
            m_imageTargetButtons.Add(stageTransButton);
        }
        _list.content.GetComponent<SetContentSize>().ResizeDelay(0.1f); // Update scroll display
    }
}
