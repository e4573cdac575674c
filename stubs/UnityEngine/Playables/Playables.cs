// Stand-in for Unity's Playables (UnityEngine.Playables, UnityEngine.Animations): graphs, clip playables and
// animation outputs keep their wiring and their time, which runs on game time while the graph plays; no pose is applied.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        GameTime = 1,
        Manual = 3
    }

    /// <summary>A graph of playables and outputs, handled by value as in Unity.</summary>
    public struct PlayableGraph
    {
        internal GraphData m_Data;

        internal sealed class GraphData
        {
            public string name;
            public bool valid = true;
            public bool playing;
            public DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
            public readonly List<Animations.AnimationPlayableOutput.OutputData> outputs = new List<Animations.AnimationPlayableOutput.OutputData>();
            public readonly List<Animations.AnimationClipPlayable.ClipData> playables = new List<Animations.AnimationClipPlayable.ClipData>();

            /// <summary>Whether time runs on its own: playing, on the game clock.</summary>
            public bool Running
            {
                get { return valid && playing && mode != DirectorUpdateMode.Manual; }
            }

            public float Now
            {
                get { return Time.time; }
            }
        }

        public static PlayableGraph Create(string name)
        {
            return new PlayableGraph { m_Data = new GraphData { name = name } };
        }

        public bool IsValid()
        {
            return m_Data != null && m_Data.valid;
        }

        public void Destroy()
        {
            if (m_Data == null)
            {
                return;
            }
            foreach (var p in m_Data.playables)
            {
                p.valid = false;
            }
            m_Data.valid = false;
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
            Rebase(g => g.mode = value);
        }

        public void Play()
        {
            Rebase(g => g.playing = true);
        }

        public void Stop()
        {
            Rebase(g => g.playing = false);
        }

        /// <summary>Fixes every playable's current time, applies the change, then lets time run on from there.</summary>
        void Rebase(System.Action<GraphData> change)
        {
            var times = new List<double>();
            foreach (var p in m_Data.playables)
            {
                times.Add(p.Time);
            }
            change(m_Data);
            for (int i = 0; i < times.Count; i++)
            {
                m_Data.playables[i].SetTime(times[i]);
            }
        }

        /// <summary>Applies the graph's outputs to their targets: no pose is applied in the stand-in.</summary>
        public void Evaluate()
        {
        }

        /// <summary>Moves every playable on by deltaTime (at its speed), then evaluates.</summary>
        public void Evaluate(float deltaTime)
        {
            foreach (var p in m_Data.playables)
            {
                p.SetTime(p.Time + deltaTime * p.speed);
            }
        }

        public PlayableOutput GetOutput(int index)
        {
            return new PlayableOutput { m_Data = m_Data.outputs[index] };
        }
    }

    /// <summary>A graph output of any kind; cast to the kind it was created as.</summary>
    public struct PlayableOutput
    {
        internal Animations.AnimationPlayableOutput.OutputData m_Data;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    /// <summary>Plays one clip inside a graph.</summary>
    public struct AnimationClipPlayable
    {
        internal ClipData m_Data;

        internal sealed class ClipData
        {
            public PlayableGraph.GraphData graph;
            public AnimationClip clip;
            public bool valid = true;
            public double baseTime;
            public float baseAt;
            public double speed = 1.0;
            public bool footIK = true;
            public bool playableIK;

            public double Time
            {
                get { return graph.Running ? baseTime + (graph.Now - baseAt) * speed : baseTime; }
            }

            public void SetTime(double t)
            {
                baseTime = t;
                baseAt = graph.Now;
            }
        }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var data = new ClipData { graph = graph.m_Data, clip = clip };
            data.SetTime(0);
            graph.m_Data.playables.Add(data);
            return new AnimationClipPlayable { m_Data = data };
        }

        public bool IsValid()
        {
            return m_Data != null && m_Data.valid && m_Data.graph.valid;
        }

        public void Destroy()
        {
            if (m_Data != null)
            {
                m_Data.valid = false;
                m_Data.graph.playables.Remove(m_Data);
            }
        }

        public AnimationClip GetAnimationClip()
        {
            return m_Data.clip;
        }

        /// <summary>Local time in seconds; runs at the playable's speed while the graph plays on game time.</summary>
        public double GetTime()
        {
            return m_Data.Time;
        }

        public void SetTime(double value)
        {
            m_Data.SetTime(value);
        }

        public void SetSpeed(double value)
        {
            double now = m_Data.Time;
            m_Data.speed = value;
            m_Data.SetTime(now);
        }

        public void SetApplyFootIK(bool value)
        {
            m_Data.footIK = value;
        }

        public void SetApplyPlayableIK(bool value)
        {
            m_Data.playableIK = value;
        }
    }

    /// <summary>Feeds a playable's animation to an Animator.</summary>
    public struct AnimationPlayableOutput
    {
        internal OutputData m_Data;

        internal sealed class OutputData
        {
            public string name;
            public Animator target;
            public AnimationClipPlayable source;
        }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var data = new OutputData { name = name, target = target };
            graph.m_Data.outputs.Add(data);
            return new AnimationPlayableOutput { m_Data = data };
        }

        public static explicit operator AnimationPlayableOutput(PlayableOutput output)
        {
            return new AnimationPlayableOutput { m_Data = output.m_Data };
        }

        public void SetSourcePlayable(AnimationClipPlayable value)
        {
            m_Data.source = value;
        }
    }
}
