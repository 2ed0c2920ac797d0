/*
 * Turns facts already read from the game into PASS, FAIL or SKIP strings for the whip animation
 * checks. The methods take only plain counts, flags and text, so they can be called and tested
 * without a running game; InGameTests gathers the facts and passes them in.
 */
namespace WhipItUp.Testing
{
    /// <summary>
    /// The pure verdicts behind InGameTests' whip animation checks (no Unity types - unit-testable).
    /// Each returns the checks' PASS/FAIL/SKIP strings, given the facts the check read from the game.
    /// </summary>
    internal static class WhipAnimChecks
    {
        /// <summary>The clip pack is complete - every expected body clip and one lash clip per frame of
        /// the lash profile (a mismatch means a rebuild mixed the bundle/profile pair wrong).</summary>
        internal static string Clips(int body, int bodyExpected, int lash, int lashExpected)
        {
            // The detail text is built first so both verdicts report the same counts.
            string detail = body + " of " + bodyExpected + " body clip(s), " + lash + " of " + lashExpected + " lash clip(s)";
            // Either count differing fails, too many clips as well as too few.
            if (body != bodyExpected || lash != lashExpected)
                return "FAIL: " + detail + " - rebuild the bundle / check whip_lash_frames.txt";
            return "PASS: " + detail;
        }

        /// <summary>The player's whip animation state in the world: off (original controller), on but
        /// not holding a whip, or armed - attachment and slot facts must match what the hold state says.</summary>
        internal static string Controller(bool enabled, bool holdsWhip, bool attached, bool overrideActive,
            int replaced, int expected)
        {
            // With custom animations disabled no controller state is judged.
            if (!enabled)
                return "SKIP: [Whip] CustomAnimations is off";
            if (holdsWhip)
            {
                // Holding a whip requires all three facts: attached, an override controller active
                // and exactly the expected number of slots replaced; 5 of 6 fails.
                if (!attached || !overrideActive || replaced != expected)
                    return "FAIL: whip on the player but attached " + attached + ", override " + overrideActive
                        + ", " + replaced + " of " + expected + " slot(s) replaced";
                return "PASS: whip on the player (hand or back), whip clips active (" + replaced + " of "
                    + expected + " slot(s) replaced)";
            }
            // Without a whip, any remaining attachment or override means the game's original
            // controller was not restored; the replaced count is only reported.
            if (attached || overrideActive)
                return "FAIL: no whip on the player but attached " + attached + ", override " + overrideActive
                    + " (" + replaced + " whip slot(s)) - the original controller did not come back";
            return "PASS: no whip on the player, the game's own controller (no whip slots)";
        }

        /// <summary>Crossfade facts since mod load: how many controller swaps happened and how many
        /// had to drop layer state (0 = they all carried every layer's state over).</summary>
        internal static string Swaps(int swaps, int losing, string lastLoss)
        {
            // Zero swaps gives no evidence, so it is a SKIP rather than a PASS.
            if (swaps == 0)
                return "SKIP: no controller swap yet - equip a whip, then another weapon, press PageDown";
            // Any swap that lost layer state fails the check, and the last loss description is
            // included.
            if (losing != 0)
                return "FAIL: " + losing + " of " + swaps + " swap(s) lost layer states (last: " + lastLoss + ")";
            return "PASS: " + swaps + " swap(s), every layer state carried over";
        }
    }
}
