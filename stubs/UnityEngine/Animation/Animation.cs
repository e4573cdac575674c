// Stand-in for Unity's animation types (Animator, legacy Animation, clips, avatars): they keep their values
// and the clips they hold; no pose is ever applied to the bones.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        LeftFoot = 5,
        RightFoot = 6,
        LeftHand = 17
    }

    /// <summary>Keyframed motion, imported with a model.</summary>
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public bool legacy { get; set; }
        public bool isHumanMotion { get; set; }

        /// <summary>Poses the object at the given time: clips carry no curves in the stand-in, so nothing moves.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
        }
    }

    /// <summary>A model's bone mapping.</summary>
    public class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    /// <summary>An animator state machine asset.</summary>
    public class RuntimeAnimatorController : Object
    {
    }

    /// <summary>Drives a model's bones from clips or a playable graph.</summary>
    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }

        public bool isHuman
        {
            get { return avatar != null && avatar.isHuman; }
        }

        /// <summary>Root motion needs clips with root curves; the stand-in's clips have none.</summary>
        public bool hasRootMotion
        {
            get { return false; }
        }

        /// <summary>The transform mapped to a human bone: the stand-in's avatars map none.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            return null;
        }
    }

    /// <summary>One clip's playback state inside a legacy Animation.</summary>
    public sealed class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
        }

        public AnimationClip clip { get; private set; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float time { get; set; }

        public float length
        {
            get { return clip != null ? clip.length : 0f; }
        }
    }

    /// <summary>Legacy animation component: named clip states, play and cross-fade.</summary>
    public class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> m_States = new List<AnimationState>();
        string m_Playing;

        public bool playAutomatically { get; set; } = true;

        /// <summary>The state of the clip with that name, or null.</summary>
        public AnimationState this[string name]
        {
            get { return m_States.Find(s => s.name == name); }
        }

        public IEnumerator GetEnumerator()
        {
            return m_States.GetEnumerator();
        }

        public bool Play(string animation)
        {
            AnimationState s = this[animation];
            if (s == null)
            {
                return false;
            }
            foreach (AnimationState other in m_States)
            {
                other.enabled = false;
            }
            s.enabled = true;
            s.weight = 1f;
            s.time = 0f;
            m_Playing = animation;
            return true;
        }

        /// <summary>Fades are instant in the stand-in.</summary>
        public void CrossFade(string animation, float fadeLength)
        {
            Play(animation);
        }

        /// <summary>Plays the clip once the current one is done; stand-in clips end at once, so it plays now.</summary>
        public AnimationState CrossFadeQueued(string animation, float fadeLength)
        {
            Play(animation);
            return this[animation];
        }

        public bool isPlaying
        {
            get { return m_Playing != null; }
        }

        public bool IsPlaying(string name)
        {
            return m_Playing == name;
        }

        public void Stop()
        {
            foreach (AnimationState s in m_States)
            {
                s.enabled = false;
                s.time = 0f;
            }
            m_Playing = null;
        }

        /// <summary>Applies the enabled states' pose now: clips carry no curves in the stand-in, so nothing moves.</summary>
        public void Sample()
        {
        }
    }
}
