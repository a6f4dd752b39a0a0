// Stand-in for Unity's UnityEngine.MonoBehaviour and coroutine yields (the real ones ship with the Unity engine, which is not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    #region MonoBehaviour

    /// <summary>A script component: receives the engine's messages by name and runs coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_enableSent, m_started;

        /// <summary>Brings Awake/OnEnable/OnDisable in line with the active and enabled state.</summary>
        internal void SyncState()
        {
            GameObject go = m_gameObject;
            if (m_destroyed || go == null || !go.m_live || go.m_destroyed)
            {
                return;
            }
            if (!m_awoken && go.activeInHierarchy)
            {
                m_awoken = true;
                Message("Awake");
                if (m_destroyed || go.m_destroyed)
                {
                    return;
                }
            }
            bool want = m_awoken && m_enabled && go.activeInHierarchy;
            if (want != m_enableSent)
            {
                m_enableSent = want;
                Message(want ? "OnEnable" : "OnDisable");
            }
            if (!go.activeInHierarchy)
            {
                Engine.StopCoroutines(this, null);
            }
        }

        /// <summary>Calls a parameterless method by name (any visibility); an IEnumerator result is started as a coroutine.</summary>
        internal void Message(string _name)
        {
            MethodInfo m = Engine.FindMethod(GetType(), _name);
            if (m == null)
            {
                return;
            }
            try
            {
                if (m.Invoke(this, null) is IEnumerator e)
                {
                    StartCoroutine(e);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>Starts a coroutine: runs it to its first yield now, then resumes it as its yields allow.</summary>
        public Coroutine StartCoroutine(IEnumerator _routine) => Engine.StartCoroutine(this, _routine);

        /// <summary>Stops a coroutine.</summary>
        public void StopCoroutine(Coroutine _routine)
        {
            if (_routine != null)
            {
                Engine.StopCoroutines(this, _c => _c == _routine);
            }
        }

        /// <summary>Stops the coroutine started with this enumerator.</summary>
        public void StopCoroutine(IEnumerator _routine) => Engine.StopCoroutines(this, _c => _c.m_root == _routine);

        /// <summary>Stops every coroutine of this behaviour.</summary>
        public void StopAllCoroutines() => Engine.StopCoroutines(this, null);

        /// <summary>Calls a method by name after a delay in seconds.</summary>
        public void Invoke(string _methodName, float _time) => Engine.AddInvoke(this, _methodName, _time);
    }

    #endregion

    #region Yields

    /// <summary>Base of the engine's yield instructions.</summary>
    public class YieldInstruction { }

    /// <summary>A running coroutine.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal Func<bool> m_ready;
        internal int m_phase, m_frame;
        internal bool m_done;

        internal Coroutine(MonoBehaviour _owner, IEnumerator _root)
        {
            m_owner = _owner;
            m_root = _root;
            m_stack.Push(_root);
        }
    }

    /// <summary>Resumes after a number of seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        /// <summary>Waits the given seconds.</summary>
        public WaitForSeconds(float _seconds) { m_seconds = _seconds; }
    }

    /// <summary>Resumes after the next FixedUpdate.</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>Resumes at the end of the frame.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A yield that keeps the coroutine waiting while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        /// <summary>True while the coroutine must wait.</summary>
        public abstract bool keepWaiting { get; }

        /// <summary>Enumerator form.</summary>
        public object Current => null;
        /// <summary>Enumerator form.</summary>
        public bool MoveNext() => keepWaiting;
        /// <summary>Enumerator form.</summary>
        public virtual void Reset() { }
    }

    /// <summary>Waits while a condition holds.</summary>
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;

        /// <summary>Waits while the predicate is true.</summary>
        public WaitWhile(Func<bool> _predicate) { m_predicate = _predicate; }

        /// <summary>The predicate's value.</summary>
        public override bool keepWaiting => m_predicate();
    }

    /// <summary>An operation that completes later (scene unload, web request); yieldable.</summary>
    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_done;

        /// <summary>Whether it has completed.</summary>
        public bool isDone => m_done;

        internal void Complete() => m_done = true;
    }

    #endregion
}
