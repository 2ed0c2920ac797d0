using HarmonyLib;
using UnityEngine;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Verbose-only diagnostic for the whip's secondary attack: logs the melee hit-check
    /// parameters and the nearest live creature in front of the local player, and whether
    /// it lies inside the attack's range and cone.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class WhipGrabProbe
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, Humanoid> CharacterRef = HarmonyLib.AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, bool> SecondaryRef = HarmonyLib.AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        [HarmonyPrefix]
        private static void Prefix(Attack __instance)
        {
            if (!ModSettings.On || !ModSettings.DebugLog.Value) return;  // verbose-only
            if (__instance == null) return;
            Humanoid owner = CharacterRef.Invoke(__instance);
            if (owner == null || owner != Player.m_localPlayer || !SecondaryRef.Invoke(owner)) return;
            ItemDrop.ItemData weapon = owner.GetCurrentWeapon();
            if (weapon == null || weapon.m_dropPrefab == null || !weapon.m_dropPrefab.name.StartsWith("Whip_V")) return;

            // the nearest live non-player creature in the swing cone, for a miss-or-catch line
            Character best = null; float bestDist = float.MaxValue; float bestAngle = 0f;
            Vector3 origin = owner.transform.position;
            Vector3 aim = owner.transform.forward;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == owner || c.IsDead() || c.IsPlayer()) continue;
                Vector3 to = c.transform.position - origin; to.y = 0f;
                float d = to.magnitude;
                float angle = Vector3.Angle(aim, to);
                if (d > __instance.m_attackRange + 3f || angle > 60f) continue;
                if (d < bestDist) { best = c; bestDist = d; bestAngle = angle; }
            }

            string got = "range " + __instance.m_attackRange + ", angle " + __instance.m_attackAngle
                + ", height " + __instance.m_attackHeight + ", width " + __instance.m_attackRayWidth
                + ", char heights " + __instance.m_attackHeightChar1 + " / " + __instance.m_attackHeightChar2;
            if (best == null)
                Fensaro.Common.ModLog.Verbose("Whip: attack 2 hit check (" + got + ") - no creature within " + (__instance.m_attackRange + 3f) + " m / 60 deg in front");
            else
                Fensaro.Common.ModLog.Verbose("Whip: attack 2 hit check (" + got + ") - nearest in front: " + best.name + " at " + bestDist.ToString("0.0") + " m, " + bestAngle.ToString("0") + " deg off the aim, height " + best.GetHeight().ToString("0.0") + " m, centre " + (best.GetCenterPoint().y - origin.y).ToString("0.0") + " m above your feet" + (bestDist <= __instance.m_attackRange && bestAngle <= __instance.m_attackAngle * 0.5f ? " (inside range + cone)" : " (OUTSIDE range or cone)"));
        }
    }

    /// <summary>
    /// Scales the hit-stop freeze when the frozen character holds a whip; other weapons
    /// keep the vanilla duration. A scaled duration of effectively zero skips the freeze.
    /// </summary>
    [HarmonyPatch(typeof(Character), "FreezeFrame")]
    internal static class WhipHitStopPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Character __instance, ref float duration)
        {
            if (!ModSettings.On) return true;
            Humanoid h = __instance as Humanoid;
            ItemDrop.ItemData weapon = h != null ? h.GetCurrentWeapon() : null;
            GameObject drop = weapon != null ? weapon.m_dropPrefab : null;
            if (drop == null || !drop.name.StartsWith("Whip_V")) return true;  // other weapons: vanilla freeze
            float vanilla = duration;
            duration = HitStopMath.Duration(vanilla, ModSettings.WhipHitStop.Value);
            Fensaro.Common.ModLog.Verbose("Whip: hit-stop " + vanilla.ToString("0.###") + " s -> " + duration.ToString("0.###") + " s (" + drop.name + ")");
            return duration > 0.0005f;   // effectively-zero scales skip rather than request a no-op
        }
    }
}
