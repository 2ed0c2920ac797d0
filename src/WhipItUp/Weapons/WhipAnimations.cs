/*
 * Replaces certain attack clips of a character's animator with clips from an asset bundle while a
 * whip is held, and reports which lash motion and normalized time apply right now. Load fills the
 * clip table and the lash sheet first. Attach then builds or reuses one override controller per
 * original controller and swaps it in through Swap, which keeps the states, times and parameters.
 * Detach only counts holders down and stamps a release frame, and Tick restores the original
 * controller on a later frame. Attached is the shared state: one holder per animator with its
 * original controller, a count of attach calls and a pending release frame. CurrentLash reads the
 * live states of an attached animator against the state-to-lash table.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;

namespace WhipItUp.Weapons;

/// <summary>
/// Our own character clips, played while the whip is out. The lash itself is quoted from a
/// frame sheet (whip_lash_frames.txt, embedded in the dll): for the listed states it gives the
/// whip's course over the clip's normalized time.
///
/// An Animator cannot have two controllers at once: while a whip clip is playing, the body
/// of that character plays on OUR override (runtimeAnimatorController), same states and
/// layers as the original, the listed clips replaced by ours and the rest vanilla. When the
/// whip goes away the original is put back next frame, unless the next whip visual arrives
/// first - a visual rebuilt within the same frame does not flicker.
///
/// ReplacedSlots: how many clips our override plays instead of the original's.
/// </summary>
internal static class WhipAnimations
{
    /// <summary>
    /// One vanilla clip to replace, matched by name and by length within LengthTolerance, and
    /// swapped for the bundle clip named Ours.
    /// </summary>
    private sealed class Slot
    {
        public string Name;
        public float Length;
        public string Ours;

        public string Key
        {
            // Joins the name and the length to three decimals, e.g. Attack1 with 1.1333 gives
            // "Attack1 1.133". It identifies a slot in logs and in the applied-slot set of
            // OverrideFor, so two slots with one name but different lengths stay apart.
            get { return Name + " " + Length.ToString("0.000"); }
        }
    }

    /// <summary>
    /// Per-animator attach record. Original is the controller Tick restores, and Count is the
    /// number of attach calls not yet matched by Detach. ReleaseFrame is -1 while the override is
    /// in use; otherwise it is the frame of the last Detach and marks a pending restore.
    /// </summary>
    private sealed class Holder
    {
        public RuntimeAnimatorController Original;
        public int Count;
        public int ReleaseFrame = -1;
    }

    // Vanilla clip <-> ours.
    //                clip name     length  ours
    //               Attack1        1.1333  Body_W1_SideFlick
    //               Attack2        0.8333  Body_W2_Backhand
    //               Attack3        0.8333  Body_W3_Overhand
    //               throw_spear    1.1333  Body_G_LashGrab
    private static readonly Slot[] ClipMap = new[]
    {
        new Slot { Name = "Attack1", Length = 1.1333f, Ours = "Body_W1_SideFlick" },
        new Slot { Name = "Attack2", Length = 0.8333f, Ours = "Body_W2_Backhand" },
        new Slot { Name = "Attack3", Length = 0.8333f, Ours = "Body_W3_Overhand" },
        new Slot { Name = "throw_spear", Length = 1.1333f, Ours = "Body_G_LashGrab" },
    };

    // State name hash -> lash clip of the frame sheet.
    private static readonly Dictionary<int, string> StateToLash = new Dictionary<int, string>
    {
        { Animator.StringToHash("swing_sword 0"), "W1_SideFlick" },
        { Animator.StringToHash("swing_sword 1"), "W2_Backhand" },
        { Animator.StringToHash("swing_sword 2"), "W3_Overhand" },
        { Animator.StringToHash("spear_throw"), "G_LashGrab" },
    };

    /// <summary>
    /// Bundle clips whose names start with Body_, keyed by clip name and looked up by Slot.Ours in
    /// OverrideFor. The table is rebuilt from scratch on each Load, and a later clip with the same
    /// name overwrites an earlier one.
    /// </summary>
    private static readonly Dictionary<string, AnimationClip> Clips =
        new Dictionary<string, AnimationClip>();

    // Original controller of a character -> its override, kept across attach cycles so a prefab
    // rebuild reuses it.
    private static readonly Dictionary<RuntimeAnimatorController, AnimatorOverrideController> Overrides =
        new Dictionary<RuntimeAnimatorController, AnimatorOverrideController>();

    // Animator of a character with an override in place -> its holder.
    private static readonly Dictionary<Animator, Holder> Attached = new Dictionary<Animator, Holder>();

    // Parameter buffers of Swap(), cleared per call.
    private static readonly Dictionary<int, float> FloatParams = new Dictionary<int, float>();
    private static readonly Dictionary<int, int> IntParams = new Dictionary<int, int>();
    private static readonly Dictionary<int, bool> BoolParams = new Dictionary<int, bool>();

    /// <summary>
    /// Seconds by which a game clip's length may differ from a slot's Length and still match. For
    /// example, 0.84 s against 0.8333 differs by about 0.007 and matches, while 0.86 s differs by
    /// about 0.027 and does not.
    /// </summary>
    private const float LengthTolerance = 0.02f;

    /// <summary>
    /// Matched in ReadResource either exactly or as the tail after a dot, since embedded resource
    /// names carry the default namespace and folder as a prefix.
    /// </summary>
    private const string LashResource = "whip_lash_frames.txt";

    /// <summary>
    /// Parsed lash sheet, replaced on every Load; it is null before the first Load, and CurrentLash
    /// then always reports false.
    /// </summary>
    internal static WhipLashFrames Lash { get; private set; }

    /// <summary>
    /// Counts every Swap that got past its null check, both onto the override and back to the
    /// original.
    /// </summary>
    internal static int Swaps { get; private set; }

    /// <summary>
    /// Set together with SwapsLosingState when a Swap could not put every layer back into its
    /// earlier state; it holds only the latest such case.
    /// </summary>
    internal static string LastSwapLoss { get; private set; }

    /// <summary>
    /// Counts every Body_ clip that Load found in the bundle, not only the ones a slot names.
    /// </summary>
    internal static int BodyClipsLoaded
    {
        get { return Clips.Count; }
    }

    internal static int BodyClipsExpected
    {
        get { return ClipMap.Length; }
    }

    internal static int LashClipsExpected
    {
        get { return StateToLash.Count; }
    }

    internal static int SwapsLosingState { get; private set; }

    /// <summary>
    /// Returns the first ClipMap entry with the same name and a length within LengthTolerance. It
    /// returns null for a null clip or when nothing matches, and OverrideFor then leaves that entry
    /// vanilla.
    /// </summary>
    private static Slot SlotFor(AnimationClip c)
    {
        if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Slot.SlotFor", 2d, $"Slot.SlotFor(c={c})");
        if (c == null)
        {
            if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Slot.SlotFor:34", 2d, $"Slot.SlotFor: returns null (line 34) - inputs (c={c})");
            return null;
        }
        foreach (Slot s in ClipMap)
        {
            if (c.name == s.Name && Mathf.Abs(c.length - s.Length) <= LengthTolerance)
            {
                if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Slot.SlotFor:36", 2d, $"Slot.SlotFor: returns {s} (line 36)");
                return s;
            }
        }
        if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Slot.SlotFor:37", 2d, $"Slot.SlotFor: returns null (line 37) - inputs (c={c})");
        return null;
    }

    /// <summary>
    /// True only while the override is in use. A holder waiting for Tick after its last Detach
    /// already counts as not attached, although CurrentLash still accepts it.
    /// </summary>
    internal static bool IsAttached(Animator a)
    {
        Holder h;
        return a != null && Attached.TryGetValue(a, out h) && h.ReleaseFrame < 0;
    }

    /// <summary>
    /// Counts the entries of whatever override controller the animator now runs whose replacement
    /// clip name starts with Body_. It returns 0 when there is no animator or its controller is not
    /// an override.
    /// </summary>
    internal static int ReplacedSlots(Animator a)
    {
        if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Verbose($"Holder.ReplacedSlots(a={a})");
        AnimatorOverrideController ov = a != null
            ? a.runtimeAnimatorController as AnimatorOverrideController
            : null;
        if (ov == null)
        {
            if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Verbose($"Holder.ReplacedSlots: returns 0 (line 69) - inputs (a={a})");
            return 0;
        }
        List<KeyValuePair<AnimationClip, AnimationClip>> overrides =
            new List<KeyValuePair<AnimationClip, AnimationClip>>(ov.overridesCount);
        // GetOverrides fills the list with one pair per clip of the underlying controller. The
        // value is the replacement clip, or null when that clip is not overridden.
        ov.GetOverrides(overrides);
        int n = 0;
        foreach (KeyValuePair<AnimationClip, AnimationClip> o in overrides)
        {
            if (o.Value != null && o.Value.name.StartsWith("Body_")) { n++; }
        }
        if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Verbose($"Holder.ReplacedSlots: returns {n} (line 74)");
        return n;
    }

    /// <summary>
    /// Takes the body clips out of the bundle and reads the lash frame sheet. Returns whether
    /// the full set was found; a missing clip is not fatal - that part then keeps its vanilla
    /// animation.
    /// </summary>
    internal static bool Load(AssetBundle bundle)
    {
        // Clearing first means a reload without a bundle leaves no clips, and Attach then attaches
        // nothing.
        Clips.Clear();
        if (bundle != null)
        {
            foreach (AnimationClip c in bundle.LoadAllAssets<AnimationClip>())
            {
                if (c != null && c.name.StartsWith("Body_"))
                {
                    Clips[c.name] = c;
                }
            }
        }

        // Logs each slot's clip details or a warning. A missing clip only keeps that slot vanilla,
        // since OverrideFor skips slots whose clip was not loaded.
        int found = 0;
        foreach (Slot s in ClipMap)
        {
            AnimationClip clip;
            if (Clips.TryGetValue(s.Ours, out clip))
            {
                found++;
                ModLog.Verbose("WhipAnimations: clip " + s.Ours + " (replaces " + s.Key + " s): "
                    + clip.length.ToString("0.000") + " s, " + clip.frameRate + " fps, humanMotion "
                    + clip.humanMotion + ", " + clip.events.Length + " event(s) ["
                    + string.Join(", ", System.Array.ConvertAll(clip.events,
                        e => e.functionName + "@" + e.time.ToString("0.000"))) + "]");
            }
            else
            {
                ModLog.Warn("WhipAnimations: clip " + s.Ours + " is not in the bundle ("
                    + (bundle != null ? "rebuild it in Unity: Valheim > Set up WhipItUp animations, "
                        + "then Build AssetBundles" : "no bundle") + ") - " + s.Key
                    + " stays vanilla for the whip");
            }
        }
        // Read on every Load, even without a bundle, so the lash sheet does not depend on the body
        // clips.
        Lash = WhipLashFrames.Parse(ReadResource(LashResource),
            s => ModLog.Verbose(s));
        ModLog.Verbose("WhipAnimations: loaded " + Clips.Count + " body clip(s) of " + ClipMap.Length
            + ", " + Lash.Count + " lash clip(s) of " + StateToLash.Count + ", enabled "
            + ModSettings.WhipCustomAnimations.Value);
        // True when every slot found its clip and the number of lash clips equals its table size,
        // here 4 and 4.
        return found == ClipMap.Length && Lash.Count == StateToLash.Count;
    }

    /// <summary>
    /// The frame sheet embedded in the dll, read from that resource. Missing = null, and the
    /// lash falls back to the physics swing.
    /// </summary>
    private static string ReadResource(string name)
    {
        // Scans every embedded resource name and returns the first match. The stream and reader
        // are disposed before the text is returned.
        Assembly asm = Assembly.GetExecutingAssembly();
        foreach (string res in asm.GetManifestResourceNames())
        {
            if (res == name || res.EndsWith("." + name))
            {
                using (Stream s = asm.GetManifestResourceStream(res))
                using (StreamReader r = new StreamReader(s))
                {
                    string text = r.ReadToEnd();
                    ModLog.Verbose("WhipAnimations: resource " + res + " read, " + text.Length + " chars");
                    return text;
                }
            }
        }
        ModLog.Warn("WhipAnimations: embedded resource " + name
            + " not found - the lash uses the physics swing (no keyed lash)");
        return null;
    }

    /// <summary>
    /// Puts our clips on the character. Each attach cycle needs its own call - the controller is
    /// swapped back on release, see the type comment; no-op when the animations are off or no
    /// clip was loaded.
    /// </summary>
    internal static bool Attach(Animator animator, string who)
    {
        if (animator == null)
        {
            ModLog.Verbose("WhipAnimations: attach for " + who + " - no animator");
            return false;
        }
        // With the setting off or no clips loaded, nothing is attached and false is returned, so
        // the character keeps its own controller.
        if (!ModSettings.WhipCustomAnimations.Value || Clips.Count == 0)
        {
            ModLog.Verbose("WhipAnimations: attach for " + who + " skipped (enabled "
                + ModSettings.WhipCustomAnimations.Value + ", clips " + Clips.Count + ")");
            return false;
        }
        Holder holder;
        // An existing holder means either a second whip visual or a new one that arrived after
        // Detach but before Tick. The count goes up and any pending release is cancelled, so no
        // swap happens. Example: Detach on frame 500 stamps ReleaseFrame 500; an Attach later in
        // frame 500 resets it to -1, and Tick on frame 501 finds nothing to restore.
        if (Attached.TryGetValue(animator, out holder))
        {
            bool rescue = holder.ReleaseFrame >= 0;
            holder.Count++;
            holder.ReleaseFrame = -1;
            ModLog.Verbose("WhipAnimations: " + who
                + (rescue ? " got a new whip visual before the old one's release ran - controller kept, no swap" : " already uses the whip clips")
                + " (holders " + holder.Count + ")");
            return true;
        }
        // The controller in place now is recorded as the one to restore, so it must be read before
        // Swap replaces it.
        RuntimeAnimatorController original = animator.runtimeAnimatorController;
        if (original == null)
        {
            ModLog.Verbose("WhipAnimations: " + who + " has no controller - not attached");
            return false;
        }
        // One override exists per original controller, built once and shared by every character
        // that uses that controller.
        AnimatorOverrideController ov = OverrideFor(original);
        if (ov == null)
        {
            if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.Attach:132", 2d, $"Holder.Attach: returns false (line 132) - inputs (animator={animator}, who={who})");
            return false;
        }
        Swap(animator, ov, who);
        // Recorded only after Swap, with Count 1 for this first visual.
        Attached[animator] = new Holder { Original = original, Count = 1 };
        ModLog.Verbose("WhipAnimations: " + who + " now plays the whip clips (controller '"
            + original.name + "' -> override, " + Attached.Count + " character(s) attached)");
        return true;
    }

    /// <summary>
    /// Takes our clips off again once the last whip visual of this character is gone, next
    /// frame - the controller is put back in Tick, so a visual that is rebuilt within the same
    /// frame keeps the override and does not flicker. Returns false while another holder still
    /// keeps the override, true otherwise (also when nothing was attached).
    /// </summary>
    internal static bool Detach(Animator animator, string who)
    {
        Holder holder;
        // A null or unknown animator only triggers a sweep of destroyed animators and returns
        // true, since nothing is held for it.
        if (animator == null || !Attached.TryGetValue(animator, out holder))
        {
            CleanDead();
            if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Verbose($"Holder.Detach: returns true (line 145) - inputs (animator={animator}, who={who})");
            return true;
        }
        // Example: two attached visuals give Count 2. The first Detach leaves 1 and returns false;
        // the second reaches 0 and stamps the release.
        if (--holder.Count > 0)
        {
            ModLog.Verbose("WhipAnimations: " + who + " still holds a whip (holders " + holder.Count + ")");
            return false;
        }
        // Keeps the count from going below zero when Detach runs again on a holder that was
        // already released.
        holder.Count = 0;
        // Only the frame is stamped here; the controller stays in place until Tick runs on a later
        // frame.
        holder.ReleaseFrame = Time.frameCount;
        ModLog.Verbose("WhipAnimations: " + who + " let go of the whip visual (frame " + holder.ReleaseFrame
            + ") - original controller back next frame unless a new whip visual attaches");
        return true;
    }

    /// <summary>
    /// Puts the controllers of characters that released the whip a frame ago back. Returns how
    /// many were released.
    /// </summary>
    internal static int Tick()
    {
        if (Attached.Count == 0)
        {
            if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.Tick:157", 2d, $"Holder.Tick: returns 0 (line 157) - when Attached.Count == 0: Attached.Count={Attached.Count}");
            return 0;
        }
        // Candidates are gathered first and removed afterwards, because removing from a Dictionary
        // while enumerating it throws.
        List<Animator> done = null;
        foreach (KeyValuePair<Animator, Holder> kv in Attached)
        {
            // A release stamped in the current frame waits, which gives an Attach in the same
            // frame the chance to cancel it.
            if (kv.Value.ReleaseFrame >= 0 && Time.frameCount > kv.Value.ReleaseFrame)
            {
                if (done == null) { done = new List<Animator>(); }
                done.Add(kv.Key);
            }
        }
        if (done == null) { if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.Tick:166", 2d, $"Holder.Tick: returns 0 (line 166) - when done == null: done={done}"); return 0; }
        foreach (Animator a in done)
        {
            Holder h = Attached[a];
            Attached.Remove(a);
            // Unity makes a destroyed animator compare equal to null. Its holder is still dropped,
            // and it still counts toward the returned number.
            if (a == null)
            {
                ModLog.Verbose("WhipAnimations: released animator was destroyed - nothing to put back (still attached: " + Attached.Count + ")");
                continue;
            }
            string who = a.transform.root != null ? a.transform.root.name : a.name;
            // Put the controller back only while ours is still on - if something else replaced it,
            // ours must not be resurrected.
            if (a.runtimeAnimatorController is AnimatorOverrideController)
            {
                Swap(a, h.Original, who);
            }
            ModLog.Verbose("WhipAnimations: " + who + " back to '"
                + (h.Original != null ? h.Original.name : "null") + "' (" + Attached.Count
                + " character(s) still attached)");
        }
        if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.Tick:176", 2d, $"Holder.Tick: returns {done.Count} (line 176)");
        return done.Count;
    }

    /// <summary>
    /// Plays an Animator under a different controller on the same normalized times; float, int
    /// and bool parameters and the speed are carried over. Layer weights stay as they are.
    /// </summary>
    private static bool Swap(Animator a, RuntimeAnimatorController controller, string who)
    {
        if (a == null || controller == null)
        {
            if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.Swap:187", 2d, $"Holder.Swap: returns false (line 187) - inputs (a={a}, controller={controller}, who={who})");
            return false;
        }
        // An animator that is not yet initialized has no readable states or parameters. Nothing is
        // captured then, and only the controller and speed are set.
        int layers = a.isInitialized ? a.layerCount : 0;
        int[] hashes = new int[layers];
        float[] times = new float[layers];
        for (int i = 0; i < layers; i++)
        {
            // During a transition the target state is taken, so after the swap the layer lands
            // where it was heading rather than where it came from.
            AnimatorStateInfo st = a.IsInTransition(i) ? a.GetNextAnimatorStateInfo(i) : a.GetCurrentAnimatorStateInfo(i);
            hashes[i] = st.fullPathHash;
            times[i] = st.normalizedTime;
        }
        // The shared buffers are emptied here, so for the rest of this call they hold only this
        // animator's values.
        FloatParams.Clear();
        IntParams.Clear();
        BoolParams.Clear();
        if (a.isInitialized)
        {
            // Only float, int and bool values are captured; trigger parameters are left out.
            foreach (AnimatorControllerParameter p in a.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Float) { FloatParams[p.nameHash] = a.GetFloat(p.nameHash); continue; }
                if (p.type == AnimatorControllerParameterType.Int) { IntParams[p.nameHash] = a.GetInteger(p.nameHash); continue; }
                if (p.type == AnimatorControllerParameterType.Bool) { BoolParams[p.nameHash] = a.GetBool(p.nameHash); continue; }
            }
        }
        float speed = a.speed;
        // Assigning a controller rebinds the animator, which resets parameters and states to the
        // new controller's defaults. The captured values are therefore written back right after.
        a.runtimeAnimatorController = controller;
        foreach (KeyValuePair<int, float> kv in FloatParams) { a.SetFloat(kv.Key, kv.Value); }
        foreach (KeyValuePair<int, int> kv in IntParams) { a.SetInteger(kv.Key, kv.Value); }
        foreach (KeyValuePair<int, bool> kv in BoolParams) { a.SetBool(kv.Key, kv.Value); }
        int restored = 0;
        // The bound on layerCount covers a new controller with fewer layers than the old one.
        for (int i = 0; i < layers && i < a.layerCount; i++)
        {
            if (a.HasState(i, hashes[i]))
            {
                // Only the fraction of the normalized time is kept, e.g. 2.35 after two loops
                // plays from 0.35.
                a.Play(hashes[i], i, times[i] - Mathf.Floor(times[i]));
                restored++;
            }
            // A state not in the new controller keeps the state the controller's own default
            // transition put us in.
        }
        // Speed is written back after Play. Update(0f) then evaluates the new pose at once without
        // advancing time, so this frame already shows the restored state.
        a.speed = speed;
        a.Update(0f);
        Swaps++;
        // Example: with 3 layers of which 2 exist in the new controller, this counts one losing
        // swap and records "2 of 3".
        if (restored < layers)
        {
            SwapsLosingState++;
            LastSwapLoss = who + " -> '" + controller.name + "': " + restored + " of " + layers + " layer state(s)";
        }
        ModLog.Verbose("WhipAnimations: " + who + " controller -> '" + controller.name + "', " + restored
            + " of " + layers + " layer state(s) and " + (FloatParams.Count + IntParams.Count + BoolParams.Count)
            + " parameter(s) carried over (layer 0 state " + (layers > 0 ? hashes[0].ToString() : "-") + ")");
        bool swapped = a.runtimeAnimatorController == controller;
        if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.Swap:219", 2d, $"Holder.Swap: returns {swapped} (line 219)");
        return swapped;
    }

    /// <summary>
    /// Drops the holders of destroyed animators, which Unity makes compare equal to null. The keys
    /// are gathered first because the key set cannot change while it is enumerated.
    /// </summary>
    private static void CleanDead()
    {
        List<Animator> dead = new List<Animator>();
        foreach (Animator a in Attached.Keys) { if (a == null) { dead.Add(a); } }
        foreach (Animator a in dead) { Attached.Remove(a); }
        if (dead.Count > 0) { ModLog.Verbose("WhipAnimations: dropped " + dead.Count + " destroyed animator(s)"); }
    }

    /// <summary>
    /// Returns the cached override for a controller or builds one. Each entry whose clip matches a
    /// slot and whose bundle clip is loaded gets that clip, and all others stay vanilla. The result
    /// is cached even when nothing matched, so a later Load does not change an override already
    /// made, and its warnings appear once per controller.
    /// </summary>
    private static AnimatorOverrideController OverrideFor(RuntimeAnimatorController original)
    {
        AnimatorOverrideController ov;
        if (Overrides.TryGetValue(original, out ov))
        {
            if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.OverrideFor:233", 2d, $"Holder.OverrideFor: returns {ov} (line 233)");
            return ov;
        }
        ov = new AnimatorOverrideController(original);
        ov.name = original.name + "_WhipItUp";
        List<KeyValuePair<AnimationClip, AnimationClip>> entries =
            new List<KeyValuePair<AnimationClip, AnimationClip>>(ov.overridesCount);
        ov.GetOverrides(entries);
        int applied = 0;
        HashSet<string> appliedSlots = new HashSet<string>();
        List<string> skippedSameName = new List<string>();
        for (int i = 0; i < entries.Count; i++)
        {
            KeyValuePair<AnimationClip, AnimationClip> kv = entries[i];
            AnimationClip c = kv.Key;
            Slot slot = SlotFor(c);
            if (slot == null)
            {
                // A clip with a slot's name but a length outside the tolerance is noted for the
                // log and stays vanilla, e.g. an Attack1 of 0.9 s.
                if (c != null)
                {
                    foreach (Slot s in ClipMap)
                    {
                        if (c.name == s.Name) { skippedSameName.Add(c.name + " " + c.length.ToString("0.000") + " s"); }
                    }
                }
                continue;
            }
            AnimationClip ours;
            if (Clips.TryGetValue(slot.Ours, out ours))
            {
                // The key stays the game's clip; the value is the replacement that ApplyOverrides
                // installs.
                entries[i] = new KeyValuePair<AnimationClip, AnimationClip>(c, ours);
                appliedSlots.Add(slot.Key);
                applied++;
                ModLog.Verbose("WhipAnimations: slot " + c.name + " (" + c.length.ToString("0.000") + " s) -> " + ours.name);
            }
        }
        // All entries are written back in one call, and the untouched ones keep their null
        // replacement.
        ov.ApplyOverrides(entries);
        if (skippedSameName.Count > 0)
        {
            ModLog.Verbose("WhipAnimations: kept " + skippedSameName.Count
                + " other clip(s) with a whip clip's name but another length: " + string.Join(", ", skippedSameName.ToArray()));
        }
        // A slot missing from appliedSlots means the controller has no clip of that name and
        // length, or the slot's bundle clip was not loaded.
        foreach (Slot s in ClipMap)
        {
            if (!appliedSlots.Contains(s.Key))
            {
                ModLog.Warn("WhipAnimations: the game's controller '" + original.name
                    + "' has no clip '" + s.Name + "' of " + s.Length.ToString("0.000")
                    + " s - its whip clip is not used (game update?)");
            }
        }
        ModLog.Verbose("WhipAnimations: override of '" + original.name + "' made: " + applied + " clip slot(s) replaced of " + entries.Count);
        Overrides[original] = ov;
        if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.OverrideFor:262", 2d, $"Holder.OverrideFor: returns {ov} (line 262)");
        return ov;
    }

    /// <summary>
    /// The frame sheet clip of what the character plays right now (per layer: transition target
    /// state first, then the current state): which lash quote applies, and the normalized time.
    /// False when no sheet is loaded, no state has a lash clip in the sheet, or the animator is
    /// not attached - the physics swing is used then.
    /// </summary>
    internal static bool CurrentLash(Animator animator, out string clip, out float t)
    {
        if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.CurrentLash", 2, $"Holder.CurrentLash(animator={animator})");
        // The outputs are reset first, so every false return leaves t at 0.
        clip = null;
        t = 0f;
        // Membership in Attached here includes holders still waiting for Tick to release them,
        // unlike IsAttached.
        if (animator == null || Lash == null || !Attached.ContainsKey(animator)) { if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.CurrentLash:272", 2, $"Holder.CurrentLash: returns false (line 272) - inputs (animator={animator})"); return false; }
        // Layers are searched from 0 upward and the first hit wins. StateToLash is keyed by
        // short-name hashes, hence shortNameHash rather than fullPathHash.
        for (int i = 0; i < animator.layerCount; i++)
        {
            if (animator.IsInTransition(i))
            {
                AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(i);
                // A state that has a table entry but no clip in the sheet is passed over, and the
                // search goes on.
                if (StateToLash.TryGetValue(next.shortNameHash, out clip) && Lash.Get(clip) != null)
                {
                    // The raw normalized time is returned, not wrapped, so a state past its first
                    // pass gives values above 1.
                    t = next.normalizedTime;
                    if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.CurrentLash:278", 2, $"Holder.CurrentLash: returns true (line 278) - inputs (animator={animator})");
                    return true;
                }
            }
            AnimatorStateInfo cur = animator.GetCurrentAnimatorStateInfo(i);
            if (StateToLash.TryGetValue(cur.shortNameHash, out clip) && Lash.Get(clip) != null)
            {
                t = cur.normalizedTime;
                if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.CurrentLash:281", 2, $"Holder.CurrentLash: returns true (line 281) - inputs (animator={animator})");
                return true;
            }
        }
        // TryGetValue may have left a table name whose sheet entry was missing, so clip is cleared
        // before the false return.
        clip = null;
        if (RuleLog.IsOn()) FensaroCore.Common.ModLog.Every("Holder.CurrentLash:284", 2, $"Holder.CurrentLash: returns false (line 284) - inputs (animator={animator})");
        return false;
    }

}
