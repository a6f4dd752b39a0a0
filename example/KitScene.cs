// Scene 4 "CreationKit": campaigns, sessions, encounters (stage prefabs with viewable states and tags) and the session's
// markers. CampaignManager drives the menus; EncounterDragDrop assigns encounters to image targets by dragging.
using Evleren.Core.Utils;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace Example
{
    /// <summary>Builds the creation kit scene.</summary>
    public static class KitScene
    {
        /// <summary>The sheets document shipped in Content/sheets/ardent-kit (tabs: 0 asset list, 1 default tags, 2 image-target bundles).</summary>
        const string Sheet = "https://docs.google.com/spreadsheets/d/ardent-kit/edit#gid=";

        /// <summary>Creates the kit canvas; the menus CampaignManager opens start inactive.</summary>
        public static void Build()
        {
            // The kit builds its own Canvas on a RectTransform object, and every menu below is
            // parented under it.
            GameObject canvas = new GameObject("KitCanvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            Transform root = canvas.transform;
            // MenuNavigation and the asset-list SheetsDownloader are added to the same object as
            // CampaignManager and assigned to its fields.
            CampaignManager kit = Ui.Make<CampaignManager>("CampaignManager", root);
            kit.menuNavigation = kit.gameObject.AddComponent<MenuNavigation>();
            kit.assetListDownloader = kit.gameObject.AddComponent<SheetsDownloader>();
            // Links are the Sheet prefix plus a tab number, so "Asset List" becomes
            // "...edit#gid=0". Only that tab is queued in the downloader's sheetList; the tag and
            // image-target docs are just stored on the kit.
            kit.assetListDownloader.sheetList.Add(new DocData { sheetName = "Asset List", link = Sheet + "0" });
            kit.defaultTagDoc = new DocData { sheetName = "Default Tags", link = Sheet + "1" };
            kit.imageTargetDoc = new DocData { sheetName = "Image Target Bundles", link = Sheet + "2" };
            // The Button's target graphic is the Image added alongside it, so the ColorBlock tints
            // that image. OnHover and a "Text" label complete the template.
            kit.creationKitButton = Ui.Template("KitButton", _b =>
            {
                _b.AddComponent<Button>().image = _b.AddComponent<Image>();
                _b.AddComponent<OnHover>();
                Ui.Label("Text", _b.transform);
            });
            kit.creationKitToggle = Ui.Template("KitToggle", _t =>
            {
                _t.AddComponent<ExtensionsToggle>();
                Ui.Label("Text", _t.transform);
            });
            // Colors sets normal, highlighted and pressed to one colour and disabled to grey. For
            // example, stateSelectedColors stays amber whether the button is hovered or pressed.
            kit.miscColor = Colors(new Color(0.8f, 0.9f, 1f));
            kit.oldStateColors = Colors(Color.white);
            kit.stateSelectedColors = Colors(new Color(1f, 0.8f, 0.2f));
            kit.oldAVRRCColor = Color.white;
            kit.selectedAVRRColor = new Color(1f, 0.8f, 0.2f);

            // Always shown once a campaign is picked: its sessions and the ways to the other menus.
            GameObject main = kit.creationKitMain = kit.mainParentMenu = Ui.Panel("KitMain", root);
            Ui.Label("SessionsTitle", main.transform, "Sessions:");
            kit.sessionScrollRect = Ui.SizedScroll("SessionList", main.transform);
            // Each way out of the main menu goes through a CheckBefore method rather than opening
            // its menu directly.
            Ui.Btn("Edit Campaign", main.transform, kit.CheckBeforeEditCampaign);
            Ui.Btn("Manage Encounters", main.transform, kit.CheckBeforeManageEncounters);
            Ui.Btn("Campaigns", main.transform, kit.CheckBeforeCampaignSelect);
            Ui.Btn("Exit To Menu", main.transform, kit.ExitToMenu);

            GameObject select = kit.campaignMenuSelect = Ui.Panel("CampaignSelect", root, false);
            Ui.Label("Title", select.transform, "Choose a campaign, or name a new one:");
            kit.newCampaignName = Ui.Field("NewCampaignName", select.transform);
            kit.newCampaignDescription = Ui.Field("NewCampaignDescription", select.transform);
            kit.campaignScrollRect = Ui.SizedScroll("CampaignList", select.transform);

            GameObject campaign = kit.editCampaignMenu = Ui.Panel("EditCampaign", root, false);
            kit.editCampaignName = Ui.Field("EditCampaignName", campaign.transform);
            kit.editCampaignDescription = Ui.Field("EditCampaignDescription", campaign.transform);
            kit.saveCampaign = Ui.Btn("Save Campaign", campaign.transform, kit.EditCampaign);
            // After DeleteCampaign the user is sent straight to campaign selection through
            // CheckBeforeCampaignSelect.
            Ui.Btn("Delete Campaign", campaign.transform, () => { kit.DeleteCampaign(); kit.CheckBeforeCampaignSelect(); });

            // Not opened by the scripts; kept for the fields that name it.
            GameObject create = kit.createSessionMenu = Ui.Panel("CreateSession", root, false);
            kit.newSessionName = Ui.Field("NewSessionName", create.transform);
            kit.newSessionDescription = Ui.Field("NewSessionDescription", create.transform);
            kit.newSessionScrollRect = Ui.SizedScroll("NewSessionEncounters", create.transform);

            // SessionMenu and EncounterMenus build their own subtrees and return the root panel
            // the kit should toggle.
            kit.editSessionMenu = SessionMenu(kit, root);
            kit.manageEncounterMenu = EncounterMenus(kit, root);

            // Unlike the GM viewer, this one moves its own object (objectToMove is the viewer
            // itself), and it limits the Y rotation to between 0 and 80.
            GameObject viewer = kit.modelViewerParent = new GameObject("ModelViewer");
            viewer.transform.SetParent(root, false);
            RotateModelViewer rotate = viewer.AddComponent<RotateModelViewer>();
            rotate.objectToMove = viewer;
            rotate.cameraRotateObject = new GameObject("CameraPivot");
            rotate.cameraRotateObject.transform.SetParent(viewer.transform, false);
            rotate.modelViewCam = new GameObject("ModelCamera").AddComponent<Camera>();
            rotate.modelViewCam.transform.SetParent(rotate.cameraRotateObject.transform, false);
            rotate.minYRotation = 0f;
            rotate.maxYRotation = 80f;

            // The blocker starts hidden and shows only the "Uploading..." text.
            kit.uploadBlocker = Ui.Panel("UploadBlocker", root, false);
            Ui.Label("Text", kit.uploadBlocker.transform, "Uploading...");
            // The unsaved-changes screen starts inactive and links back to the kit. Its Discard
            // and Cancel buttons are created here with no handlers.
            UnsavedChangesScreen unsaved = kit.unsavedChangesHandler = Ui.Make<UnsavedChangesScreen>("UnsavedChanges", root);
            unsaved.gameObject.SetActive(false);
            unsaved.campaignManager = kit;
            Ui.Label("Text", unsaved.transform, "You have unsaved changes.");
            unsaved.discardButton = Ui.Btn("Discard", unsaved.transform);
            unsaved.cancelButton = Ui.Btn("Cancel", unsaved.transform);
        }

        /// <summary>The session editor: name, description, the campaign's encounters to drag onto the marker grid, the dataset and target pickers.</summary>
        static GameObject SessionMenu(CampaignManager _kit, Transform _root)
        {
            GameObject menu = Ui.Panel("EditSession", _root, false);
            Transform t = menu.transform;
            _kit.editSessionName = Ui.Field("EditSessionName", t);
            _kit.editSessionDescription = Ui.Field("EditSessionDescription", t);
            _kit.saveSession = Ui.Btn("Save Session", t, _kit.EditSession);
            // Removing a session also hides the session editor.
            Ui.Btn("Remove Session", t, () => { _kit.RemoveSession(); menu.SetActive(false); });

            // On an active object: its Start sets Instance, which the session menu uses as it opens.
            EncounterDragDrop drag = Ui.Make<EncounterDragDrop>("EncounterDragDrop", _root);
            drag.campaignManager = _kit;
            Ui.Label("EncountersTitle", t, "Drag an encounter onto the markers:");
            _kit.editSessionScrollRect = Ui.SizedScroll("SessionEncounters", t);
            // The encounter list is a drag source only. Dragging clones the item so the list keeps
            // it, nothing can be dropped back onto it, and a cancelled drag calls
            // CancelMarkerAssign.
            ReorderableList from = _kit.editSessionScrollRect.gameObject.AddComponent<ReorderableList>();
            from.Content = _kit.editSessionScrollRect.content;
            from.CloneDraggedObject = true;
            from.IsDropable = false;
            from.OnElementDragCancelled.AddListener(_e => drag.CancelMarkerAssign());
            Ui.Label("MarkersTitle", t, "Markers (tap one to remove it):");
            // The marker grid takes drops but its items can't be dragged out. Each added element
            // is resized first, then passed to AssignMarkerStart, in the order the listeners are
            // added.
            ReorderableList grid = drag.gridList = Ui.Make<ReorderableList>("MarkerGrid", t);
            // The panel's transform is cast to RectTransform. If it were a plain Transform, the
            // cast would throw InvalidCastException.
            grid.Content = (RectTransform)Ui.Panel("Content", grid.transform).transform;
            grid.Content.gameObject.AddComponent<SetContentSize>();
            grid.IsDraggable = false;
            grid.OnElementAdded.AddListener(drag.ResizeElementToBase);
            grid.OnElementAdded.AddListener(drag.AssignMarkerStart);

            drag.markerScanner = Ui.Panel("MarkerScanner", t, false);
            drag.buttonPrefab = Ui.ButtonTemplate("DataSet");
            // An image-target entry is a Button whose target graphic is its own Image, with no
            // label.
            drag.imageTargetPrefab = Ui.Template("ImageTarget", _b => _b.AddComponent<Button>().image = _b.AddComponent<Image>());
            GameObject sets = Ui.Panel("DataSetPicker", t, false);
            Ui.Label("Title", sets.transform, "Choose a marker set:");
            drag.dataSetList = Ui.SizedScroll("DataSetList", sets.transform);
            GameObject targets = Ui.Panel("ImageTargetPicker", t, false);
            Ui.Label("Title", targets.transform, "Choose a marker:");
            drag.imageTargetList = Ui.SizedScroll("ImageTargetList", targets.transform);
            return menu;
        }

        /// <summary>The encounter menus: saved encounters with details, bundle and prefab pickers, and the encounter editor.</summary>
        static GameObject EncounterMenus(CampaignManager _kit, Transform _root)
        {
            GameObject menu = Ui.Panel("ManageEncounters", _root, false);
            // SavedEncounters is the only panel shown when the menu opens; the asset, prefab, scan
            // and edit panels start hidden.
            GameObject saved = _kit.savedEncountersMenu = Ui.Panel("SavedEncounters", menu.transform);
            _kit.encounterDisplayScroll = Ui.SizedScroll("EncounterList", saved.transform);
            // The details label sits inside the content of a scroll view that has no field of its
            // own.
            _kit.encounterDetails = Ui.Label("EncounterDetails", Ui.SizedScroll("EncounterDetailsScroll", saved.transform).content);
            GameObject asset = _kit.selectAssetMenu = Ui.Panel("SelectAsset", menu.transform, false);
            Ui.Label("Title", asset.transform, "Choose a stage bundle:");
            _kit.assetScrollRect = Ui.SizedScroll("AssetList", asset.transform);
            GameObject prefab = _kit.selectPrefabMenu = Ui.Panel("SelectPrefab", menu.transform, false);
            Ui.Label("Title", prefab.transform, "Choose a stage:");
            _kit.prefabScrollRect = Ui.SizedScroll("PrefabList", prefab.transform);
            _kit.ScanMenu = Ui.Panel("ScanMenu", menu.transform, false);

            GameObject edit = _kit.editEncounterMenu = Ui.Panel("EditEncounter", menu.transform, false);
            Transform t = edit.transform;
            _kit.manageStageTransformName = Ui.Field("EncounterName", t);
            _kit.saveEncounter = Ui.Btn("Save Encounter", t, _kit.EditStageTransform);
            // Deleting removes the stage transform from the encounter list and saves the campaign
            // data at once, with no separate save step.
            Ui.Btn("Delete Encounter", t, () =>
            {
                _kit.RemoveStageTransform(_kit.encounterDisplayScroll);
                _kit.SaveCampaignData();
            });
            Transform states = Ui.Panel("VisStates", t).transform;
            // The index passed to SetCurrentEditState follows this array: 0 Approach, 1 View, 2
            // Reveal, 3 Resolve.
            string[] names = { "Approach", "View", "Reveal", "Resolve" };
            for (int i = 0; i < names.Length; i++)
            {
                // The iteration's index is copied, because a closure over i would see 4 after the
                // loop for every button.
                int state = i;
                Button b = Ui.Btn(names[i], states);
                // One click sets the edit state, highlights this button, then refreshes the tag
                // list and the model viewer, in that order.
                b.onClick.AddListener(() =>
                {
                    _kit.SetCurrentEditState(state);
                    _kit.SelectLastPressedAVRRButton(b);
                    _kit.UpdateAvailableTagList();
                    _kit.UpdateModelViewer();
                });
                // Only the Approach button is kept on the kit; the other three are reachable only
                // through their click handlers.
                if (i == 0)
                {
                    _kit.approachButton = b;
                }
            }
            Ui.Label("StatesTitle", t, "States:");
            _kit.viewableStateContents = Ui.SizedScroll("SavedStates", t);
            Ui.Label("StageTitle", t, "Shows:");
            _kit.viewableStageScrollRect = Ui.SizedScroll("StateObjects", t);
            // A toggle group on the content holds whatever state-object toggles are placed there.
            _kit.viewableStageScrollRect.content.gameObject.AddComponent<ExtensionsToggleGroup>();
            Ui.Label("InteractablesTitle", t, "Interactables:");
            _kit.interactableScrollRect = Ui.SizedScroll("Interactables", t);
            InputField name = _kit.stateNameField = Ui.Field("StateName", t);
            InputField info = _kit.stateInfoField = Ui.Field("StateInfo", t);
            // The handlers ignore the new string and pass the field itself, so the kit reads the
            // text from the field.
            info.onValueChanged.AddListener(_s => _kit.SetCurrentStageDataText(info));
            InputField rotation = _kit.stateRotationField = Ui.Field("StateRotation", t);
            rotation.onValueChanged.AddListener(_s => _kit.SetCurrentStageDataRotation(rotation));
            _kit.showModelButton = Ui.Btn("Show Model", t, _kit.UpdateModelViewer);
            _kit.deleteStateButton = Ui.Btn("Delete State", t, _kit.RemoveViewableState);
            Ui.Label("TagsTitle", t, "State tags:");
            _kit.tagFilterScroll = Ui.SizedScroll("StateTags", t);

            // A stage tag group: its name less "Edit" is the tag type (AddStageTransformTag).
            GameObject group = Ui.Panel("LocationEdit", t);
            InputField tag = Ui.Field("AddTagInputField", group.transform);
            ScrollRect tags = Ui.Scroll("LocationTags", group.transform);
            // The refresh uses "Location", which must match the group's name "LocationEdit" with
            // "Edit" removed for the added tag to show.
            Ui.Btn("Add Tag", group.transform, () =>
            {
                _kit.AddStageTransformTag(group);
                _kit.PopulateTagScrollList(tags, "Location");
            });
            return menu;
        }

        static ColorBlock Colors(Color _normal)
        {
            return new ColorBlock { normalColor = _normal, highlightedColor = _normal, pressedColor = _normal, disabledColor = new Color(0.5f, 0.5f, 0.5f) };
        }
    }
}
