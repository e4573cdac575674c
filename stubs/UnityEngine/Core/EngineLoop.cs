// Stand-in for Unity's player loop: the frame the player and the tests drive, one 1/60 s step at a time.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Runs frames as Unity's player loop does: Start, Update, Invoke, coroutines, awaited continuations, LateUpdate, OnGUI (once),
    /// end-of-frame coroutines, then the Destroy calls of the frame, and OnApplicationQuit after the frame in which the game
    /// asked to quit. Called by the player stand-in and the tests.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Game time of one frame.</summary>
        const float FrameSeconds = 1f / 60f;

        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        static readonly List<KeyValuePair<Object, double>> s_DestroyQueue = new List<KeyValuePair<Object, double>>();
        static readonly List<PendingRequest> s_Requests = new List<PendingRequest>();
        static long s_Serial;
        static bool s_Quit;

        sealed class InvokeEntry
        {
            public MonoBehaviour owner;
            public string method;
            public double at;
        }

        sealed class PendingRequest
        {
            public Task task;
            public Action finish;
            public bool waited;
        }

        /// <summary>Runs one frame of 1/60 s game time.</summary>
        public static void RunFrame()
        {
            WaitForRequests();
            // Each frame advances game time by exactly 1/60 s, whatever the wall-clock time,
            // whereas Unity's deltaTime follows the real length of the frame.
            Time.Advance(FrameSeconds);
            long frame = Time.frameCount;

            RunStarts();
            // No FixedUpdate or physics step runs before Update here, unlike Unity's loop, which
            // calls FixedUpdate on its fixed timestep first.
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Started && mb.m_EnabledState && !mb.m_Destroyed && mb.HasMessage("Update"))
                {
                    mb.SendMessageInternal("Update");
                }
            }
            RunInvokes();
            RunCoroutines(frame, false);
            UnitySynchronizationContext.Main.ExecuteTasks();
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Started && mb.m_EnabledState && !mb.m_Destroyed && mb.HasMessage("LateUpdate"))
                {
                    mb.SendMessageInternal("LateUpdate");
                }
            }
            // OnGUI is sent once per frame here, while Unity calls it at least twice (a layout and
            // a repaint event) and again for each input event.
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Started && mb.m_EnabledState && !mb.m_Destroyed && mb.HasMessage("OnGUI"))
                {
                    mb.SendMessageInternal("OnGUI");
                }
            }
            GUI.EndFrame();
            RunCoroutines(frame, true);
            // Objects handed to Destroy during the frame stay alive through OnGUI and the
            // end-of-frame coroutines here, whereas Unity destroys them after the Update loop and
            // before rendering.
            RunDestroys();
            Input.EndFrame();
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_Coroutines.RemoveAll(c => c.m_Done);
            if (Application.StandInQuitRequested)
            {
                Quit();
            }
        }

        /// <summary>The player quits: OnApplicationQuit on every active script, once, as Unity sends it before closing.</summary>
        public static void Quit()
        {
            if (s_Quit)
            {
                return;
            }
            s_Quit = true;
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_EnabledState && !mb.m_Destroyed && mb.HasMessage("OnApplicationQuit"))
                {
                    mb.SendMessageInternal("OnApplicationQuit");
                }
            }
        }

        /// <summary>Destroys every object and clears all engine state: time 0, Random reseeded, no input.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.AllLive().ToArray())
            {
                if (!go.m_Destroyed && go.transform.parent == null)
                {
                    Object.DestroyNow(go);
                }
            }
            GameObject.ResetAll();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_DestroyQueue.Clear();
            s_Requests.Clear();
            s_Quit = false;
            UnitySynchronizationContext.Main.Clear();
            Time.ResetTime();
            Random.InitState(0);
            Input.ResetAll();
            PlayerPrefs.ResetCache();
            Application.ResetState();
            Graphics.ResetState();
            EventSystems.EventSystem.ResetAll();
            GUIUtility.systemCopyBuffer = "";
            Cursor.visible = true;
        }

        static void RunStarts()
        {
            while (true)
            {
                List<MonoBehaviour> pending = s_Behaviours.FindAll(b => !b.m_Started && b.m_EnabledState && !b.m_Destroyed);
                if (pending.Count == 0)
                {
                    return;
                }
                foreach (MonoBehaviour mb in pending)
                {
                    if (!mb.m_Started && mb.m_EnabledState && !mb.m_Destroyed)
                    {
                        mb.m_Started = true;
                        mb.SendMessageInternal("Start");
                    }
                }
            }
        }

        // ---------------------------------------------------------------- behaviours

        /// <summary>Adds a new script to the loop, ordered by [DefaultExecutionOrder] then by creation.</summary>
        internal static void Register(MonoBehaviour mb)
        {
            var attr = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            mb.m_Order = attr != null ? attr.order : 0;
            mb.m_Serial = ++s_Serial;
            int i = s_Behaviours.Count;
            while (i > 0 && s_Behaviours[i - 1].m_Order > mb.m_Order)
            {
                i--;
            }
            s_Behaviours.Insert(i, mb);
        }

        // ---------------------------------------------------------------- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            s_Coroutines.Add(c);
            c.Step();
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if (c.m_Owner == owner && c.m_Routine == routine)
                {
                    c.Stop();
                }
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if (ReferenceEquals(c.m_Owner, owner))
                {
                    c.Stop();
                }
            }
        }

        /// <summary>A coroutine that yielded another one resumes as soon as that one ends, as in Unity.</summary>
        internal static void ResumeWaitersOf(Coroutine finished)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.WaitsFor(finished))
                {
                    c.Step();
                }
            }
        }

        static void RunCoroutines(long frame, bool endOfFrame)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.WaitsForEndOfFrame == endOfFrame && c.Ready(frame))
                {
                    c.Step();
                }
            }
        }

        // ---------------------------------------------------------------- invoke

        internal static void AddInvoke(MonoBehaviour owner, string method, float time)
        {
            s_Invokes.Add(new InvokeEntry { owner = owner, method = method, at = Time.s_Time + time });
        }

        internal static void CancelInvokes(MonoBehaviour owner)
        {
            s_Invokes.RemoveAll(e => ReferenceEquals(e.owner, owner));
        }

        static void RunInvokes()
        {
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(e) || Time.s_Time + 1e-9 < e.at)
                {
                    continue;
                }
                s_Invokes.Remove(e);
                if (e.owner.m_Destroyed)
                {
                    continue;
                }
                MethodInfo m = null;
                for (Type t = e.owner.GetType(); t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(e.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.method + " couldn't be called.");
                    continue;
                }
                try
                {
                    m.Invoke(e.owner, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex, e.owner);
                }
            }
        }

        // ---------------------------------------------------------------- destroy

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_DestroyQueue.Add(new KeyValuePair<Object, double>(obj, Time.s_Time + delay));
        }

        static void RunDestroys()
        {
            while (true)
            {
                var due = s_DestroyQueue.FindAll(p => Time.s_Time + 1e-9 >= p.Value);
                if (due.Count == 0)
                {
                    return;
                }
                s_DestroyQueue.RemoveAll(p => Time.s_Time + 1e-9 >= p.Value);
                foreach (var p in due)
                {
                    Object.DestroyNow(p.Key);
                }
            }
        }

        // ---------------------------------------------------------------- web requests

        /// <summary>
        /// Tracks background work (a web request); before each frame the loop waits for it (at most 10 s),
        /// then calls finish on the main thread, so each answer lands on a fixed frame.
        /// </summary>
        internal static void TrackRequest(Task task, Action finish)
        {
            s_Requests.Add(new PendingRequest { task = task, finish = finish });
        }

        static void WaitForRequests()
        {
            foreach (PendingRequest r in s_Requests.ToArray())
            {
                if (!r.waited)
                {
                    r.waited = true;
                    try
                    {
                        // Unity never blocks a frame on a web request; here a request still
                        // running after 10 s is not waited for again, and it is finished on the
                        // first later frame that finds it completed.
                        r.task.Wait(TimeSpan.FromSeconds(10));
                    }
                    catch (AggregateException)
                    {
                    }
                }
                if (r.task.IsCompleted)
                {
                    s_Requests.Remove(r);
                    try
                    {
                        r.finish();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
