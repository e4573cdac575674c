// Stand-in for Unity's coroutine types: Coroutine and the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of the objects a coroutine yields to wait.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>Waits the given seconds of game time (scaled by Time.timeScale).</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>Waits the given seconds of unscaled time.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double m_Until;

        public WaitForSecondsRealtime(float time)
        {
            m_Until = Time.s_Unscaled + time;
        }

        public override bool keepWaiting
        {
            get { return Time.s_Unscaled < m_Until; }
        }
    }

    /// <summary>Resumes after all cameras and GUI of the frame, after LateUpdate.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>A yield instruction that waits while keepWaiting is true (checked once a frame).</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    /// <summary>Waits until the predicate is true.</summary>
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !m_Predicate(); }
        }
    }

    /// <summary>Waits while the predicate is true.</summary>
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return m_Predicate(); }
        }
    }

    /// <summary>An operation that finishes later; a coroutine yielding it resumes when it is done.</summary>
    public class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;

        public bool isDone
        {
            get { return m_IsDone; }
        }

        public float progress
        {
            get { return m_IsDone ? 1f : 0f; }
        }

        public event Action<AsyncOperation> completed;

        /// <summary>Marks the operation done (on the main thread) and raises completed.</summary>
        internal void Finish()
        {
            m_IsDone = true;
            completed?.Invoke(this);
        }
    }

    /// <summary>A running coroutine: a stack of enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        object m_Wait;
        long m_WaitFrame;
        double m_WaitUntilTime;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Stack.Clear();
        }

        internal bool WaitsFor(Coroutine other)
        {
            return !m_Done && ReferenceEquals(m_Wait, other);
        }

        internal bool WaitsForEndOfFrame
        {
            get { return m_Wait is WaitForEndOfFrame; }
        }

        /// <summary>Whether what the coroutine waits for is over, checked in the frame's coroutine pass.</summary>
        internal bool Ready(long frame)
        {
            if (m_Done)
            {
                return false;
            }
            if (m_Wait == null)
            {
                return frame > m_WaitFrame;
            }
            if (m_Wait is WaitForSeconds)
            {
                return frame > m_WaitFrame && Time.s_Time >= m_WaitUntilTime;
            }
            if (m_Wait is Coroutine c)
            {
                return c.m_Done;
            }
            if (m_Wait is AsyncOperation op)
            {
                return op.isDone;
            }
            if (m_Wait is WaitForEndOfFrame)
            {
                return true;
            }
            return frame > m_WaitFrame;
        }

        /// <summary>Runs the coroutine up to its next wait; nested enumerators run within it.</summary>
        internal void Step()
        {
            while (!m_Done)
            {
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Stop();
                    Debug.LogException(e, m_Owner);
                    return;
                }
                if (m_Done)
                {
                    return; // stopped from within its own step (StopAllCoroutines in the body)
                }
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0)
                    {
                        m_Done = true;
                        EngineLoop.ResumeWaitersOf(this);
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                m_WaitFrame = Time.frameCount;
                if (current is IEnumerator nested)
                {
                    if (nested is CustomYieldInstruction cy)
                    {
                        if (!cy.keepWaiting)
                        {
                            continue;
                        }
                        m_Stack.Push(nested);
                        m_Wait = null;
                        return;
                    }
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = current;
                if (current is WaitForSeconds w)
                {
                    m_WaitUntilTime = Time.s_Time + w.m_Seconds;
                }
                if (current is Coroutine c && c.m_Done)
                {
                    continue;
                }
                return;
            }
        }
    }
}
