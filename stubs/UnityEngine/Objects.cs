// Stand-in for Unity's UnityEngine object model (the real one ships with the Unity engine, which is not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    #region Object

    /// <summary>Base of everything the engine owns; compares equal to null once destroyed.</summary>
    public class Object
    {
        internal bool m_destroyed;

        /// <summary>The object's name.</summary>
        public virtual string name { get; set; }

        /// <summary>True while the object exists (not null, not destroyed).</summary>
        public static implicit operator bool(Object _o) => !IsNull(_o);

        static bool IsNull(Object _o) => _o is null || _o.m_destroyed;

        /// <summary>Unity's equality: a destroyed object equals null.</summary>
        public static bool operator ==(Object _a, Object _b)
        {
            bool an = IsNull(_a), bn = IsNull(_b);
            return an || bn ? an && bn : ReferenceEquals(_a, _b);
        }

        /// <summary>Unity's inequality.</summary>
        public static bool operator !=(Object _a, Object _b) => !(_a == _b);

        /// <summary>Equality as ==.</summary>
        public override bool Equals(object _o) => _o is Object o ? this == o : _o == null && m_destroyed;

        /// <summary>Identity hash.</summary>
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Name and type.</summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Destroys the object at the end of the frame (after a delay in seconds if given).</summary>
        public static void Destroy(Object _obj, float _delay = 0f) => Engine.QueueDestroy(_obj, _delay);

        /// <summary>Destroys the object at once.</summary>
        public static void DestroyImmediate(Object _obj) => Engine.DestroyNow(_obj);

        /// <summary>Keeps a root object alive across scene unloads.</summary>
        public static void DontDestroyOnLoad(Object _obj)
        {
            GameObject go = _obj as GameObject ?? (_obj as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.m_scene = null;
            }
        }

        /// <summary>Clones an object (a GameObject with its hierarchy, or a component's GameObject) under a parent or at the root.</summary>
        public static T Instantiate<T>(T _original, Transform _parent = null) where T : Object => (T)Engine.Clone(_original, _parent);
    }

    #endregion

    #region Component

    /// <summary>A part attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject m_gameObject;

        /// <summary>Picks up the GameObject being built (so constructors may use it).</summary>
        public Component()
        {
            m_gameObject = GameObject.s_pendingOwner;
        }

        /// <summary>The owner.</summary>
        public GameObject gameObject => m_gameObject;

        /// <summary>The owner's transform.</summary>
        public Transform transform => m_gameObject?.transform;

        /// <summary>The owner's name.</summary>
        public override string name
        {
            get => m_gameObject?.name;
            set => m_gameObject.name = value;
        }

        /// <summary>The owner's tag.</summary>
        public string tag => m_gameObject.tag;

        /// <summary>Owner's component of a type.</summary>
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        /// <summary>Owner's components of a type.</summary>
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        /// <summary>Component in the owner or its children.</summary>
        public T GetComponentInChildren<T>(bool _includeInactive = false) => m_gameObject.GetComponentInChildren<T>(_includeInactive);
        /// <summary>Components in the owner and its children.</summary>
        public T[] GetComponentsInChildren<T>(bool _includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(_includeInactive);
        /// <summary>Calls a method by name on every MonoBehaviour of the owner.</summary>
        public void SendMessage(string _method) => m_gameObject.SendMessage(_method);
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        /// <summary>Whether the component runs (OnEnable/OnDisable follow it).</summary>
        public bool enabled
        {
            get => m_enabled;
            set
            {
                lock (Engine.Gate)
                {
                    if (m_enabled != value)
                    {
                        m_enabled = value;
                        (this as MonoBehaviour)?.SyncState();
                    }
                }
            }
        }

        /// <summary>Enabled and on an active GameObject.</summary>
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    #endregion

    #region GameObject

    /// <summary>An object of the scene: a name, a tag, an active flag, a transform and components.</summary>
    public sealed class GameObject : Object
    {
        internal static GameObject s_pendingOwner;
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal bool m_live;
        internal SceneManagement.SceneData m_scene;
        Transform m_transform;

        /// <summary>A new object named "New Game Object".</summary>
        public GameObject() : this("New Game Object") { }

        /// <summary>A new named object with components of the given types (RectTransform replaces the Transform).</summary>
        public GameObject(string _name, params Type[] _components)
        {
            name = _name;
            lock (Engine.Gate)
            {
                bool rect = _components.Contains(typeof(RectTransform));
                m_transform = (Transform)Attach(rect ? typeof(RectTransform) : typeof(Transform));
                Engine.Register(this);
                foreach (Type t in _components.Where(_t => _t != typeof(RectTransform) && _t != typeof(Transform)))
                {
                    AddComponent(t);
                }
            }
        }

        /// <summary>The transform.</summary>
        public Transform transform => m_transform;

        /// <summary>Tag ("Untagged" by default).</summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>The object itself.</summary>
        public GameObject gameObject => this;

        /// <summary>The object's own active flag.</summary>
        public bool activeSelf => m_active;

        /// <summary>Active itself and all its parents.</summary>
        public bool activeInHierarchy => m_active && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        /// <summary>Activates or deactivates the object (OnEnable/OnDisable, Awake on first activation).</summary>
        public void SetActive(bool _value)
        {
            lock (Engine.Gate)
            {
                if (m_active != _value)
                {
                    m_active = _value;
                    Engine.Sync(this);
                }
            }
        }

        Component Attach(Type _type)
        {
            GameObject prev = s_pendingOwner;
            s_pendingOwner = this;
            try
            {
                Component c = (Component)Activator.CreateInstance(_type, true);
                c.m_gameObject = this;
                m_components.Add(c);
                return c;
            }
            finally
            {
                s_pendingOwner = prev;
            }
        }

        /// <summary>Adds a component (Awake/OnEnable at once when the object is active).</summary>
        public Component AddComponent(Type _type)
        {
            lock (Engine.Gate)
            {
                Component c = Attach(_type);
                (c as MonoBehaviour)?.SyncState();
                return c;
            }
        }

        /// <summary>Adds a component.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        IEnumerable<Component> Live
        {
            get
            {
                lock (Engine.Gate)
                {
                    return m_components.Where(_c => !_c.m_destroyed).ToArray();
                }
            }
        }

        /// <summary>First component of a type.</summary>
        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        /// <summary>First component of a type.</summary>
        public Component GetComponent(Type _type) => Live.FirstOrDefault(_type.IsInstanceOfType);
        /// <summary>All components of a type.</summary>
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();

        /// <summary>The object and its descendants, depth first.</summary>
        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (Transform c in m_transform.m_children.ToArray())
            {
                foreach (GameObject g in c.gameObject.Subtree())
                {
                    yield return g;
                }
            }
        }

        /// <summary>Components of a type in the object and its descendants (active ones only unless asked).</summary>
        public T[] GetComponentsInChildren<T>(bool _includeInactive = false)
        {
            lock (Engine.Gate)
            {
                return Subtree().Where(_g => _includeInactive || _g.activeInHierarchy).SelectMany(_g => _g.GetComponents<T>()).ToArray();
            }
        }

        /// <summary>First component of a type in the object or its descendants; prefers active objects as Unity does, and falls back to inactive ones.</summary>
        public T GetComponentInChildren<T>(bool _includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(_includeInactive);
            return found.Length > 0 ? found[0] : GetComponentsInChildren<T>(true).FirstOrDefault();
        }

        /// <summary>Calls a parameterless method by name on every MonoBehaviour of the object.</summary>
        public void SendMessage(string _method)
        {
            lock (Engine.Gate)
            {
                foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
                {
                    mb.Message(_method);
                }
            }
        }

        /// <summary>The first active live object with the tag, or null.</summary>
        public static GameObject FindGameObjectWithTag(string _tag) =>
            Engine.LiveObjects().FirstOrDefault(_g => _g.tag == _tag && _g.activeInHierarchy);
    }

    #endregion

    #region Transform

    /// <summary>Position, rotation, scale and place in the hierarchy.</summary>
    public class Transform : Component
    {
        [NonSerialized]
        internal Transform m_parent;
        [NonSerialized]
        internal readonly List<Transform> m_children = new List<Transform>();

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition { get; set; }
        /// <summary>Scale relative to the parent.</summary>
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>Rotation relative to the parent.</summary>
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>World rotation.</summary>
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        /// <summary>World rotation as Euler angles.</summary>
        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>Rotates about a local axis by degrees.</summary>
        public void Rotate(Vector3 _axis, float _angle) => localRotation = localRotation * Quaternion.AngleAxis(_angle, _axis);

        /// <summary>The parent (setting it re-parents).</summary>
        public Transform parent
        {
            get => m_parent;
            set => SetParent(value);
        }

        /// <summary>The top of the hierarchy.</summary>
        public Transform root => m_parent == null ? this : m_parent.root;

        /// <summary>Number of children.</summary>
        public int childCount => m_children.Count;

        /// <summary>The child at an index.</summary>
        public Transform GetChild(int _index) => m_children[_index];

        /// <summary>A descendant by name or path "A/B", or null.</summary>
        public Transform Find(string _path)
        {
            Transform t = this;
            foreach (string part in _path.Split('/'))
            {
                t = t?.m_children.FirstOrDefault(_c => _c.name == part);
            }
            return t;
        }

        /// <summary>Moves under a new parent (null: to the root).</summary>
        public void SetParent(Transform _parent) => SetParent(_parent, true);

        /// <summary>Moves under a new parent; local values are kept (world placement is not modelled).</summary>
        public void SetParent(Transform _parent, bool _worldPositionStays)
        {
            lock (Engine.Gate)
            {
                if (_parent == m_parent)
                {
                    return;
                }
                for (Transform p = _parent; p != null; p = p.m_parent)
                {
                    if (p == this)
                    {
                        throw new InvalidOperationException("A transform cannot be its own ancestor.");
                    }
                }
                gameObject.m_scene = root.gameObject.m_scene;
                m_parent?.m_children.Remove(this);
                m_parent = _parent;
                _parent?.m_children.Add(this);
                Engine.Sync(gameObject);
            }
        }
    }

    /// <summary>A transform of the UI with a size.</summary>
    public class RectTransform : Transform
    {
        /// <summary>Size (the rectangle is taken as this size).</summary>
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        /// <summary>The rectangle, centred on the pivot.</summary>
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
    }

    #endregion
}
