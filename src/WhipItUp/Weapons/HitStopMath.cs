// The hit-pause length: the configured value, kept between zero and the
// game's own pause for that hit.
using BepInEx.Configuration;
using HarmonyLib;
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;

namespace WhipItUp.Weapons
{
    internal static class HitStopMath
    {
        internal static float Duration(float vanilla, float setting)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("HitStopMath.Duration", 2d, string.Format("HitStopMath.Duration(vanilla={0}, setting={1})", vanilla, setting));
            }
            // A zero or negative game pause is returned unchanged and the setting is ignored,
            // because the clamp range from 0 to vanilla would be empty.
            if (vanilla <= 0f)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("HitStopMath.Duration:13", 2d, string.Format("HitStopMath.Duration: returns {0} (line 13)", vanilla));
                }
                return vanilla;
            }
            // With a game pause of 0.1, a setting of 0.25 gives 0.1, a setting of -1 gives 0 and a
            // setting of 0.05 is kept as 0.05.
            float clamped = Mathf.Clamp(setting, 0f, vanilla);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("HitStopMath.Duration:15", 2d, string.Format("HitStopMath.Duration: returns {0} (line 15)", clamped));
            }
            return clamped;
        }
    }
}
