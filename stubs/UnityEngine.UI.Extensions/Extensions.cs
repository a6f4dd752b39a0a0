// Stand-in for the Unity UI Extensions library (UnityEngine.UI.Extensions, an add-on package not available here).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    #region ReorderableList

    /// <summary>A list whose items are dragged within it or onto other lists; Drag simulates a touch drag.</summary>
    public class ReorderableList : UIBehaviour
    {
        /// <summary>What a drag event carries.</summary>
        [Serializable]
        public struct ReorderableListEventStruct
        {
            /// <summary>The dragged object (a clone when the list clones) and the item the drag started on.</summary>
            public GameObject DroppedObject, SourceObject;
            /// <summary>The list the drag ended in (null when cancelled).</summary>
            public ReorderableList ToList;
        }

        /// <summary>Event type of the drag events.</summary>
        [Serializable]
        public class ReorderableListHandler : UnityEvent<ReorderableListEventStruct> { }

        /// <summary>Parent of the items.</summary>
        public RectTransform Content;
        /// <summary>Whether items can be picked up.</summary>
        public bool IsDraggable = true;
        /// <summary>Whether a drag picks up a clone and leaves the item in place.</summary>
        public bool CloneDraggedObject;
        /// <summary>Whether items can be dropped onto this list.</summary>
        public bool IsDropable = true;

        /// <summary>Raised by the target list when an object from another list lands in it.</summary>
        public ReorderableListHandler OnElementAdded = new ReorderableListHandler();
        /// <summary>Raised by the source list when the drag ends outside any list that accepts it.</summary>
        public ReorderableListHandler OnElementDragCancelled = new ReorderableListHandler();

        /// <summary>
        /// Simulates dragging _item (a child of Content) and releasing it over _target (null: outside any list).
        /// The dragged object (a clone when CloneDraggedObject) is appended to _target.Content; a cancelled
        /// clone is destroyed and a cancelled item stays where it was. Returns false when nothing was picked up.
        /// </summary>
        public bool Drag(GameObject _item, ReorderableList _target)
        {
            if (!IsDraggable || _item == null || _item.transform.parent != Content)
            {
                Debug.LogWarningFormat("ReorderableList {0}: cannot drag {1}", name, _item == null ? "null" : _item.name);
                return false;
            }

            var args = new ReorderableListEventStruct
            {
                SourceObject = _item,
                DroppedObject = CloneDraggedObject ? Instantiate(_item, Content) : _item
            };

            if (_target == null || !_target.IsDropable || args.DroppedObject == null)
            {
                if (CloneDraggedObject && args.DroppedObject != null)
                {
                    Destroy(args.DroppedObject);
                }
                OnElementDragCancelled.Invoke(args);
                return true;
            }

            args.DroppedObject.transform.SetParent(_target.Content, false);
            args.ToList = _target;
            if (_target != this)
            {
                _target.OnElementAdded.Invoke(args);
            }
            return true;
        }
    }

    #endregion

    #region Toggles

    /// <summary>A toggle that may belong to an ExtensionsToggleGroup.</summary>
    public class ExtensionsToggle : Selectable
    {
        /// <summary>Event type of onValueChanged.</summary>
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_isOn;
        [SerializeField] private ExtensionsToggleGroup m_group;

        /// <summary>Raised with the new state when it changes (unless Set is told not to).</summary>
        public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>The state; setting it is Set(value).</summary>
        public bool IsOn { get => m_isOn; set => Set(value); }

        /// <summary>The group; joining while on switches the others off.</summary>
        public ExtensionsToggleGroup Group
        {
            get => m_group;
            set
            {
                m_group?.Unregister(this);
                m_group = value;
                m_group?.Register(this);
                if (m_isOn)
                {
                    m_group?.NotifyToggleOn(this, true);
                }
            }
        }

        /// <summary>
        /// Sets the state; _sendCallback decides whether onValueChanged (here and on the group's toggles
        /// switched off) fires. In a group the last toggle on stays on.
        /// </summary>
        public void Set(bool _value, bool _sendCallback = true)
        {
            if (m_isOn == _value || (!_value && m_group != null && !m_group.AnyOtherOn(this)))
            {
                return;
            }
            m_isOn = _value;
            if (_value)
            {
                m_group?.NotifyToggleOn(this, _sendCallback);
            }
            if (_sendCallback)
            {
                onValueChanged.Invoke(_value);
            }
        }

        void Awake() => m_group?.Register(this);

        void OnDestroy() => Group = null;
    }

    /// <summary>Keeps at most one of its toggles on.</summary>
    public class ExtensionsToggleGroup : UIBehaviour
    {
        [NonSerialized] private readonly List<ExtensionsToggle> m_toggles = new List<ExtensionsToggle>();

        internal void Register(ExtensionsToggle _toggle)
        {
            if (!m_toggles.Contains(_toggle))
            {
                m_toggles.Add(_toggle);
            }
        }

        internal void Unregister(ExtensionsToggle _toggle) => m_toggles.Remove(_toggle);

        internal bool AnyOtherOn(ExtensionsToggle _toggle) => m_toggles.Exists(_t => _t != _toggle && _t != null && _t.IsOn);

        /// <summary>Switches every other toggle of the group off.</summary>
        internal void NotifyToggleOn(ExtensionsToggle _toggle, bool _sendCallback)
        {
            foreach (ExtensionsToggle t in m_toggles.ToArray())
            {
                if (t != _toggle && t != null && t.IsOn)
                {
                    t.Set(false, _sendCallback);
                }
            }
        }
    }

    #endregion

    /// <summary>ScrollRect helpers of the library.</summary>
    public static class ScrollRectExtensions
    {
        /// <summary>Scrolls to the top.</summary>
        public static void ScrollToTop(this ScrollRect _scrollRect) => _scrollRect.verticalNormalizedPosition = 1f;
    }
}
