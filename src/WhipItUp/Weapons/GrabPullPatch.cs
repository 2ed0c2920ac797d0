/*
 * Adjusts whip hits through Harmony hooks. When a secondary attack from a Whip_V weapon lands, the
 * hit is turned into a level pull toward the attacker and every whip visual on the attacker starts
 * its grab. A debug-only probe logs the hit-check numbers and the nearest creature in front when
 * the local player starts that attack. A third hook swaps the freeze-frame duration of whip
 * wielders for the value from the hit-stop setting.
 */
using System;
using HarmonyLib;
using UnityEngine;
using FensaroCore.Common;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Second attack of the whips: a secondary hit pushes the victim toward the attacker (level
    /// direction, slightly upward, with the pull force setting) and starts the grab on every whip
    /// visual the attacker carries.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class GrabPullPatch
    {
        private static readonly AccessTools.FieldRef<Humanoid, bool> SecondaryRef =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return;
            var attacker = hit.GetAttacker() as Humanoid;
            // The victim must be a different Humanoid's target, and the attacker's current attack
            // must be its secondary one.
            if (attacker == null || attacker == __instance || !SecondaryRef(attacker)) return;
            ItemDrop.ItemData weapon = attacker.GetCurrentWeapon();
            var prefab = weapon?.m_dropPrefab;
            // Only prefabs named Whip_V pull; paddles and floggers are left alone.
            if (prefab == null || !prefab.name.StartsWith("Whip_V")) return;

            float pullForce = ModSettings.WhipPullForce.Value;
            Vector3 toAttacker = attacker.transform.position - __instance.transform.position;
            // Dropping y keeps the pull level before the small lift is added.
            toAttacker.y = 0f;
            float dist = toAttacker.magnitude;
            // E.g. an attacker due +x gives (1, 0.15, 0) normalized, about (0.989, 0.148, 0),
            // roughly 8.5 degrees upward.
            hit.m_dir = (toAttacker.normalized + Vector3.up * 0.15f).normalized;
            // The prefix edits the HitData before Character.Damage runs, so the original method
            // sees the new direction and force.
            hit.m_pushForce = pullForce;
            int lashes = 0;
            // every whip visual on the attacker starts the grab
            foreach (var w in attacker.GetComponentsInChildren<WhipMotion>())
            {
                w.StartGrab(__instance);
                lashes++;
            }
            ModLog.Verbose($"Whip: attack 2 grabbed {__instance.name} at {dist:0.0} m, pull {hit.m_pushForce} toward {attacker.name} ({lashes} lash visual(s))");
        }
    }

    /// <summary>
    /// Debug probe: when the local player starts a whip secondary attack and the debug log is on,
    /// logs the attack's hit-check stats and the nearest creature in front.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class WhipGrabProbe
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterRef =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Humanoid, bool> SecondaryRef =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        [HarmonyPrefix]
        private static void Prefix(Attack __instance)
        {
            if (!ModSettings.On || !ModSettings.DebugLog.Value || __instance == null) return;
            Humanoid self = CharacterRef(__instance);
            if (self == null || self != Player.m_localPlayer || !SecondaryRef(self)) return;
            ItemDrop.ItemData weapon = self.GetCurrentWeapon();
            if (weapon?.m_dropPrefab == null || !weapon.m_dropPrefab.name.StartsWith("Whip_V")) return;

            // nearest creature (not self, not a player) within range + 3 m and 60 deg of the aim
            Character best = null;
            float bestDist = float.MaxValue, bestAngle = 0f;
            Vector3 origin = self.transform.position;
            Vector3 fwd = self.transform.forward;
            // The search uses only level distance and angle; height is only reported afterward.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == self || c.IsDead() || c.IsPlayer()) continue;
                Vector3 toC = c.transform.position - origin; toC.y = 0f;
                float dist = toC.magnitude;
                float angle = Vector3.Angle(fwd, toC);
                // Candidates reach 3 m past the attack range and 60 degrees either side of the
                // facing.
                if (dist > __instance.m_attackRange + 3f || angle > 60f) continue;
                if (dist < bestDist) { best = c; bestDist = dist; bestAngle = angle; }
            }

            string stats = $"range {__instance.m_attackRange}, angle {__instance.m_attackAngle}, "
                + $"height {__instance.m_attackHeight}, width {__instance.m_attackRayWidth}, "
                + $"char heights {__instance.m_attackHeightChar1} / {__instance.m_attackHeightChar2}";
            if (best == null)
            {
                ModLog.Verbose($"Whip: attack 2 hit check ({stats}) - no creature within {__instance.m_attackRange + 3f} m / 60 deg in front");
                return;
            }
            float centerDy = best.GetCenterPoint().y - origin.y;
            bool inRange = bestDist <= __instance.m_attackRange;
            // The cone check halves m_attackAngle because the angle is measured from the aim to
            // one side; e.g. 90 allows 45.
            bool inCone = bestAngle <= __instance.m_attackAngle * 0.5f;
            ModLog.Verbose($"Whip: attack 2 hit check ({stats}) - nearest in front: {best.name} at {bestDist:0.0} m, {bestAngle:0} deg off the aim, height {best.GetHeight():0.0} m, centre {centerDy:0.0} m above your feet"
                            + (inRange && inCone ? " (inside range + cone)" : " (OUTSIDE range or cone)"));
        }
    }

    /// <summary>
    /// Hit-stop for the whips: the freeze-frame duration of a character wielding a whip is
    /// replaced by the one the hit-stop setting gives.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.FreezeFrame))]
    internal static class WhipHitStopPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Character __instance, ref float duration)
        {
            if (!ModSettings.On) return true;
            // The weapon checked is the one held by the character whose FreezeFrame runs;
            // non-Humanoids keep their vanilla freeze.
            var wielder = __instance as Humanoid;
            ItemDrop.ItemData weapon = wielder != null ? wielder.GetCurrentWeapon() : null;
            var prefab = weapon?.m_dropPrefab;
            if (prefab == null || !prefab.name.StartsWith("Whip_V")) return true;

            float original = duration;
            // With a positive result the original FreezeFrame still runs, now with this replaced
            // duration passed by ref.
            duration = HitStopMath.Duration(original, ModSettings.WhipHitStop.Value);
            ModLog.Verbose($"Whip: hit-stop {original:0.###} s -> {duration:0.###} s ({prefab.name})");
            // a (near) zero duration skips the original freeze
            return duration > 0.0005f;
        }
    }
}
