// Stand-in for Unity's animation system, not the real engine; it holds only what this project
// calls. A controller is a list of states (name + clip) on one layer; Play starts a state, the
// frame loop advances its normalized time by dt / clip length, and a finished state falls back
// to the controller's first state. An override controller replaces clips by the original clip.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class AnimationEvent
    {
        public string functionName;
        public float time;
    }

    public sealed class AnimationClip : Object
    {
        public float length;
        public float frameRate = 30f;
        public bool humanMotion = true;
        public AnimationEvent[] events = new AnimationEvent[0];
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        public readonly List<KeyValuePair<string, AnimationClip>> States = new List<KeyValuePair<string, AnimationClip>>();
        public readonly List<AnimatorControllerParameter> Parameters = new List<AnimatorControllerParameter>();
        public virtual AnimationClip[] animationClips => States.Select(s => s.Value).Where(c => c != null).Distinct().ToArray();
        internal virtual RuntimeAnimatorController Base => this;
        internal virtual AnimationClip ClipFor(AnimationClip original) => original;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly RuntimeAnimatorController _original;
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController(RuntimeAnimatorController controller) { _original = controller; }
        public RuntimeAnimatorController runtimeAnimatorController => _original;
        internal override RuntimeAnimatorController Base => _original.Base;
        public override AnimationClip[] animationClips => _original.animationClips.Select(ClipFor).ToArray();
        public int overridesCount => _original.animationClips.Length;
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            list.Clear();
            foreach (AnimationClip c in _original.animationClips)
            {
                AnimationClip o;
                list.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, _overrides.TryGetValue(c, out o) ? o : null));
            }
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            foreach (var kv in list) { if (kv.Value != null) _overrides[kv.Key] = kv.Value; else _overrides.Remove(kv.Key); }
        }
        public AnimationClip this[AnimationClip c] { get { AnimationClip o; return _overrides.TryGetValue(c, out o) ? o : c; } set { _overrides[c] = value; } }
        internal override AnimationClip ClipFor(AnimationClip original) { AnimationClip o; return original != null && _overrides.TryGetValue(original, out o) ? o : _original.ClipFor(original); }
    }

    public struct AnimatorStateInfo
    {
        internal string Name;
        public int shortNameHash;
        public int fullPathHash;
        public float normalizedTime;
        public float length;
        public bool IsName(string n) => Animator.StringToHash(n) == shortNameHash || Animator.StringToHash(n) == fullPathHash;
    }

    public sealed class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController _controller;
        public float speed = 1f;
        [NonSerialized] private int _state = -1;
        [NonSerialized] private float _time;
        [NonSerialized] private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        [NonSerialized] private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        [NonSerialized] private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return _controller; }
            set { _controller = value; _state = value != null && value.Base.States.Count > 0 ? 0 : -1; _time = 0f; _floats.Clear(); _ints.Clear(); _bools.Clear(); }
        }
        public bool isInitialized => _controller != null;
        /// <summary>
        /// A controller always counts as one layer here, and the layer arguments of the state calls
        /// are ignored, whereas Unity counts the layers the controller has.
        /// </summary>
        public int layerCount => _controller != null ? 1 : 0;
        public AnimatorControllerParameter[] parameters => _controller != null ? _controller.Base.Parameters.ToArray() : new AnimatorControllerParameter[0];

        public static int StringToHash(string s)
        {
            // CRC-32 of the UTF-8 text, as the engine does.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(s ?? ""))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        private AnimationClip Clip(int state) => state < 0 || _controller == null ? null : _controller.ClipFor(_controller.Base.States[state].Value);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            if (_state < 0) return default(AnimatorStateInfo);
            string n = _controller.Base.States[_state].Key;
            AnimationClip c = Clip(_state);
            return new AnimatorStateInfo { Name = n, shortNameHash = StringToHash(n), fullPathHash = StringToHash("Base Layer." + n), normalizedTime = _time, length = c != null ? c.length : 0f };
        }
        /// <summary>
        /// This stub has no transitions, so the next state is always empty and IsInTransition is
        /// always false, whereas Unity reports the state being blended into.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default(AnimatorStateInfo);
        public bool IsInTransition(int layer) => false;
        public AnimationClip CurrentClip => Clip(_state);

        private int IndexOf(int hash) => _controller == null ? -1 : _controller.Base.States.FindIndex(s => StringToHash(s.Key) == hash || StringToHash("Base Layer." + s.Key) == hash);
        public bool HasState(int layer, int hash) => IndexOf(hash) >= 0;
        public void Play(string state, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(state), layer, normalizedTime);
        public void Play(int hash, int layer = -1, float normalizedTime = 0f)
        {
            int i = IndexOf(hash);
            if (i < 0) return;
            _state = i;
            _time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }

        public float GetFloat(int h) { float v; return _floats.TryGetValue(h, out v) ? v : 0f; }
        public float GetFloat(string n) => GetFloat(StringToHash(n));
        public void SetFloat(int h, float v) => _floats[h] = v;
        public void SetFloat(string n, float v) => SetFloat(StringToHash(n), v);
        public int GetInteger(int h) { int v; return _ints.TryGetValue(h, out v) ? v : 0; }
        public void SetInteger(int h, int v) => _ints[h] = v;
        public void SetInteger(string n, int v) => SetInteger(StringToHash(n), v);
        public bool GetBool(int h) { bool v; return _bools.TryGetValue(h, out v) && v; }
        public bool GetBool(string n) => GetBool(StringToHash(n));
        public void SetBool(int h, bool v) => _bools[h] = v;
        public void SetBool(string n, bool v) => SetBool(StringToHash(n), v);

        /// <summary>Advances the state by dt; a state that has played through goes back to the first state.</summary>
        public void Update(float dt)
        {
            AnimationClip c = Clip(_state);
            if (c == null || dt <= 0f) return;
            _time += dt * speed / Math.Max(0.0001f, c.length);
            // State 0 wraps its time and loops, and no transition is ever taken, unlike Unity,
            // which follows the controller's transitions and the clip's loop setting. A 0.8333 s
            // clip at speed 1 stepped by 0.5 reaches 0.6, then 1.2, and so drops to state 0 at
            // time 0.
            if (_time >= 1f && _state != 0) { _state = 0; _time = 0f; }
            else if (_time >= 1f) _time -= (float)Math.Floor(_time);
        }

        internal void Advance(float dt) { if (isActiveAndEnabled) Update(dt); }
    }
}
