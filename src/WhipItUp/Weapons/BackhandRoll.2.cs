using HarmonyLib;
using Jotunn.Managers;
using Fensaro.Common;
using System.Collections.Generic;
using UnityEngine;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Gives registered items a backhanded finish to the mace secondary
    /// attack. While the player's animator is in state "mace_secondary",
    /// the bone the right-hand attach point hangs from is bent about
    /// ModSettings.BackhandAxis by ModSettings.BackhandAngle, scaled by
    /// a weight taken from the attack's progress
    ///
    ///   t window                  weight
    ///   [in start, in full)       0->1
    ///   [in full, out start]      1
    ///   (out start, out end)      1->0
    ///   elsewhere                 0
    ///
    /// (t = animator normalizedTime within the state.)
    /// Timing is sampled per frame rather than hooked: however the attack
    /// ends, the state is no longer found, the weight drops to 0, and
    /// the bend is not applied again.
    /// </summary>
    internal sealed class BackhandRoll : MonoBehaviour
    {
        public const string SecondaryState = "mace_secondary";
        public static bool RegisterItem(string prefabName)
        {
            return RollItems.Add(prefabName.GetStableHashCode());
        }

        private static readonly int StateHash = Animator.StringToHash(SecondaryState);
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisRef =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightItemRef =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_rightItem");
        private static readonly HashSet<int> RollItems = new HashSet<int>();

        private Player _player;
        private string _phase = "idle"; // for logging transitions only

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void LateUpdate()
        {
            if (_player == null || !ModSettings.On) return;

            var vis = VisRef(_player);
            if (vis == null || !RollItems.Contains(RightItemRef(vis)))
            {
                SetPhase("idle", 0f, 0f);
                return;
            }

            var animator = AnimatorRef(_player);
            if (animator == null || !TryStateTime(animator, out float t))
            {
                SetPhase("idle", 0f, 0f);
                return;
            }

            float weight = Weight(t);
            if (weight <= 0f)
            {
                SetPhase(t < ModSettings.BackhandInFull.Value ? "wind-up" : "done", t, weight);
                return;
            }

            // the bone the right-hand attach point hangs from
            var wrist = vis.m_rightHand != null ? vis.m_rightHand.parent : null;
            if (wrist == null)
            {
                ModLog.Warn("BackhandRoll: no right hand bone on " + _player.GetPlayerName());
                return;
            }

            // LateUpdate is after the Animator wrote this frame's pose, and before the parented mace is drawn
            wrist.localRotation = wrist.localRotation * Quaternion.AngleAxis(ModSettings.BackhandAngle.Value * weight, ModSettings.BackhandAxis);
            SetPhase(weight >= 1f ? "rolled" : "rolling", t, weight);
        }

        /// <summary>
        /// The attack's progress: the animator's normalized time inside
        /// mace_secondary if it is the current state on some layer, or the
        /// state being transitioned to. False when neither is found.
        /// </summary>
        private static bool TryStateTime(Animator a, out float t)
        {
            for (int layer = 0; layer < a.layerCount; layer++)
            {
                var cur = a.GetCurrentAnimatorStateInfo(layer);
                if (cur.shortNameHash == StateHash) { t = cur.normalizedTime; return t >= 0f; }
                if (a.IsInTransition(layer))
                {
                    var next = a.GetNextAnimatorStateInfo(layer);
                    if (next.shortNameHash == StateHash) { t = next.normalizedTime; return t >= 0f; }
                }
            }
            t = -1f; return false;
        }

        /// <summary>bend weight at attack time t: 0 outside [in start, out end], 1 on [in full, out start], smooth ramps between</summary>
        internal static float Weight(float t)
        {
            float inStart = ModSettings.BackhandInStart.Value;
            float inFull = ModSettings.BackhandInFull.Value;
            float outStart = ModSettings.BackhandOutStart.Value;
            float outEnd = ModSettings.BackhandOutEnd.Value;
            if (t <= inStart || t >= outEnd) return 0f;
            if (t < inFull) return Mathf.SmoothStep(0f, 1f, (t - inStart) / Mathf.Max(0.001f, inFull - inStart));
            if (t <= outStart) return 1f;
            return Mathf.SmoothStep(1f, 0f, (t - outStart) / Mathf.Max(0.001f, outEnd - outStart));
        }

        private void SetPhase(string phase, float t, float w)
        {
            if (phase == _phase) return;
            _phase = phase;
            ModLog.Verbose("BackhandRoll: " + (_player != null ? _player.GetPlayerName() : "?")
                + " " + phase + " at t " + t.ToString("0.00") + " (weight " + w.ToString("0.00")
                + ", angle " + ModSettings.BackhandAngle.Value.ToString() + " around " + ModSettings.BackhandAxis.ToString() + ")");
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class BackhandRollAttachPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<BackhandRoll>() == null) __instance.gameObject.AddComponent<BackhandRoll>();
            ModLog.Verbose("BackhandRoll: added to a player object (" + __instance.name + ")");
        }
    }
}
