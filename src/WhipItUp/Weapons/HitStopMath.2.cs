using Fensaro.Common;
using UnityEngine;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Works out how long a landed hit stops its swing.
    ///
    /// The configured duration is used, but no hit stops longer than the
    /// vanilla duration (the ceiling). A swing with no vanilla hit stop is
    /// never stopped at all.
    /// </summary>
    internal static class HitStopMath
    {
        /// <summary>
        /// The hit stop one hit earns, from the vanilla duration and the setting
        /// </summary>
        internal static float Duration(float vanilla, float setting)
        {
            if (vanilla <= 0f) return vanilla;           // no vanilla hit stop, none here
            if (setting < 0f) return 0f;                 // negative setting: no hit stop
            return setting <= vanilla ? setting : vanilla;
        }

    }
}
