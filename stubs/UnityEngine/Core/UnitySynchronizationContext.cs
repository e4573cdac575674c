// Stand-in for Unity's UnitySynchronizationContext: awaits in scripts resume on the main thread, in the frame.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// The main thread's context: continuations posted to it (an `await` in a script, Task.Yield) run once a frame,
    /// after Update and the coroutines, as Unity's player loop runs its delayed tasks.
    /// </summary>
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        internal static readonly UnitySynchronizationContext Main = new UnitySynchronizationContext();

        readonly List<KeyValuePair<SendOrPostCallback, object>> m_Queue = new List<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Queue)
            {
                m_Queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            d(state);
        }

        /// <summary>Runs what was posted before this frame's turn; what those post runs next frame.</summary>
        internal void ExecuteTasks()
        {
            KeyValuePair<SendOrPostCallback, object>[] due;
            lock (m_Queue)
            {
                due = m_Queue.ToArray();
                m_Queue.Clear();
            }
            foreach (var task in due)
            {
                try
                {
                    task.Key(task.Value);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal void Clear()
        {
            lock (m_Queue)
            {
                m_Queue.Clear();
            }
        }
    }
}
