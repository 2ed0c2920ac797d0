// The testable core of ModSettings: the toggle and skill rules in one place.
using WhipItUp.Core;

namespace WhipItUp
{
    /// <summary>
    /// These are pure rules over booleans with no state, so the ModSettings properties pass in the
    /// current switch values. ViewerShown reads as viewer &amp;&amp; (paddle | flogger | whip)
    /// because | binds tighter than &amp;&amp;. So ViewerShown(true, false, false, true) is true
    /// and ViewerShown(false, true, true, true) is false.
    /// </summary>
    internal static class Functions
    {
        // A weapon toggle counts only while the master switch is on too.
        internal static bool IsOn(bool enableAll, bool own) => enableAll & own;

        // The skill exists while Flogger or Whip weapons are on.
        internal static bool SkillNeeded(bool flogger, bool whip) => flogger | whip;

        // One toggle per weapon family decides that family's registration
        // and its effects; the master switches it off too.
        internal static bool FamilyOn(string family, bool paddle, bool flogger, bool whip)
        {
            if (RuleLog.IsOn()) {
                RuleLog.Verbose(string.Format("Functions.FamilyOn(family={0}, paddle={1}, flogger={2}, whip={3})", family, paddle, flogger, whip));
            }
            // Each name is compared with OrdinalIgnoreCase, so "whip" and "WHIP" both select the
            // whip value. The static string.Equals returns false for a null family instead of
            // throwing.
            if (string.Equals(family, "Paddle", System.StringComparison.OrdinalIgnoreCase))
            {
                if (RuleLog.IsOn()) RuleLog.Verbose(string.Format("Functions.FamilyOn: returns {0} (line 21)", paddle));
                return paddle;
            }
            if (string.Equals(family, "Flogger", System.StringComparison.OrdinalIgnoreCase))
            {
                if (RuleLog.IsOn()) RuleLog.Verbose(string.Format("Functions.FamilyOn: returns {0} (line 22)", flogger));
                return flogger;
            }
            if (string.Equals(family, "Whip", System.StringComparison.OrdinalIgnoreCase))
            {
                if (RuleLog.IsOn()) RuleLog.Verbose(string.Format("Functions.FamilyOn: returns {0} (line 23)", whip));
                return whip;
            }
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("Functions.FamilyOn: returns false (line 24) - inputs (family={0}, paddle={1}, flogger={2}, whip={3})", family, paddle, flogger, whip));
            }
            // Any family name not matched above, including null, counts as off.
            return false;
        }

        // The weapon viewer tab is shown while its toggle is on and
        // at least one weapon tab is enabled (the master is folded into both).
        internal static bool ViewerShown(bool viewer, bool paddle, bool flogger, bool whip) => viewer && paddle | flogger | whip;
    }
}
