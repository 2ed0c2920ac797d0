using HarmonyLib;
using Fensaro.Common;
using UnityEngine;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Prefix on Character.Damage: a whip's secondary attack pulls the target towards the attacker instead of pushing it
    /// away, and starts the grab on the attacker's lash visuals.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class GrabPullPatch
    {
        // Humanoid.m_currentAttackIsSecondary
        private static readonly AccessTools.FieldRef<Humanoid, bool> SecondaryRef =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null)
            {
                return;
            }

            Humanoid attacker = hit.GetAttacker() as Humanoid;
            bool isSecondary = attacker != null && __instance != attacker && SecondaryRef(attacker);
            if (attacker == null || __instance == attacker || !isSecondary)
            {
                return;
            }

            ItemDrop.ItemData weapon = attacker.GetCurrentWeapon();
            GameObject prefab = weapon?.m_dropPrefab;
            if (prefab == null || !prefab.name.StartsWith("Whip_V"))
            {
                return;
            }

            // Flat direction from the target to the attacker, tipped slightly upward.
            Vector3 toAttacker = attacker.transform.position - __instance.transform.position;
            toAttacker.y = 0f;
            float distance = toAttacker.magnitude;
            hit.m_dir = (toAttacker.normalized + Vector3.up * 0.15f).normalized;
            hit.m_pushForce = ModSettings.WhipPullForce.Value;

            int visuals = 0;
            foreach (WhipMotion whip in attacker.GetComponentsInChildren<WhipMotion>())
            {
                whip.StartGrab(__instance);
                visuals++;
            }

            ModLog.Verbose($"Whip: attack 2 grabbed {__instance.name} at {distance:0.0} m, pull {hit.m_pushForce} toward {attacker.name} " +
                           $"({visuals} lash visual(s))");
        }
    }
}
