// Stand-in for Unity's animation (UnityEngine.Animator, RuntimeAnimatorController, AnimationClip, AnimatorStateInfo): named states timed by their clips, no poses.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }

    public class AnimationClip : Object
    {
        [SerializeField] internal float m_Length;
        [SerializeField] internal bool m_Loop;
        public float length => m_Length;
        public bool isLooping => m_Loop;
    }

    /// <summary>One state per clip, named as the clip; the first is the default state.</summary>
    public class RuntimeAnimatorController : Object
    {
        [SerializeField] internal AnimationClip[] clips = new AnimationClip[0];
        public AnimationClip[] animationClips => clips;
    }

    public struct AnimatorStateInfo
    {
        readonly string state;
        internal AnimatorStateInfo(string state, float normalizedTime, float length) { this.state = state; this.normalizedTime = normalizedTime; this.length = length; }
        public float normalizedTime { get; }
        public float length { get; }
        public bool IsName(string name) => state != null && (name == state || name == "Base Layer." + state);
    }

    public class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController m_Controller;
        public float speed = 1f;
        public AnimatorCullingMode cullingMode;
        public bool keepAnimatorStateOnDisable;

        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        AnimationClip cur, next;
        float curTime, nextTime, fade, faded;

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set { m_Controller = value; Rewind(); } }

        AnimationClip First => m_Controller ? m_Controller.clips.FirstOrDefault() : null;
        void Rewind() { cur = First; curTime = 0f; next = null; }
        AnimationClip State(string name)
        {
            AnimationClip s = m_Controller ? m_Controller.clips.FirstOrDefault(c => c.name == name || "Base Layer." + c.name == name) : null;
            if (!s) Debug.LogWarning($"Animator.GotoState: State could not be found ({name})");
            return s;
        }

        /// <summary>
        /// The layer argument is ignored, since this stub has one layer, and the state is searched
        /// among the controller's clips whatever layer is passed.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            AnimationClip s = State(stateName);
            if (!s) return;
            if (cur == null) Rewind();
            if (float.IsNegativeInfinity(normalizedTime))
            {
                if (s == cur && next == null) return;
                normalizedTime = 0f;
            }
            cur = s; curTime = normalizedTime * s.length; next = null;
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            AnimationClip s = State(stateName);
            if (!s) return;
            if (cur == null) Rewind();
            next = s; nextTime = fixedTimeOffset; fade = fixedTransitionDuration; faded = 0f;
            if (fade <= 0f) Advance(0f);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (cur == null) Rewind();
            return cur == null ? default : new AnimatorStateInfo(cur.name, cur.length > 0f ? curTime / cur.length : 0f, cur.length);
        }
        public bool IsInTransition(int layerIndex) => next != null;
        /// <summary>
        /// The value is only stored: nothing reads it, so it starts no transition, while in Unity
        /// bool parameters can drive a controller's transitions.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;

        /// <summary>Moves the states on by deltaTime scaled by speed: the crossfade completes after its duration, a
        /// one-shot state that reaches its clip's end returns to the first state, looping states go round.</summary>
        public void Update(float deltaTime)
        {
            if (cur == null) Rewind();
            if (cur != null) Advance(deltaTime * speed);
        }

        void Advance(float dt)
        {
            curTime += dt;
            if (next != null)
            {
                nextTime += dt; faded += dt;
                if (faded >= fade) { cur = next; curTime = nextTime; next = null; }
            }
            // The return to the first state at a clip's end is fixed here; in Unity what follows a
            // finished state depends on the controller's transitions.
            if (next == null && !cur.isLooping && curTime >= cur.length && cur != First)
            {
                curTime -= cur.length;
                cur = First;
            }
        }

        void Update() => Update(Time.deltaTime);
        void OnDisable() { if (!keepAnimatorStateOnDisable) Rewind(); }
    }
}
