// Stand-in for Unity's MonoBehaviour: the game's scripts, with their messages called in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of the game's scripts: messages (Awake, OnEnable, Start, Update...) are found by reflection.</summary>
    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_Awoken;
        internal bool m_EnabledState;
        internal bool m_Started;
        internal int m_Order;
        internal long m_Serial;

        internal override Component CloneFor(GameObject owner)
        {
            MonoBehaviour c = (MonoBehaviour)base.CloneFor(owner);
            c.m_Awoken = false;
            c.m_EnabledState = false;
            c.m_Started = false;
            return c;
        }

        // ---------------------------------------------------------------- messages

        static MethodInfo FindMessage(Type type, string message)
        {
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue((type, message), out MethodInfo found))
                {
                    return found;
                }
                MethodInfo m = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m != null)
                    {
                        break;
                    }
                }
                s_Messages[(type, message)] = m;
                return m;
            }
        }

        internal bool HasMessage(string message)
        {
            return FindMessage(GetType(), message) != null;
        }

        /// <summary>Calls a message if the script has it; an exception is logged, as Unity does.</summary>
        internal void SendMessageInternal(string message)
        {
            MethodInfo m = FindMessage(GetType(), message);
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (result is IEnumerator routine && message == "Start")
                {
                    StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
        }

        /// <summary>The object became active (or the script enabled): Awake once, then OnEnable.</summary>
        internal void Activate()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (!m_Awoken)
            {
                m_Awoken = true;
                SendMessageInternal("Awake");
                if (m_Destroyed || !gameObject.activeInHierarchy)
                {
                    return;
                }
            }
            if (enabled && !m_EnabledState)
            {
                m_EnabledState = true;
                SendMessageInternal("OnEnable");
            }
        }

        /// <summary>The object became inactive: OnDisable and its coroutines stop.</summary>
        internal void Deactivate()
        {
            EngineLoop.StopCoroutines(this);
            CallDisable();
        }

        internal void CallDisable()
        {
            if (m_EnabledState)
            {
                m_EnabledState = false;
                SendMessageInternal("OnDisable");
            }
        }

        internal void CallDestroy()
        {
            EngineLoop.StopCoroutines(this);
            EngineLoop.CancelInvokes(this);
            if (m_Awoken)
            {
                m_Awoken = false;
                SendMessageInternal("OnDestroy");
            }
        }

        // ---------------------------------------------------------------- coroutines

        /// <summary>Starts a coroutine: it runs to its first yield at once, then resumes after each Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Stop();
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            EngineLoop.StopCoroutine(this, routine);
        }

        public void StopAllCoroutines()
        {
            EngineLoop.StopCoroutines(this);
        }

        // ---------------------------------------------------------------- invoke

        /// <summary>Calls the named method after time seconds of game time.</summary>
        public void Invoke(string methodName, float time)
        {
            EngineLoop.AddInvoke(this, methodName, time);
        }

    }
}
