// Stand-in for the Unity player loop (the real one ships with the Unity engine, which is not available here).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The frame loop: messages, coroutines, invokes, posted actions, destruction, cloning.</summary>
    public static class Engine
    {
        #region State

        /// <summary>Re-entrant lock held while a frame runs; engine mutations take it too.</summary>
        public static readonly object Gate = new object();

        /// <summary>Real seconds between frames in RunFor/RunUntil (1/60 by default).</summary>
        public static float FrameInterval { get; set; } = 1f / 60f;

        /// <summary>Set by Application.Quit; RunUntil stops when it is set.</summary>
        public static bool QuitRequested { get; set; }

        static readonly ConcurrentQueue<Action> s_posted = new ConcurrentQueue<Action>();
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour mb, string method, float at)> s_invokes = new List<(MonoBehaviour, string, float)>();
        static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_methods = new ConcurrentDictionary<(Type, string), MethodInfo>();
        static List<GameObject> s_capture;
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_lastTick = -1;
        static readonly LoopScheduler s_loop = new LoopScheduler();

        /// <summary>Queues an action for the start of the next frame (any thread).</summary>
        public static void Post(Action _action) => s_posted.Enqueue(_action);

        /// <summary>Clears the world: destroys every object (OnDisable/OnDestroy), drops coroutines, invokes, posts, scenes and time.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                foreach (GameObject g in s_objects.Where(_g => _g.transform.parent == null).ToArray())
                {
                    DestroyNow(g);
                }
                s_objects.Clear();
                s_coroutines.Clear();
                s_invokes.Clear();
                s_destroys.Clear();
                s_posted.Clear();
                s_capture = null;
                SceneManager.Clear();
                AssetBundle.UnloadAllAssetBundles(true);
                Time.Restart();
                s_lastTick = -1;
                QuitRequested = false;
            }
        }

        /// <summary>Every live (non-template, not destroyed) GameObject, in creation order.</summary>
        public static GameObject[] LiveObjects()
        {
            lock (Gate)
            {
                return s_objects.ToArray();
            }
        }

        #endregion

        #region Frame loop

        /// <summary>Runs one frame: scene loads, posted actions, Start, FixedUpdate, Update, invokes, coroutines, end of frame, destruction.</summary>
        public static void Tick() => Run(Frame);

        /// <summary>
        /// Runs work on the loop, as a frame does: a callback that it chains onto a task with ContinueWith runs on the loop
        /// between frames (a Unity main-thread dispatch); exceptions of the work are rethrown.
        /// </summary>
        public static void Run(Action _work)
        {
            lock (Gate)
            {
                Task task = new Task(_work);
                task.RunSynchronously(s_loop);
                task.GetAwaiter().GetResult();
            }
        }

        static void Frame()
        {
            double now = s_clock.Elapsed.TotalSeconds;
            Time.Advance(s_lastTick < 0 ? 0.02f : (float)Math.Min(now - s_lastTick, 0.333));
            s_lastTick = now;
            SceneManager.ProcessPending();
            for (int n = s_posted.Count; n > 0 && s_posted.TryDequeue(out Action a); n--)
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.m_enableSent && !mb.m_started && !mb.m_destroyed)
                {
                    mb.m_started = true;
                    mb.Message("Start");
                }
            }
            // FixedUpdate is sent exactly once per frame here, unlike Unity, which sends it zero,
            // one or several times a frame so that physics keeps a fixed time step.
            Send("FixedUpdate");
            Resume(1);
            Send("Update");
            var invokes = s_invokes.Where(_i => _i.at <= Time.time).ToList();
            s_invokes.RemoveAll(_i => _i.at <= Time.time);
            foreach (var inv in invokes)
            {
                if (!inv.mb.m_destroyed)
                {
                    inv.mb.Message(inv.method);
                }
            }
            Resume(0);
            Resume(2);
            // Delayed destruction happens here after end-of-frame coroutines have resumed, whereas
            // Unity finishes pending destruction after the Update loop and before
            // WaitForEndOfFrame coroutines resume.
            var destroys = s_destroys.Where(_d => _d.at <= Time.time).ToList();
            s_destroys.RemoveAll(_d => _d.at <= Time.time);
            destroys.ForEach(_d => DestroyNow(_d.obj));
        }

        /// <summary>Runs frames in real time for the given seconds.</summary>
        public static void RunFor(float _seconds) => RunUntil(() => false, _seconds);

        /// <summary>Runs frames in real time until the condition holds (checked between frames), the timeout passes or Quit is asked; true if the condition held.</summary>
        public static bool RunUntil(Func<bool> _condition, float _timeoutSeconds = 10f)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                lock (Gate)
                {
                    if (_condition())
                    {
                        return true;
                    }
                }
                if (sw.Elapsed.TotalSeconds >= _timeoutSeconds || QuitRequested)
                {
                    return false;
                }
                Tick();
                Thread.Sleep(TimeSpan.FromSeconds(FrameInterval));
            }
        }

        static List<MonoBehaviour> Behaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject g in s_objects.ToArray())
            {
                list.AddRange(g.m_components.OfType<MonoBehaviour>());
            }
            return list;
        }

        static void Send(string _message)
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.m_enableSent && mb.m_started && !mb.m_destroyed)
                {
                    mb.Message(_message);
                }
            }
        }

        internal static MethodInfo FindMethod(Type _type, string _name) => s_methods.GetOrAdd((_type, _name), _k =>
        {
            for (Type t = _k.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(_k.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        });

        internal static void AddInvoke(MonoBehaviour _mb, string _method, float _delay)
        {
            lock (Gate)
            {
                s_invokes.Add((_mb, _method, Time.time + _delay));
            }
        }

        #endregion

        #region Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour _owner, IEnumerator _routine)
        {
            if (_routine == null)
            {
                throw new ArgumentNullException(nameof(_routine));
            }
            lock (Gate)
            {
                GameObject go = _owner.gameObject;
                if (_owner.m_destroyed || go == null || !go.m_live || !go.activeInHierarchy)
                {
                    Debug.LogError($"Coroutine couldn't be started because the game object '{_owner.name}' is inactive!");
                    return null;
                }
                Coroutine co = new Coroutine(_owner, _routine);
                s_coroutines.Add(co);
                Step(co);
                return co;
            }
        }

        internal static void StopCoroutines(MonoBehaviour _owner, Func<Coroutine, bool> _which)
        {
            lock (Gate)
            {
                s_coroutines.Where(_c => _c.m_owner == (object)_owner && (_which == null || _which(_c))).ToList().ForEach(End);
            }
        }

        static void End(Coroutine _co)
        {
            _co.m_done = true;
            s_coroutines.Remove(_co);
        }

        /// <summary>Runs a coroutine to its next yield and records what it waits for.</summary>
        static void Step(Coroutine _co)
        {
            while (!_co.m_done)
            {
                IEnumerator top = _co.m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    End(_co);
                    return;
                }
                if (_co.m_done)
                {
                    return;
                }
                if (!moved)
                {
                    _co.m_stack.Pop();
                    if (_co.m_stack.Count == 0)
                    {
                        End(_co);
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    _co.m_stack.Push(nested);
                    continue;
                }
                _co.m_frame = Time.frameCount;
                _co.m_phase = y is WaitForFixedUpdate ? 1 : y is WaitForEndOfFrame ? 2 : 0;
                float until = Time.time + (y as WaitForSeconds)?.m_seconds ?? 0f;
                // A yielded Task makes the coroutine wait until the task completes here, whereas
                // Unity treats a yielded object it does not recognise, a Task included, as a wait
                // of one frame.
                _co.m_ready = y switch
                {
                    WaitForSeconds _ => () => Time.time >= until,
                    Coroutine c => () => c.m_done,
                    CustomYieldInstruction c => () => !c.keepWaiting,
                    AsyncOperation op => () => op.isDone,
                    Task t => () => t.IsCompleted,
                    _ => null,
                };
                return;
            }
        }

        static void Resume(int _phase)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done || co.m_phase != _phase || (_phase != 2 && co.m_frame >= Time.frameCount))
                {
                    continue;
                }
                bool ready;
                try
                {
                    ready = co.m_ready == null || co.m_ready();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    End(co);
                    continue;
                }
                if (ready)
                {
                    Step(co);
                }
            }
        }

        #endregion

        #region Lifetime

        /// <summary>Records a new GameObject: live at once, or captured while a scene, clone or template is being built.</summary>
        internal static void Register(GameObject _go)
        {
            if (s_capture != null)
            {
                s_capture.Add(_go);
                return;
            }
            _go.m_live = true;
            _go.m_scene = SceneManager.ActiveData;
            s_objects.Add(_go);
        }

        /// <summary>Runs a build with new GameObjects captured (not live, no messages); returns them.</summary>
        internal static List<GameObject> Capture(Action _build)
        {
            lock (Gate)
            {
                List<GameObject> prev = s_capture, list = new List<GameObject>();
                s_capture = list;
                try
                {
                    _build();
                }
                finally
                {
                    s_capture = prev;
                }
                return list;
            }
        }

        /// <summary>Builds a prefab template: the objects the build makes stay outside the world and get no messages.</summary>
        public static GameObject Template(Func<GameObject> _build)
        {
            GameObject root = null;
            Capture(() => root = _build());
            return root;
        }

        /// <summary>Makes captured objects live in a scene and sends their messages (or hands them to an enclosing capture).</summary>
        internal static void GoLive(List<GameObject> _objects, SceneData _scene)
        {
            if (s_capture != null)
            {
                s_capture.AddRange(_objects);
                return;
            }
            foreach (GameObject g in _objects)
            {
                g.m_live = true;
                g.m_scene = _scene;
                s_objects.Add(g);
            }
            foreach (GameObject g in _objects.Where(_g => _g.transform.parent == null || !_g.transform.parent.gameObject.m_live ||
                                                         !_objects.Contains(_g.transform.parent.gameObject)).ToArray())
            {
                Sync(g);
            }
        }

        /// <summary>Sends the messages due to an object and its descendants after an active/parent change.</summary>
        internal static void Sync(GameObject _go)
        {
            if (!_go.m_live || _go.m_destroyed)
            {
                return;
            }
            foreach (Component c in _go.m_components.ToArray())
            {
                (c as MonoBehaviour)?.SyncState();
            }
            foreach (Transform t in _go.transform.m_children.ToArray())
            {
                Sync(t.gameObject);
            }
        }

        internal static void QueueDestroy(Object _obj, float _delay)
        {
            if (!ReferenceEquals(_obj, null))
            {
                lock (Gate)
                {
                    s_destroys.Add((_obj, Time.time + _delay));
                }
            }
        }

        /// <summary>Destroys at once: OnDisable, then OnDestroy for awoken behaviours, then the object counts as null.</summary>
        internal static void DestroyNow(Object _obj)
        {
            lock (Gate)
            {
                if (ReferenceEquals(_obj, null) || _obj.m_destroyed)
                {
                    return;
                }
                if (_obj is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                    return;
                }
                List<GameObject> gos = (_obj as GameObject)?.Subtree().ToList() ?? new List<GameObject>();
                List<Component> comps = _obj is Component one ? new List<Component> { one } : gos.SelectMany(_g => _g.m_components).ToList();
                foreach (MonoBehaviour mb in comps.OfType<MonoBehaviour>().Where(_m => _m.m_enableSent).ToList())
                {
                    mb.m_enableSent = false;
                    mb.Message("OnDisable");
                }
                foreach (MonoBehaviour mb in comps.OfType<MonoBehaviour>().Where(_m => _m.m_awoken).ToList())
                {
                    mb.Message("OnDestroy");
                }
                foreach (Component c in comps)
                {
                    c.m_destroyed = true;
                    (c as MonoBehaviour)?.StopAllCoroutines();
                    if (_obj is Component)
                    {
                        c.gameObject?.m_components.RemoveAll(_x => ReferenceEquals(_x, c));
                    }
                }
                foreach (GameObject g in gos)
                {
                    g.m_destroyed = true;
                }
                if (_obj is GameObject go)
                {
                    go.transform.m_parent?.m_children.RemoveAll(_x => ReferenceEquals(_x, go.transform));
                    s_objects.RemoveAll(_g => _g.m_destroyed);
                }
                _obj.m_destroyed = true;
            }
        }

        #endregion

        #region Cloning

        /// <summary>Clones a GameObject (or a component's GameObject) with its hierarchy; references inside are re-pointed to the clones.</summary>
        internal static Object Clone(Object _original, Transform _parent)
        {
            if (_original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            lock (Gate)
            {
                GameObject src = _original as GameObject ?? (_original as Component)?.gameObject;
                // Any other kind of Object throws here, whereas Unity's Instantiate also copies
                // other Objects such as a ScriptableObject.
                if (src == null)
                {
                    throw new ArgumentException("Only GameObjects and components can be instantiated here.");
                }
                Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject root = null;
                List<GameObject> made = Capture(() => root = CloneTree(src, map));
                foreach (KeyValuePair<object, object> p in map.ToArray())
                {
                    if (p.Key is Component c)
                    {
                        CopyFields(c, p.Value, map, c.GetType().Assembly != typeof(Engine).Assembly);
                    }
                }
                root.name = src.name + "(Clone)";
                if (_parent != null)
                {
                    root.transform.SetParent(_parent, false);
                }
                GoLive(made, _parent == null ? SceneManager.ActiveData : null);
                return (Object)map[_original];
            }
        }

        static GameObject CloneTree(GameObject _src, Dictionary<object, object> _map)
        {
            GameObject g = new GameObject(_src.name, _src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            g.tag = _src.tag;
            g.m_active = _src.m_active;
            _map[_src] = g;
            _map[_src.transform] = g.transform;
            foreach (Component c in _src.m_components.Where(_c => !(_c is Transform) && !_c.m_destroyed))
            {
                Component n = g.AddComponent(c.GetType());
                if (c is Behaviour b)
                {
                    ((Behaviour)n).m_enabled = b.m_enabled;
                }
                _map[c] = n;
            }
            foreach (Transform t in _src.transform.m_children)
            {
                CloneTree(t.gameObject, _map).transform.SetParent(g.transform, false);
            }
            return g;
        }

        /// <summary>Copies fields declared below Component/Behaviour/MonoBehaviour; app types copy only what Unity serializes.</summary>
        static void CopyFields(object _src, object _dst, Dictionary<object, object> _map, bool _unityRules)
        {
            for (Type t = _src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                                          && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || (_unityRules && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !Serializable(f.FieldType))))
                    {
                        continue;
                    }
                    f.SetValue(_dst, CopyValue(f.GetValue(_src), _map, _unityRules));
                }
            }
        }

        static bool Serializable(Type _t)
        {
            if (_t.IsArray)
            {
                return Serializable(_t.GetElementType());
            }
            if (_t.IsGenericType)
            {
                return _t.GetGenericTypeDefinition() == typeof(List<>) ? Serializable(_t.GetGenericArguments()[0]) : typeof(UnityEventBase).IsAssignableFrom(_t);
            }
            return _t.IsPrimitive || _t.IsEnum || _t == typeof(string) || typeof(Object).IsAssignableFrom(_t) ||
                   (_t.IsSerializable && !typeof(Delegate).IsAssignableFrom(_t) && _t != typeof(object));
        }

        static object CopyValue(object _v, Dictionary<object, object> _map, bool _unityRules)
        {
            switch (_v)
            {
                case null:
                    return null;
                case Object o:
                    return _map.TryGetValue(o, out object n) ? n : o;
                case string _:
                case Delegate _:
                    return _v;
                case UnityEventBase e:
                    UnityEventBase ne = (UnityEventBase)Activator.CreateInstance(e.GetType(), true);
                    ne.CopyListeners(e, _t => _t != null && _map.TryGetValue(_t, out object m) ? m : _t);
                    return ne;
                case Array a:
                    Array na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++)
                    {
                        na.SetValue(CopyValue(a.GetValue(i), _map, _unityRules), i);
                    }
                    return na;
            }
            Type t = _v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList nl = (IList)Activator.CreateInstance(t);
                foreach (object x in (IList)_v)
                {
                    nl.Add(CopyValue(x, _map, _unityRules));
                }
                return nl;
            }
            if (t.IsValueType || !t.IsSerializable || t.IsGenericType || !t.IsClass)
            {
                return _v;
            }
            // A [Serializable] object reached twice maps to a single copy here, so shared
            // references, and cycles, stay shared in the clone; Unity's serializer copies plain
            // serializable classes by value, giving each field that points at the object its own
            // separate copy.
            if (_map.TryGetValue(_v, out object done))
            {
                return done;
            }
            object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            _map[_v] = copy;
            CopyFields(_v, copy, _map, _unityRules);
            return copy;
        }

        #endregion
    }

    /// <summary>The scheduler of the work that the loop runs: queued tasks run between frames, inline only on the thread that holds the loop.</summary>
    sealed class LoopScheduler : TaskScheduler
    {
        protected override void QueueTask(Task _task) => Engine.Post(() => TryExecuteTask(_task));

        protected override bool TryExecuteTaskInline(Task _task, bool _wasQueued) => Monitor.IsEntered(Engine.Gate) && TryExecuteTask(_task);

        protected override IEnumerable<Task> GetScheduledTasks() => null;
    }

    /// <summary>Frame time.</summary>
    public static class Time
    {
        /// <summary>Seconds since the start of the world.</summary>
        public static float time { get; private set; }
        /// <summary>Seconds of the last frame.</summary>
        public static float deltaTime { get; private set; }
        /// <summary>Number of frames run.</summary>
        public static int frameCount { get; private set; }

        internal static void Advance(float _dt)
        {
            frameCount++;
            deltaTime = _dt;
            time += deltaTime;
        }

        internal static void Restart()
        {
            time = deltaTime = 0;
            frameCount = 0;
        }
    }
}
