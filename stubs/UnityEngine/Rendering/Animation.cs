// Stand-in for Unity's Animation, Animator and Timeline's PlayableDirector: clip/state times advance with Time.time while playing; nothing is posed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    /// <summary>A clip is engine data: its name and length are what the stand-in knows of it.</summary>
    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    /// <summary>A clip on an Animation component; while enabled its time moves by speed with Time.time and it stops (rewound) at its end.</summary>
    public sealed class AnimationState
    {
        internal Animation owner;
        float t, last, s = 1f;
        bool on;
        public string name { get; internal set; }
        public AnimationClip clip { get; internal set; }
        public float length => clip.length;
        public float speed { get => s; set { Sync(); s = value; } }
        public float time { get { Sync(); return t; } set { Sync(); t = value; } }
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }
        public bool enabled { get { Sync(); return on; } set { Sync(); on = value; } }
        internal void Sync()
        {
            float now = Time.time;
            if (on && owner.isActiveAndEnabled)
            {
                t += (now - last) * s;
                if ((s > 0f && t >= length) || (s < 0f && t <= 0f)) { on = false; t = 0f; }
            }
            last = now;
        }
    }

    public sealed class Animation : Behaviour
    {
        /// <summary>The default clip, played by Play().</summary>
        public AnimationClip clip;
        [SerializeField] AnimationClip[] m_Animations;
        Dictionary<string, AnimationState> states;
        Dictionary<string, AnimationState> States
        {
            get
            {
                if (states != null) return states;
                states = new Dictionary<string, AnimationState>();
                foreach (var c in m_Animations.Append(clip)) if (c != null && !states.ContainsKey(c.name)) states[c.name] = new AnimationState { owner = this, name = c.name, clip = c };
                return states;
            }
        }
        public void AddClip(AnimationClip clip, string newName)
        {
            var all = States;
            m_Animations = m_Animations.Append(clip).ToArray();
            all[newName] = new AnimationState { owner = this, name = newName, clip = clip };
        }
        public AnimationState this[string name] => States.TryGetValue(name, out var s) ? s : null;
        public bool Play() => clip != null && Play(clip.name);
        /// <summary>Plays the named clip from its current time; the other clips stop and rewind.</summary>
        public bool Play(string animation)
        {
            var s = this[animation];
            if (s == null) { Debug.LogWarning($"The AnimationState could not be played because it couldn't be found!\nPlease attach an animation clip with the name '{animation}' to this animation."); return false; }
            foreach (var o in States.Values) if (o != s && o.enabled) { o.enabled = false; o.time = 0f; }
            s.enabled = true;
            return true;
        }
        public void Stop() { foreach (var s in States.Values) { s.enabled = false; s.time = 0f; } }
        public void Sample() { foreach (var s in States.Values) s.Sync(); }
    }

    /// <summary>The controller is engine data: here its states are its clips (state name = clip name, on the base layer; the first is the default).</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float length { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    /// <summary>One layer; the current state's time moves by speed with Time.time (and Update(dt)); parameters are kept as set.</summary>
    public class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController m_Controller;
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        AnimationClip state;
        float t, last = Time.time, s = 1f;

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set { Sync(); m_Controller = value; state = null; t = 0f; } }
        public float speed { get => s; set { Sync(); s = value; } }
        AnimationClip State => state ?? (state = m_Controller?.animationClips.FirstOrDefault());
        void Sync() { float now = Time.time; if (isActiveAndEnabled && State != null) t += (now - last) * s; last = now; }
        public void Update(float deltaTime) { Sync(); if (State != null) t += deltaTime * s; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Sync();
            var c = State;
            return c == null ? default : new AnimatorStateInfo { fullPathHash = StringToHash("Base Layer." + c.name), length = c.length, normalizedTime = c.length > 0f ? t / c.length : 0f };
        }
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        /// <summary>Goes to the state with that short or full-path hash; normalizedTime -infinity keeps the time of the current state.</summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Sync();
            var c = m_Controller?.animationClips.FirstOrDefault(x => StringToHash(x.name) == stateNameHash || StringToHash("Base Layer." + x.name) == stateNameHash);
            if (c == null) { Debug.LogWarning("Animator.GotoState: State could not be found"); return; }
            if (!float.IsNegativeInfinity(normalizedTime)) t = normalizedTime * c.length;
            else if (c != State) t = 0f;
            // The state changes at once here; Unity applies Play at the animator's next update, so
            // GetCurrentAnimatorStateInfo in the same frame still gives the old state.
            state = c;
        }

        /// <summary>
        /// Any name is stored here; Unity sets only parameters the controller defines and warns
        /// about other names.
        /// </summary>
        public void SetFloat(string name, float value) => parameters[name] = value;
        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetInteger(string name, int value) => parameters[name] = value;
        /// <summary>A trigger is kept as a bool that is set (GetBool reads it, as in Unity).</summary>
        public void SetTrigger(string name) => parameters[name] = true;
        public float GetFloat(string name) => parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public bool GetBool(string name) => parameters.TryGetValue(name, out var v) && v is bool b && b;
        public int GetInteger(string name) => parameters.TryGetValue(name, out var v) && v is int i ? i : 0;

        /// <summary>CRC-32 of the UTF-8 name.</summary>
        public static int StringToHash(string name)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (0u - (c & 1u)));
            }
            return (int)~c;
        }
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }
    public enum DirectorWrapMode { Hold = 0, Loop = 1, None = 2 }

    /// <summary>A timeline or other playable asset: engine data, of which the stand-in uses the duration.</summary>
    public abstract class PlayableAsset : Object
    {
        public virtual double duration => double.PositiveInfinity;
    }

    public struct Playable
    {
        internal PlayableDirector director;
        public void SetSpeed(double value) { director.Sync(); director.speed = value; }
    }

    public struct PlayableGraph
    {
        internal PlayableDirector director;
        public bool IsValid() => director != null && director.graph;
        public Playable GetRootPlayable(int index) => new Playable { director = director };
    }

    /// <summary>While playing, time moves by the root speed with Time.time; at the asset's duration it holds, loops or stops per extrapolationMode.</summary>
    public class PlayableDirector : Behaviour
    {
        public PlayableAsset playableAsset;
        public DirectorWrapMode extrapolationMode = DirectorWrapMode.Hold;
        public double initialTime;
        internal bool graph;
        internal double speed = 1;
        double t;
        float last;
        bool playing;

        public double duration => playableAsset == null ? 0 : playableAsset.duration;
        public double time { get { Sync(); return t; } set { Sync(); t = value; } }
        public PlayState state { get { Sync(); return playing ? PlayState.Playing : PlayState.Paused; } }
        public PlayableGraph playableGraph => new PlayableGraph { director = this };

        /// <summary>Builds the graph if there is none (starting at initialTime) and plays; after Pause it resumes.</summary>
        public void Play()
        {
            Sync();
            if (playableAsset == null) return;
            if (!graph) { graph = true; speed = 1; t = initialTime; }
            playing = true;
        }
        public void Pause() { Sync(); playing = false; }
        public void Stop() { Sync(); playing = false; graph = false; t = initialTime; }
        public void Evaluate() { Sync(); if (playableAsset != null && !graph) { graph = true; speed = 1; } }

        internal void Sync()
        {
            float now = Time.time;
            if (playing && isActiveAndEnabled)
            {
                t += (now - last) * speed;
                double d = duration;
                if (t >= d)
                {
                    if (extrapolationMode == DirectorWrapMode.Hold) t = d;
                    else if (extrapolationMode == DirectorWrapMode.Loop) t = d > 0 ? t % d : 0;
                    else { playing = false; graph = false; t = initialTime; }
                }
            }
            last = now;
        }
    }
}
