// Stand-in for Unity's UnityEngine.Events (the real one ships with the Unity engine, which is not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>A parameterless callback.</summary>
    public delegate void UnityAction();

    /// <summary>A one-argument callback.</summary>
    public delegate void UnityAction<T0>(T0 _arg0);

    /// <summary>Common listener list of the UnityEvent forms.</summary>
    public abstract class UnityEventBase
    {
        /// <summary>The listeners, in the order added.</summary>
        protected readonly List<Delegate> m_listeners = new List<Delegate>();

        /// <summary>Takes another event's listeners, re-pointing each target through the map (used by Instantiate).</summary>
        internal void CopyListeners(UnityEventBase _src, Func<object, object> _map)
        {
            foreach (Delegate d in _src.m_listeners)
            {
                object target = _map(d.Target);
                m_listeners.Add(target == d.Target ? d : Delegate.CreateDelegate(d.GetType(), target, d.Method));
            }
        }

        /// <summary>Calls each listener (a copy, so listeners may change the list); an exception is logged and the rest still run.</summary>
        protected void Raise(Action<Delegate> _call)
        {
            foreach (Delegate d in m_listeners.ToArray())
            {
                try
                {
                    _call(d);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    /// <summary>An event without arguments.</summary>
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        /// <summary>Adds a listener.</summary>
        public void AddListener(UnityAction _call) => m_listeners.Add(_call);
        /// <summary>Calls the listeners.</summary>
        public void Invoke() => Raise(_d => ((UnityAction)_d)());
    }

    /// <summary>An event with one argument.</summary>
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        /// <summary>Adds a listener.</summary>
        public void AddListener(UnityAction<T0> _call) => m_listeners.Add(_call);
        /// <summary>Calls the listeners.</summary>
        public void Invoke(T0 _arg) => Raise(_d => ((UnityAction<T0>)_d)(_arg));
    }
}
