/*
 * Shows and hides groups of scene objects for one stage. Approach and View hold StateType groups
 * of GameObjects, and interactables holds single objects that are switched separately.
 * StateToToggle acts only when m_isInEditor is true and works through each group's isOn flag.
 * ToggleVisData hides everything with SetActive, then shows one chosen group and the listed
 * interactables, and rescales this object.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

using CameraZoom = Evleren.Ardent.UI.CameraZoom;
using PlayerUIController = Evleren.Ardent.UI.PlayerUIController;
using GameObject = UnityEngine.GameObject;

namespace Evleren.Ardent.Data
{
    [System.Serializable]
    [ExecuteInEditMode]
    public class ViewStateSelector : MonoBehaviour
    {
        public VisState currSelectedState = VisState.e_NONE;
        public VisState playModeSelectedState { get; private set; }
        public string stageTransformName = string.Empty;
        public List<StateType> Approach = new List<StateType>();
        public List<StateType> View = new List<StateType>();
        public List<Interactable> interactables = new List<Interactable>();
        /// <summary>
        /// Set by StateToToggle to the same list instance as Approach or View, so DisableAllButOne
        /// changes those groups. It is null after an invalid state.
        /// </summary>
        public List<StateType> currSelected = new List<StateType>();
        public Vector3 originalScale = new Vector3();
        private bool m_isInEditor;

        /// <summary>
        /// The previous state is kept so that e_Reveal can tell whether the Approach objects must
        /// first be swapped for View.
        /// </summary>
        public void StateToToggle(int _valToToggle)
        {
            if (m_isInEditor == false) { return; }
            VisState chosenState = (VisState)_valToToggle;
            VisState historyState = currSelectedState;
            currSelectedState = chosenState;

            switch(chosenState)
            {
                case VisState.e_Approach:
                    {
                        DisableAllStates();
                        currSelected = Approach;
                        // Here true fills the _onlyToggleFirstElement parameter, so only the first
                        // group is flipped. DisableAllStates has just set its isOn to false, so
                        // the flip shows Approach[0] alone.
                        ToggleStateObjects(Approach, true);
                    }
                    break;
                
                case VisState.e_View:
                    {
                        DisableAllStates();
                        currSelected = View;
                        ToggleStateObjects(View, true);
                    }
                    break;

                // Coming from e_Approach, the first View group replaces what was shown. From any
                // other state the shown objects stay as they are. In both cases every interactable
                // is turned on.
                case VisState.e_Reveal:
                    currSelected = View;
                    if (historyState == VisState.e_Approach)
                    {
                        DisableAllStates();
                        ToggleStateObjects(View, true);
                    }
                    SetInteractables(true);
                    break;

                case VisState.e_NONE:
                default:
                    // Any other value, e_NONE included, clears currSelected, so DisableAllButOne
                    // must not be called until a valid state has been chosen.
                    currSelected = null;
                    Debug.LogError("Invalid State");
                    break;
            }
        }

        /// <summary>
        /// The result holds references to this component's lists, not copies, so changes made
        /// through it reach this selector.
        /// </summary>
        public ReturnableViewStates GetViewableStatesData()
        {
            ReturnableViewStates ret = new ReturnableViewStates
            {
                stageName = stageTransformName,
                viewableApproach = Approach,
                viewableView = View,
                viewableInteractables = interactables
            };
            return ret;
        }


        public void DisableAllStates()
        {
            SetStateObjects(Approach, false);
            SetStateObjects(View, false);
        }

        /// <summary>
        /// Switches off every group in currSelected except the one at _indexValue. An index outside
        /// the list switches all of them off.
        /// </summary>
        public void DisableAllButOne(int _indexValue)
        {
            for (int i = 0; i < currSelected.Count; i++)
            {
                if (i != _indexValue)
                {
                    currSelected[i].SetObjects(false);
                }
            }
        }

        public void SetInteractables(bool _val)
        {
            foreach (Interactable activeInteractable in interactables)
            {
                activeInteractable.SetInteractable(_val);
            }
        }

        public void ToggleInteractables()
        {
            foreach (Interactable activeInteractable in interactables)
            {
                activeInteractable.ToggleInteractable();
            }
        }

        /// <summary>
        /// Sets each group's objects and isOn, stopping after index 0 when _onlyToggleFirstElement
        /// is set. A null or empty list is skipped.
        /// </summary>
        private void SetStateObjects(List<StateType> _toIterateToggle, bool _val = true, bool _onlyToggleFirstElement = false)
        {
            if (_toIterateToggle == null || _toIterateToggle.Count == 0) { return; }
            
            for (int i = 0; i < _toIterateToggle.Count; i++)
            {
                if(_onlyToggleFirstElement && i != 0) { break; }
                _toIterateToggle[i].SetObjects(_val);
            }
        }

        private void ToggleStateObjects(List<StateType> _toIterateToggle, bool _onlyToggleFirstElement = false)
        {
            if (_toIterateToggle == null || _toIterateToggle.Count == 0) { return; }

            for (int i = 0; i < _toIterateToggle.Count; i++)
            {          
                if(_onlyToggleFirstElement && i != 0) { break; }
                _toIterateToggle[i].ToggleObjects();
            }
        }

        /// <summary>
        /// Unlike StateToToggle, this ignores m_isInEditor. _indexChosen picks one group from the
        /// chosen list, and _interactables holds indexes into interactables; an index out of range
        /// throws.
        /// </summary>
        public void ToggleVisData(VisState _stateToToggle, int _indexChosen, List<int> _interactables)
        {
            Debug.LogFormat("Toggling data in ViewableStateSelector. State: {0}. Index to toggle: {1}. Interactables count: {2}", _stateToToggle, _indexChosen, _interactables.Count);

            DisableAllGameObjectStates();

            List<StateType> _stateChosen = null;

            // The scale follows the state: e_Approach gives 0.1 and e_View, e_Reveal and e_Resolve
            // give 0.2. Any other state leaves _stateChosen null, so the indexing below throws a
            // NullReferenceException.
            float _matScale = 0.2f;
            switch (_stateToToggle)
            {
                case VisState.e_Approach:
                    _stateChosen = Approach;
                    _matScale = 0.1f;
                    break;

                case VisState.e_Reveal:
                case VisState.e_View:
                case VisState.e_Resolve:
                    _stateChosen = View;
                    _matScale = 0.2f;
                    break;
            }

            playModeSelectedState = _stateToToggle;

            StateType _chosenData = _stateChosen[_indexChosen];

            if(PlayerUIController.Instance)
            {
                PlayerUIController.Instance.cameraZoom.ResetData();
            }

            // The camera zoom has been reset before this, when a PlayerUIController exists. For
            // example, e_Approach stores (0.1, 0.1, 0.1) and applies it as this object's local
            // scale.
            originalScale = new Vector3(_matScale, _matScale, _matScale);

            this.gameObject.transform.localScale = originalScale;

            foreach (GameObject _gameObj in _chosenData.selectedObjects)
            {
                _gameObj.SetActive(true);
            }

            foreach (int _currDataPointInd in _interactables)
            {
                interactables[_currDataPointInd].SetInteractable(true);
            }
        }

        public void ToggleVisData(ChosenStageData _stageVisData)
        {
            ToggleVisData(_stageVisData.myState, _stageVisData.chosenIndex, _stageVisData.interactableIndexes);
        }

        /// <summary>
        /// Interactables are turned off through SetInteractable, which updates their isOn. Group
        /// objects are hidden with SetActive alone, so each group's isOn keeps its old value.
        /// </summary>
        private void DisableAllGameObjectStates()
        {
            foreach (Interactable _currentInteractable in interactables)
            {
                _currentInteractable.SetInteractable(false);
            }

            foreach (StateType activeApproach in Approach)
            {
                foreach (GameObject currentObject in activeApproach.selectedObjects)
                {
                    currentObject.SetActive(false);
                }
            }

            foreach (StateType activeView in View)
            {
                foreach (GameObject currentObject in activeView.selectedObjects)
                {
                    currentObject.SetActive(false);
                }
            }
        }
    }

    [System.Serializable]
    public class ReturnableViewStates
    {
        public string stageName;
        public List<StateType> viewableApproach;
        public List<StateType> viewableView;
        public List<Interactable> viewableInteractables;
    }

    [System.Serializable]
    public class StateType
    {
        public List<GameObject> selectedObjects = new List<GameObject>();
        public bool isOn;
        public string stateName = string.Empty;

        /// <summary>
        /// An empty list returns before isOn changes. The loop runs backwards so RemoveAt does not
        /// shift entries still to be visited. For example, [A, missing, B] sets B, removes the
        /// missing entry, then sets A.
        /// </summary>
        public void SetObjects(bool _val)
        {
            if(selectedObjects.Count == 0) { return; }

            isOn = _val;
            for (int i = selectedObjects.Count - 1; i >= 0; i--)
            {
                if (selectedObjects[i] == null)
                {
                    selectedObjects.RemoveAt(i);             
                }
                else
                {
                    selectedObjects[i].SetActive(_val);
                }
            }
        }

        public void ToggleObjects()
        {
            SetObjects(!isOn);
        }

        public void ToggleObjects(bool _var)
        {
            if(_var)
            {
                SetObjects(false);
            }
        }
    }

    [System.Serializable]
    public class Interactable
    {
        public GameObject selectedInteractable;
        public bool isOn;
        public string interactableName = string.Empty;

        /// <summary>
        /// isOn is recorded even when no object is assigned, so toggling still alternates the flag.
        /// </summary>
        public void SetInteractable(bool _val)
        {
            isOn = _val;
            if(selectedInteractable != null)
            {
                selectedInteractable.SetActive(isOn);
            }
        }

        public void ToggleInteractable()
        {
            SetInteractable(!isOn);
        }
    }
}
