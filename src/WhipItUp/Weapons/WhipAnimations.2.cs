using System;
using System.Collections.Generic;
using Fensaro.Common;
using UnityEngine;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Puts the whip's body clips under a live character Animator through an
    /// AnimatorOverrideController: each game clip is matched by name and length and
    /// replaced by our clip from the bundle. The original controller is put back one
    /// frame after the last holder lets go. Also reports which keyed lash clip the
    /// animator is playing right now.
    /// </summary>
    internal static class WhipAnimations
    {
        /// <summary>
        /// How far (s) a game clip's length may differ from a slot's length and still match it.
        /// </summary>
        private const float LengthTolerance = 0.02f;

        private const string LashResource = "whip_lash_frames.txt";

        // Game clip (name + length in s) -> our clip in the bundle.
        private static readonly Slot[] ClipMap = new Slot[]
        {
            new Slot { Name = "Attack1", Length = 1.1333f, Ours = "Body_W1_SideFlick" },
            new Slot { Name = "Attack2", Length = 0.8333f, Ours = "Body_W2_Backhand" },
            new Slot { Name = "Attack3", Length = 0.8333f, Ours = "Body_W3_Overhand" },
            new Slot { Name = "throw_spear", Length = 1.1333f, Ours = "Body_G_LashGrab" },
        };

        // Layer state (short name hash) -> the lash clip it plays.
        private static readonly Dictionary<int, string> StateToLash = new Dictionary<int, string>
        {
            { Animator.StringToHash("swing_sword 0"), "W1_SideFlick" },
            { Animator.StringToHash("swing_sword 1"), "W2_Backhand" },
            { Animator.StringToHash("swing_sword 2"), "W3_Overhand" },
            { Animator.StringToHash("spear_throw"), "G_LashGrab" },
        };

        internal static WhipLashFrames Lash { get; private set; }
        internal static int BodyClipsLoaded { get { return Clips.Count; } }
        internal static int BodyClipsExpected { get { return ClipMap.Length; } }
        internal static int LashClipsExpected { get { return StateToLash.Count; } }

        /// <summary>One content clip and the game clip it stands in for.</summary>
        private sealed class Slot
        {
            public string Name;   // the game's clip name
            public float Length;  // the game clip's length in seconds
            public string Ours;   // the clip name our bundle must carry
            public string Key { get { return Name + " " + Length.ToString("0.000"); } }
        }

        // Our body clips by name, from the AssetBundle - only the Body_ ones.
        private static readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>();

        // Original controller -> our override, built once per controller on first hold.
        private static readonly Dictionary<RuntimeAnimatorController, AnimatorOverrideController> Overrides =
            new Dictionary<RuntimeAnimatorController, AnimatorOverrideController>();

        // Animator -> who holds it and what to put back.
        private static readonly Dictionary<Animator, Holder> Attached = new Dictionary<Animator, Holder>();

        private sealed class Holder
        {
            public RuntimeAnimatorController Original;
            public int Count;                    // how many whip visuals hold this animator
            public int ReleaseFrame = -1;        // >= 0 once every holder let go: the original
                                                 // controller goes back on a later frame (Tick),
                                                 // unless a new whip visual attaches before then.
        }

        internal static bool IsAttached(Animator a)
        {
            Holder h;
            return a != null && Attached.TryGetValue(a, out h) && h.ReleaseFrame < 0;
        }

        /// <summary>
        /// How many of the override's clip slots carry our clips - for the status line.
        /// </summary>
        internal static int ReplacedSlots(Animator a)
        {
            AnimatorOverrideController o = a != null ? a.runtimeAnimatorController as AnimatorOverrideController : null;
            if (o == null) return 0;
            List<KeyValuePair<AnimationClip, AnimationClip>> pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>(o.overridesCount);
            o.GetOverrides(pairs);
            int n = 0;
            foreach (KeyValuePair<AnimationClip, AnimationClip> p in pairs)
                if (p.Value != null && p.Value.name.StartsWith("Body_")) n++;
            return n;
        }

        private static Slot SlotFor(AnimationClip c)
        {
            if (c == null) return null;
            foreach (Slot slot in ClipMap)
                if (c.name == slot.Name && Mathf.Abs(c.length - slot.Length) <= LengthTolerance) return slot;
            return null;
        }

        internal static bool Load(AssetBundle bundle)
        {
            Clips.Clear();
            if (bundle != null)
                foreach (AnimationClip c in bundle.LoadAllAssets<AnimationClip>())
                    if (c != null && c.name.StartsWith("Body_")) Clips[c.name] = c;
            int found = 0;
            foreach (Slot slot in ClipMap)
            {
                AnimationClip c;
                if (Clips.TryGetValue(slot.Ours, out c))
                {
                    found++;
                    ModLog.Verbose("WhipAnimations: clip " + slot.Ours + " (replaces " + slot.Key + " s): " + c.length.ToString("0.000") + " s, " + c.frameRate.ToString() + " fps, humanMotion " + c.humanMotion.ToString() + ", " + c.events.Length.ToString() + " event(s) [" + string.Join(", ", Array.ConvertAll(c.events, (AnimationEvent e) => e.functionName + "@" + e.time.ToString("0.000"))) + "]");
                }
                else
                    ModLog.Warn("WhipAnimations: clip " + slot.Ours + " is not in the bundle (" + (bundle != null ? "rebuild it in Unity: Valheim > Set up WhipItUp animations, then Build AssetBundles" : "no bundle") + ") - " + slot.Key + " stays vanilla for the whip");
            }

            Lash = WhipLashFrames.Parse(ReadResource(LashResource), (string s) => ModLog.Verbose(s));
            ModLog.Verbose("WhipAnimations: loaded " + Clips.Count + " body clip(s) of " + ClipMap.Length + ", " + Lash.Count + " lash clip(s) of " + StateToLash.Count + ", enabled " + ModSettings.WhipCustomAnimations.Value);
            return found == ClipMap.Length && Lash.Count == StateToLash.Count;
        }

        private static string ReadResource(string name)
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames())
                if (res == name || res.EndsWith("." + name))
                    using (System.IO.Stream s = asm.GetManifestResourceStream(res))
                    using (System.IO.StreamReader r = new System.IO.StreamReader(s))
                    {
                        string text = r.ReadToEnd();
                        ModLog.Verbose("WhipAnimations: resource " + res + " read, " + text.Length + " chars");
                        return text;
                    }
            ModLog.Warn("WhipAnimations: embedded resource " + name + " not found - the lash uses the physics swing (no keyed lash)");
            return null;
        }

        /// <summary>
        /// Point `animator` at the whip's clips. Idempotent; the return says whether the
        /// animator is attached afterwards, so the caller can keep its own books in step.
        /// </summary>
        internal static bool Attach(Animator animator, string who)
        {
            if (animator == null)
            {
                ModLog.Verbose("WhipAnimations: attach for " + who + " - no animator");
                return false;
            }
            if (!ModSettings.WhipCustomAnimations.Value || Clips.Count == 0)
            {
                ModLog.Verbose("WhipAnimations: attach for " + who + " skipped (enabled " + ModSettings.WhipCustomAnimations.Value + ", clips " + Clips.Count + ")");
                return false;
            }

            Holder held;
            if (Attached.TryGetValue(animator, out held))
            {
                bool releasing = held.ReleaseFrame >= 0;
                held.Count++;
                held.ReleaseFrame = -1;
                ModLog.Verbose("WhipAnimations: " + who + (releasing ? " got a new whip visual before the old one's release ran - controller kept, no swap" : " already uses the whip clips") + " (holders " + held.Count + ")");
                return true;
            }

            RuntimeAnimatorController original = animator.runtimeAnimatorController;
            if (original == null)
            {
                ModLog.Verbose("WhipAnimations: " + who + " has no controller - not attached");
                return false;
            }
            AnimatorOverrideController o = OverrideFor(original);
            if (o == null) return false;

            Swap(animator, o, who);
            Attached[animator] = new Holder { Original = original, Count = 1 };
            ModLog.Verbose("WhipAnimations: " + who + " now plays the whip clips (controller '" + original.name + "' -> override, " + Attached.Count + " character(s) attached)");
            return true;
        }

        /// <summary>
        /// One holder let go. The original controller is not put back here: the last release
        /// only marks the frame, and Tick() restores it on a later frame unless a new whip
        /// visual attaches first.
        /// </summary>
        internal static bool Detach(Animator animator, string who)
        {
            Holder held;
            if (animator == null || !Attached.TryGetValue(animator, out held))
            {
                CleanDead();
                return true;
            }
            Holder h = held;
            int left = --h.Count;
            if (left > 0)
            {
                ModLog.Verbose("WhipAnimations: " + who + " still holds a whip (holders " + held.Count + ")");
                return false;
            }
            held.Count = 0;
            held.ReleaseFrame = Time.frameCount;
            ModLog.Verbose("WhipAnimations: " + who + " let go of the whip visual (frame " + held.ReleaseFrame + ") - original controller back next frame unless a new whip visual attaches");
            return true;
        }

        /// <summary>Finish releases marked on an earlier frame. Returns how many.</summary>
        internal static int Tick()
        {
            if (Attached.Count == 0) return 0;
            List<Animator> release = null;
            foreach (KeyValuePair<Animator, Holder> kv in Attached)
            {
                Holder h = kv.Value;
                if (h.ReleaseFrame < 0 || Time.frameCount <= h.ReleaseFrame) continue;
                if (release == null) release = new List<Animator>();
                release.Add(kv.Key);
            }
            if (release == null) return 0;
            foreach (Animator a in release)
            {
                Holder held = Attached[a];
                Attached.Remove(a);
                if (a == null)
                {
                    ModLog.Verbose("WhipAnimations: released animator was destroyed - nothing to put back");
                    continue;
                }
                string w = a.transform.root != null ? a.transform.root.name : a.name;
                if (a.runtimeAnimatorController is AnimatorOverrideController)
                    Swap(a, held.Original, w);
                ModLog.Verbose("WhipAnimations: " + w + " back to '" + (held.Original != null ? held.Original.name : "null") + "' (" + Attached.Count + " character(s) still attached)");
            }
            return release.Count;
        }

        // Parameter values carried across a controller swap, reused by every swap.
        private static readonly Dictionary<int, float> FloatParams = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> IntParams = new Dictionary<int, int>();
        private static readonly Dictionary<int, bool> BoolParams = new Dictionary<int, bool>();

        /// <summary>
        /// Swap the controller under a live Animator without resetting it: capture every
        /// layer's state hash + normalised time and every parameter before setting
        /// runtimeAnimatorController, write them back after. Returns whether the new
        /// controller is in place.
        /// </summary>
        private static bool Swap(Animator a, RuntimeAnimatorController controller, string who)
        {
            if (a == null || controller == null) return false;
            int layers = a.isInitialized ? a.layerCount : 0;
            int[] hash = new int[layers];
            float[] time = new float[layers];
            for (int i = 0; i < layers; i++)
            {
                AnimatorStateInfo st = a.IsInTransition(i) ? a.GetNextAnimatorStateInfo(i) : a.GetCurrentAnimatorStateInfo(i);
                hash[i] = st.fullPathHash;
                time[i] = st.normalizedTime;
            }
            // Parameters only exist on an initialised graph.
            FloatParams.Clear(); IntParams.Clear(); BoolParams.Clear();
            if (a.isInitialized)
                foreach (AnimatorControllerParameter p in a.parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Float) FloatParams[p.nameHash] = a.GetFloat(p.nameHash);
                    else if (p.type == AnimatorControllerParameterType.Int) IntParams[p.nameHash] = a.GetInteger(p.nameHash);
                    else if (p.type == AnimatorControllerParameterType.Bool) BoolParams[p.nameHash] = a.GetBool(p.nameHash);
                }
            float speed = a.speed;

            a.runtimeAnimatorController = controller;

            foreach (KeyValuePair<int, float> kv in FloatParams) a.SetFloat(kv.Key, kv.Value);
            foreach (KeyValuePair<int, int> kv in IntParams) a.SetInteger(kv.Key, kv.Value);
            foreach (KeyValuePair<int, bool> kv in BoolParams) a.SetBool(kv.Key, kv.Value);
            int kept = 0;
            for (int i = 0; i < layers && i < a.layerCount; i++)
                if (a.HasState(i, hash[i]))
                {
                    // Only the fractional part: a looping state's normalised time keeps climbing past 1.
                    a.Play(hash[i], i, time[i] - (float)Math.Floor(time[i]));
                    kept++;
                }
            a.speed = speed;
            a.Update(0f);
            Swaps++;
            if (kept < layers)
            {
                SwapsLosingState++;
                LastSwapLoss = who + " -> '" + controller.name + "': " + kept + " of " + layers + " layer state(s)";
            }
            ModLog.Verbose("WhipAnimations: " + who + " controller -> '" + controller.name + "', " + kept + " of " + layers + " layer state(s) and " + (FloatParams.Count + IntParams.Count + BoolParams.Count) + " parameter(s) carried over (layer 0 state " + (layers > 0 ? hash[0].ToString() : "-") + ")");
            return a.runtimeAnimatorController == controller;
        }

        internal static int Swaps { get; private set; }
        internal static int SwapsLosingState { get; private set; }
        internal static string LastSwapLoss { get; private set; }

        private static void CleanDead()
        {
            List<Animator> dead = new List<Animator>();
            foreach (Animator a in Attached.Keys)
                if (a == null) dead.Add(a);
            foreach (Animator a in dead) Attached.Remove(a);
            if (dead.Count > 0) ModLog.Verbose("WhipAnimations: dropped " + dead.Count + " destroyed animator(s)");
        }

        private static AnimatorOverrideController OverrideFor(RuntimeAnimatorController original)
        {
            AnimatorOverrideController o;
            if (Overrides.TryGetValue(original, out o)) return o;

            o = new AnimatorOverrideController(original);
            o.name = original.name + "_WhipItUp";
            List<KeyValuePair<AnimationClip, AnimationClip>> pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>(o.overridesCount);
            o.GetOverrides(pairs);
            int replaced = 0;
            HashSet<string> matched = new HashSet<string>();
            List<string> otherLengths = new List<string>();
            for (int i = 0; i < pairs.Count; i++)
            {
                AnimationClip clip = pairs[i].Key;
                Slot slot = SlotFor(clip);
                if (slot == null)
                {
                    // A clip with a slot's name but another length stays the game's; it is logged below.
                    if (clip != null)
                        foreach (Slot known in ClipMap)
                            if (clip.name == known.Name) otherLengths.Add(clip.name + " " + clip.length.ToString("0.000") + " s");
                    continue;
                }
                AnimationClip ours;
                if (!Clips.TryGetValue(slot.Ours, out ours)) continue; // warned at load time
                pairs[i] = new KeyValuePair<AnimationClip, AnimationClip>(clip, ours);
                matched.Add(slot.Key);
                replaced++;
                ModLog.Verbose("WhipAnimations: slot " + clip.name + " (" + clip.length.ToString("0.000") + " s) -> " + ours.name);
            }
            o.ApplyOverrides(pairs);
            if (otherLengths.Count > 0) ModLog.Verbose("WhipAnimations: kept " + otherLengths.Count + " other clip(s) with a whip clip's name but another length: " + string.Join(", ", otherLengths.ToArray()));
            foreach (Slot slot in ClipMap)
                if (!matched.Contains(slot.Key))
                    ModLog.Warn("WhipAnimations: the game's controller '" + original.name + "' has no clip '" + slot.Name + "' of " + slot.Length.ToString("0.000") + " s - its whip clip is not used (game update?)");
            ModLog.Verbose("WhipAnimations: override of '" + original.name + "' made: " + replaced + " clip slot(s) replaced of " + pairs.Count);
            Overrides[original] = o;
            return o;
        }

        /// <summary>
        /// Which keyed lash clip this animator is playing right now - clip name and the
        /// state's normalised time - or false when it is not. Pure read: never writes the
        /// controller.
        /// </summary>
        internal static bool CurrentLash(Animator animator, out string clip, out float t)
        {
            clip = null; t = 0f;
            if (animator == null || Lash == null || !Attached.ContainsKey(animator)) return false;

            for (int i = 0; i < animator.layerCount; i++)
            {
                if (animator.IsInTransition(i))
                {
                    // During a blend the state being entered decides.
                    AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(i);
                    if (StateToLash.TryGetValue(next.shortNameHash, out clip) && Lash.Get(clip) != null)
                    { t = next.normalizedTime; return true; }
                }
                AnimatorStateInfo st = animator.GetCurrentAnimatorStateInfo(i);
                if (StateToLash.TryGetValue(st.shortNameHash, out clip) && Lash.Get(clip) != null)
                { t = st.normalizedTime; return true; }
            }
            clip = null;
            return false;
        }
    }
}
