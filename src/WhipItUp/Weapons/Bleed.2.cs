using Jotunn.Entities;
using Jotunn.Managers;
using Fensaro.Common;
using UnityEngine;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Creates and registers a bleed status effect.
    /// </summary>
    internal static class Bleed
    {
        /// <summary>
        /// Add a bleed status effect SE_[name]_Bleed dealing this much damage
        /// per second for this many seconds.
        /// </summary>
        /// <returns>the effect, or null if Jotunn did not accept it</returns>
        public static SE_WhipItUpBleed Create(string itemName, float damagePerSecond, float seconds)
        {
            var se = ScriptableObject.CreateInstance<SE_WhipItUpBleed>();
            se.name = "SE_" + itemName + "_Bleed";
            se.Configure(damagePerSecond, seconds);
            se.m_name = "Bleeding";
            se.m_tooltip = "Bleeding: " + damagePerSecond.ToString("0.#") + " damage per second for "
                + seconds.ToString("0.#") + " seconds.";
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)))
            {
                ModLog.Warn("Bleed: Jotunn did not accept '" + se.name + "' - " + itemName + " will not make targets bleed");
                return null;
            }
            ModLog.Verbose("Bleed: '" + se.name + "' registered (" + damagePerSecond.ToString("0.#")
                + "/s x " + seconds.ToString() + " s)");
            return se;
        }
    }
}
