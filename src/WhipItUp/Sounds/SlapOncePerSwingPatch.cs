using HarmonyLib;
using FensaroCore.Common;
using UnityEngine;

namespace WhipItUp.Sounds
{
    /// <summary>
    /// One hit sound per swing. A hit sound requested within a quarter second
    /// of the previous one counts as the same swing and its effect is
    /// disabled; the whoosh is only logged.
    /// </summary>
    [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
    internal static class SlapOncePerSwingPatch
    {
        /// <summary>
        /// A hit sound heard this soon after the previous one belongs to the
        /// same swing.
        /// </summary>
        private const float SameSwingSeconds = 0.25f;

        /// <summary>The last time a slap effect was played, by TryClaim or the Create prefix below.</summary>
        internal static float LastSlapTime { get { return _lastSlap; } }

        /// <summary>
        /// Whether a slap should play right now, recording it as the current
        /// swing when so; false when one was heard within the window.
        /// </summary>
        internal static bool TryClaim(string why)
        {
            float now = Time.time;
            bool duplicate = now >= _lastSlap && now - _lastSlap < SameSwingSeconds;
            if (!duplicate) _lastSlap = now;
            ModLog.Verbose("Sound: frame " + Time.frameCount + " " + why + (duplicate
                ? " - a slap played " + (now - _lastSlap).ToString("0.00") + " s ago, not doubled" : " - plays"));
            return !duplicate;
        }

        // ----- deciding which hit effect of a swing to keep ----------------

        private static float _lastSlap = -100f;

        [HarmonyPrefix]
        private static void Prefix(EffectList __instance)
        {
            var effects = __instance?.m_effectPrefabs;
            var whoosh = WeaponSounds.WhooshPrefab;
            if (effects == null) return;
            foreach (var effect in effects)
            {
                if (effect == null || effect.m_prefab == null) continue;
                if (effect.m_prefab == whoosh) { ModLog.Verbose("Sound: frame " + Time.frameCount + " whoosh requested"); continue; }
                if (!WeaponSounds.IsHitPrefab(effect.m_prefab)) continue;

                // Keep this hit sound only when no other one played within
                // SameSwingSeconds (same swing).
                float now = Time.time;
                bool duplicate = now >= _lastSlap && now - _lastSlap < SameSwingSeconds;
                effect.m_enabled = !duplicate;
                if (!duplicate) _lastSlap = now;
                ModLog.Verbose("Sound: frame " + Time.frameCount + (duplicate ? " duplicate slap of the same swing dropped" : " slap requested"));
            }
        }
    }
}
