// Scene 3 "GMControl": the GM's control screen (stages, states, tag filters, party, sending) and the GM's AR view.
using System.Collections.Generic;
using Evleren.Ardent.Data;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>Builds the GM's control screen.</summary>
    public static class GMScene
    {
        /// <summary>
        /// The four AVRR steps. Panels, state dropdowns and buttons are made in this order, so
        /// drops[0..3] and gmPanels[3] rely on it.
        /// </summary>
        static readonly string[] s_avrr = { "Approach", "View", "Reveal", "Resolve" };

        /// <summary>Creates the scene's root objects.</summary>
        public static void Build()
        {
            // A null parent makes GMControl a root object. GMUIManager sits on it, and every
            // button below calls into it.
            Transform root = Ui.Panel("GMControl", null).transform;
            GMUIManager gm = root.gameObject.AddComponent<GMUIManager>();
            gm.selectedColor = new Color(1f, 0.8f, 0.2f);
            gm.normalColor = Color.white;
            gm.stateSelectButton = Ui.ButtonTemplate("State");
            gm.characterInfoPrefab = Ui.ButtonTemplate("Player");
            gm.tagSelectToggle = Ui.Template("Tag", _t =>
            {
                _t.AddComponent<Toggle>();
                Ui.Label("Text", _t.transform);
            });

            // The control screen.
            Transform ui = Ui.Panel("GMUI", root).transform;
            gm.gMUI = ui.gameObject;
            gm.welcomeText = Ui.Label("SessionName", ui);
            gm.markerDisplay = Ui.Img("MarkerImage", ui);
            gm.stageSelectDropdown = Ui.Drop("Stages", ui);
            FillDropdownData stages = gm.stageSelectDropdown.gameObject.AddComponent<FillDropdownData>();
            stages.drop = gm.stageSelectDropdown;
            Text stateText = Ui.Label("StateText", ui);
            // One shared state text starts hidden. ShowState, the stage listener and the State
            // Info button all write into it through DisplayStateText.
            stateText.gameObject.SetActive(false);

            Transform bar = Ui.Panel("AVRR", ui).transform;
            List<FillDropdownData> drops = new List<FillDropdownData>();
            for (int i = 0; i < s_avrr.Length; i++)
            {
                // A C# for loop shares one i across iterations, so a lambda that captured i would
                // see 4 after the loop and call EnableMenuElement(4) for every button. The copy
                // pins each button to its own index.
                int index = i;
                GameObject panel = Ui.Panel(s_avrr[i] + "Panel", ui, false);
                FillDropdownData fill = Ui.Drop(s_avrr[i] + "States", panel.transform).gameObject.AddComponent<FillDropdownData>();
                // The dropdown is read back from the object it was made on, so fill.drop is the
                // same Dropdown that Ui.Drop returned.
                fill.drop = fill.GetComponent<Dropdown>();
                // Picking a state in a dropdown and pressing its AVRR button both go through
                // ShowState, so the preview and the text update the same way.
                fill.drop.onValueChanged.AddListener(_v => ShowState(gm, fill, stateText));
                drops.Add(fill);
                gm.gmPanels.Add(panel);
                // Pressing Reveal (index 2), for example, calls EnableMenuElement(2) and then
                // previews the current state of the Reveal dropdown.
                gm.AVRRButtons.Add(Ui.Btn(s_avrr[i], bar, () =>
                {
                    gm.EnableMenuElement(index);
                    ShowState(gm, fill, stateText);
                }).gameObject);
            }
            gm.approachDrop = drops[0];
            gm.viewDrop = drops[1];
            gm.revealDrop = drops[2];
            gm.resolveDrop = drops[3];
            // gmPanels[3] is the Resolve panel, because panels were added in s_avrr order. It gets
            // an extra dropdown for the resolve objects.
            CreateResolveDropDown resolve = gm.gmPanels[3].AddComponent<CreateResolveDropDown>();
            resolve.drop = Ui.Drop("ResolveObjects", gm.gmPanels[3].transform);

            Ui.Btn("Send To All", ui, () => gm.SendUpdatePacket());
            Ui.Btn("State Info", ui, () => gm.DisplayStateText(stateText));
            gm.tagFilterScroll = Ui.SizedScroll("TagFilters", ui);
            // partyInfoHolder is the scroll's content object, not the scroll itself.
            gm.partyInfoHolder = Ui.SizedScroll("Party", ui).content.gameObject;

            // One reveal-state chooser per player.
            CreatePlayerButtons players = Ui.Make<CreatePlayerButtons>("PlayerReveals", ui);
            gm.playerRevealDropdown = players.gameObject;
            // The template holds a label, a scrolling reveal-state dropdown and a Send Reveal
            // button wired to the holder's own SendUpdatePacket.
            players.playerVisibilityPrefab = Ui.Template("PlayerVisibility", _h =>
            {
                PlayerVisibilityHolder holder = _h.AddComponent<PlayerVisibilityHolder>();
                holder.displayText = Ui.Label("PlayerLabel", _h.transform);
                holder.scrollContent = Ui.SizedScroll("RevealScroll", _h.transform);
                holder.drop = Ui.Drop("PlayerRevealStates", holder.scrollContent.content);
                Ui.Btn("Send Reveal", _h.transform, holder.SendUpdatePacket);
            });

            // Picking a stage: its prefab and marker, its states, its tags, the players' reveal lists.
            gm.stageSelectDropdown.onValueChanged.AddListener(_v =>
            {
                // These run in this order on every stage change. SelectPrefab comes first, and the
                // marker, state lists, tags and player reveal lists are refreshed after it.
                stages.SelectPrefab();
                gm.DisplayPrefabMarker();
                gm.UpdateAllViewableStates();
                gm.UpdateAvailableTagList();
                players.CreateVis();
                // The state text is skipped while currentStageData is null.
                if (gm.currentStageData != null)
                {
                    gm.DisplayStateText(stateText);
                }
            });

            // The same SwitchPlayerGMView toggles both ways. This button and the GM View button
            // inside the AR panel both call it.
            Ui.Btn("AR View", ui, gm.SwitchPlayerGMView);
            Ui.Btn("Stop", ui, gm.StopServer);

            // The GM's AR view.
            Transform ar = Ui.Panel("ARViewUI", root, false).transform;
            gm.playerUI = ar.gameObject;
            PlayerScene.FillArView(gm, ar);
            Ui.Btn("GM View", ar, gm.SwitchPlayerGMView);
            // The CameraZoom is taken from the camera that ArCamera returns, so a camera without
            // that component gives a null cameraZoom.
            gm.arCam = PlayerScene.ArCamera(false);
            gm.cameraZoom = gm.arCam.GetComponent<Evleren.Ardent.UI.CameraZoom>();

            // The model viewer: a pivot turning the model camera, and the holder of the stage shown.
            GameObject viewer = new GameObject("ModelViewer");
            gm.rotateViewer = viewer.AddComponent<RotateModelViewer>();
            gm.rotateViewer.maxYRotation = 60f;
            gm.rotateViewer.cameraRotateObject = new GameObject("ModelPivot");
            gm.rotateViewer.cameraRotateObject.transform.SetParent(viewer.transform, false);
            gm.rotateViewer.modelViewCam = new GameObject("ModelCamera").AddComponent<Camera>();
            gm.rotateViewer.modelViewCam.transform.SetParent(gm.rotateViewer.cameraRotateObject.transform, false);
            // The model camera draws only into the bottom-right quarter of the screen: viewport x
            // starts at 0.5 and y at 0, with width and height both 0.5.
            gm.rotateViewer.modelViewCam.rect = new Rect(0.5f, 0f, 0.5f, 0.5f);
            gm.instanceHolder = new GameObject("ModelHolder");
            gm.instanceHolder.transform.SetParent(viewer.transform, false);
            Ui.Btn("Centre", ui, gm.rotateViewer.CentreObject);
            Ui.Btn("Fit", ui, gm.rotateViewer.FitToScreen);

            // Both handlers are bare root objects and get no fields set here.
            new GameObject("VisibilityHandler").AddComponent<VisibilityHandler>();
            new GameObject("ImageTargets").AddComponent<DatasetTargets>();
        }

        /// <summary>Previews the state chosen in a state dropdown and shows its text.</summary>
        static void ShowState(GMUIManager _gm, FillDropdownData _fill, Text _text)
        {
            // The view is updated before the text, and the text only when currentStageData is set,
            // so a state change with no stage loaded only updates the view.
            _fill.UpdateViewState();
            if (_gm.currentStageData != null)
            {
                _gm.DisplayStateText(_text);
            }
        }
    }
}
