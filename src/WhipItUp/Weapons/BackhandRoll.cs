/*
 * Gives every player a BackhandRoll component that, after animation each frame, rolls the right
 * hand bone while a registered item is held and the mace secondary state plays. Items are
 * registered by prefab name as stable hashes and matched against the visible right-hand item. The
 * roll is weighted by a curve over the state's normalized time, and phase changes are logged once
 * each.
 */
using HarmonyLib;
using FensaroCore.Common;
using UnityEngine;

namespace WhipItUp.Weapons {
    /// <summary>
    /// Adds the <see cref="BackhandRoll"/> component to every player.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class BackhandRollAttachPatch {
        /// <summary>
        /// The presence check keeps a single component per player even if Awake runs again; the log
        /// line runs either way.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Player __instance) {
            if (__instance.GetComponent<BackhandRoll>() == null) __instance.gameObject.AddComponent<BackhandRoll>();
            FensaroCore.Common.ModLog.Verbose($"BackhandRoll: added to a player object ({__instance.name})");
        }
    }

    /// <summary>
    /// Per-player roll adjust: while a registered item is in the right hand and the mace secondary
    /// state plays, rolls the right hand bone by <see cref="ModSettings.BackhandAngle"/> degrees about
    /// <see cref="ModSettings.BackhandAxis"/>, eased in and out by the state's normalized time.
    /// </summary>
    internal sealed class BackhandRoll : MonoBehaviour {
        public const string SecondaryState = "mace_secondary";

        private static readonly int StateHash = Animator.StringToHash(SecondaryState);
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisRef =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightItemRef =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_rightItem");
        /// <summary>
        /// Stable hashes of registered prefab names, compared with the int that VisEquipment keeps
        /// in m_rightItem.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> RollItems = new System.Collections.Generic.HashSet<int>();

        private Player _player;
        private string _phase = "idle";

        /// <summary>
        /// Returns false when the name was already registered.
        /// </summary>
        public static bool RegisterItem(string prefabName) {
            return RollItems.Add(prefabName.GetStableHashCode());
        }

        private void Awake() {
            _player = GetComponent<Player>();
        }

        /// <summary>
        /// LateUpdate runs after the Animator has written this frame's pose, so the roll is
        /// multiplied onto the freshly animated rotation.
        /// </summary>
        private void LateUpdate() {
            if (_player == null || !ModSettings.On) return;
            VisEquipment vis = VisRef(_player);
            if (vis == null || !RollItems.Contains(RightItemRef(vis))) {
                SetPhase("idle", 0f, 0f);
                return;
            }
            Animator animator = AnimatorRef(_player);
            float t = 0f;
            if (animator == null || !TryStateTime(animator, out t)) {
                SetPhase("idle", 0f, 0f);
                return;
            }
            float w = Weight(t);
            if (w <= 0f) {
                // Zero weight means t is at or before the ease-in start (wind-up) or at or past
                // the ease-out end (done).
                SetPhase(t < ModSettings.BackhandInFull.Value ? "wind-up" : "done", t, w);
                return;
            }
            // The bone rolled is the parent of the right-hand attach point.
            Transform hand = vis.m_rightHand != null ? vis.m_rightHand.parent : null;
            if (hand == null) {
                ModLog.Warn("BackhandRoll: no right hand bone on " + _player.GetPlayerName());
                return;
            }
            // The angle scales with the weight; e.g. a 40 degree setting at weight 0.5 rolls 20
            // degrees.
            hand.localRotation = hand.localRotation * Quaternion.AngleAxis(ModSettings.BackhandAngle.Value * w, ModSettings.BackhandAxis);
            SetPhase(w >= 1f ? "rolled" : "rolling", t, w);
        }

        private static bool TryStateTime(Animator animator, out float t) {
            // Per layer the current state is checked first, then the target of a running
            // transition; the first layer that matches decides.
            for (int layer = 0; layer < animator.layerCount; layer++) {
                AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(layer);
                if (current.shortNameHash == StateHash) {
                    t = current.normalizedTime;
                    return t >= 0f;
                }
                if (animator.IsInTransition(layer)) {
                    AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(layer);
                    if (next.shortNameHash == StateHash) {
                        t = next.normalizedTime;
                        return t >= 0f;
                    }
                }
            }
            // No layer plays the state, so t is -1 and the result false.
            t = -1f;
            return t >= 0f;
        }

        /// <summary>
        /// Trapezoid with smoothstep edges: 0 up to inStart, rising to 1 at inFull, 1 until
        /// outStart, falling to 0 at outEnd. E.g. inStart 0.1, inFull 0.3, t 0.2 gives smoothstep
        /// of 0.5, which is 0.5; the Max(0.001) guards a zero-length ramp.
        /// </summary>
        internal static float Weight(float t) {
            float inStart = ModSettings.BackhandInStart.Value;
            float inFull = ModSettings.BackhandInFull.Value;
            float outStart = ModSettings.BackhandOutStart.Value;
            float outEnd = ModSettings.BackhandOutEnd.Value;
            if (t <= inStart || t >= outEnd) return 0f;
            if (t < inFull) return Mathf.SmoothStep(0f, 1f, (t - inStart) / Mathf.Max(0.001f, inFull - inStart));
            if (t <= outStart) return 1f;
            return Mathf.SmoothStep(1f, 0f, (t - outStart) / Mathf.Max(0.001f, outEnd - outStart));
        }

        /// <summary>
        /// Logs only on a change, so the per-frame calls do not repeat the line.
        /// </summary>
        private void SetPhase(string phase, float t, float w) {
            if (phase == _phase) return;
            _phase = phase;
            ModLog.Verbose("BackhandRoll: " + (_player != null ? _player.GetPlayerName() : "?") + " " + phase
                           + " at t " + t.ToString("0.00") + " (weight " + w.ToString("0.00")
                           + ", angle " + ModSettings.BackhandAngle.Value + " around " + ModSettings.BackhandAxis + ")");
        }
    }
}
