/*
 * Runs the whip mod's checks against a running game and turns each result into one line that
 * starts with PASS, SKIP or FAIL and is also written to the verbose log. InGameTests gathers live
 * state from ModSettings, the bundle, ObjectDB, ZNetScene, the local player and the whip types,
 * and returns SKIP when the part of the world it needs is not there yet. Expected builds the
 * weapon names from Families and ranks 1 to 7, and Result turns the names found missing into a
 * line. WhipAnimChecks holds the pass/fail decisions for the animation checks, fed with values
 * that InGameTests reads from WhipAnimations and the player's animator.
 */
using HarmonyLib;
using Fensaro.Common;
using WhipItUp;
using WhipItUp.Sounds;
using System.Linq;
using UnityEngine;
using Whip = WhipItUp.Weapons.WhipMotion;

namespace WhipItUp.Testing
{
    /// <summary>
    /// Whip checks that need a running game. Every check returns a line that
    /// says what it saw - PASS (ok), SKIP (no check) or FAIL (broken) - and
    /// writes it to the verbose log.
    /// </summary>
    internal static class InGameTests
    {
        // ----- configuration + bundle -----------------------------------

        private static string Startup_ConfigBound()
        {
            // Null entries mean the config was never bound; this is tested before anything reads
            // .Value from them, which would throw.
            if (ModSettings.EnableAll == null || ModSettings.DebugLog == null)
                return "FAIL: ModSettings.Bind did not run (EnableAll / DebugLog null)";
            // When ModSettings.On is false the check reports SKIP rather than FAIL, so a disabled
            // mod does not look broken.
            string line = ModSettings.On
                ? "PASS: EnableAll on, menu key " + ModSettings.MenuKey.Value
                    + ", debug log " + ModSettings.DebugLog.Value
                : "SKIP: EnableAll is off in the config";
            ModLog.Verbose("InGameTests: Startup_ConfigBound -> " + line);
            return line;
        }

        private static string Startup_BundleLoaded()
        {
            var b = Plugin.Bundle;
            // Only a null bundle fails; the asset count is shown for information, so an empty
            // bundle still passes.
            string line = b != null
                ? "PASS: bundle 'whipitup' with " + b.GetAllAssetNames().Length + " asset(s)"
                : "FAIL: Plugin.Bundle is null - no weapon models / sounds";
            ModLog.Verbose("InGameTests: Startup_BundleLoaded -> " + line);
            return line;
        }

        private static string Startup_WhipSkillRegistered()
        {
            Skills.SkillType t = WhipItUp.Weapons.WhipSkill.Type;
            // SkillType.None means no type was assigned to the whip skill; otherwise the numeric
            // value is shown.
            string line = t != Skills.SkillType.None
                ? "PASS: skill type " + (int)t
                : "FAIL: the Whips skill is not registered (items fall back to Clubs)";
            ModLog.Verbose("InGameTests: Startup_WhipSkillRegistered -> " + line);
            return line;
        }

        // ----- the built prefabs -----------------------------------------

        private static readonly string[] Families =
        {
            "Paddle",
            "Flogger",
            "Whip",
        };

        /// <summary>
        /// Field reference to Character's m_animator, built once and used by
        /// World_WhipControllerState to read the player's animator.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        private static string World_AllWeaponsInObjectDB()
        {
            if (ObjectDB.instance == null) return "SKIP: ObjectDB not ready";
            // Each of the 21 names from Expected (3 families times 7 ranks) that ObjectDB cannot
            // find goes into the missing list.
            var missing = Expected().Where(n => ObjectDB.instance.GetItemPrefab(n) == null).ToList();
            string line = Result("ObjectDB", missing);
            ModLog.Verbose("InGameTests: World_AllWeaponsInObjectDB -> " + line);
            return line;
        }

        private static string World_AllWeaponsInZNetScene()
        {
            if (ZNetScene.instance == null) return "SKIP: ZNetScene not ready";
            // Same as the ObjectDB check, but against the prefabs ZNetScene knows, so a weapon can
            // pass one check and fail the other.
            var missing = Expected().Where(n => ZNetScene.instance.GetPrefab(n) == null).ToList();
            string line = Result("ZNetScene", missing);
            ModLog.Verbose("InGameTests: World_AllWeaponsInZNetScene -> " + line);
            return line;
        }

        /// <summary>
        /// The coil health of the whip in the local player's hand: reports the
        /// last coil check, when the whip is coiled and that check is at most
        /// 6 seconds old.
        /// </summary>
        private static string World_WhipCoilHealth()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "SKIP: no local player";
            // Takes the first live whip held by the local player; if there are several, only that
            // one is checked.
            Whip w = Whip.Live.FirstOrDefault(x => x != null && x.Holder == player);
            string line;
            if (w == null) line = "SKIP: no whip in the hand - equip one, stand still 2 s, press PageDown (GameProbe re-runs the tests)";
            else if (w.Mode != "coiled") line = "SKIP: whip not coiled (mode '" + w.Mode + "') - stand still and press PageDown";
            else if (!w.LastCoilOk.HasValue || Time.time - w.LastCoilAt > 6f)
                line = "SKIP: no coil check in the last 6 s (it runs every 3 s while coiled) - press PageDown again";
            else line = (w.LastCoilOk.Value ? "PASS: " : "FAIL: ") + w.LastCoilDetail;
            ModLog.Verbose("InGameTests: World_WhipCoilHealth -> " + line);
            return line;
        }

        /// <summary>
        /// Whip.GrabDamage is the one knob for the secondary attack: on every
        /// rank, attack 2's damage multiplier must be that multiple of attack 1's.
        /// </summary>
        private static string World_WhipAttack2Damage()
        {
            if (ObjectDB.instance == null) return "SKIP: ObjectDB not ready";
            float want = ModSettings.WhipGrabDamage.Value;
            var bad = new System.Collections.Generic.List<string>();
            int ok = 0;
            // Ranks 1 to 7 are fixed here, matching the rank range used by Expected.
            for (int rank = 1; rank <= 7; rank++)
            {
                string name = "Whip_V" + rank;
                GameObject o = ObjectDB.instance.GetItemPrefab(name);
                var shared = (o != null && o.GetComponent<ItemDrop>() != null) ? o.GetComponent<ItemDrop>().m_itemData.m_shared : null;
                // A missing prefab, ItemDrop or attack goes into the bad list and not into ok, so
                // it fails the check.
                if (shared == null || shared.m_attack == null || shared.m_secondaryAttack == null) { bad.Add(name + " missing"); continue; }
                ok++;
                // Mathf.Max keeps the division finite when attack 1's multiplier is 0. Example:
                // attack 1 at 1.0 and attack 2 at 1.5 give a ratio of 1.5, which passes for a
                // GrabDamage of 1.5, while 1.52 fails because the tolerance is 0.01.
                float ratio = shared.m_secondaryAttack.m_damageMultiplier / Mathf.Max(0.0001f, shared.m_attack.m_damageMultiplier);
                if (Mathf.Abs(ratio - want) > 0.01f)
                    bad.Add(name + " x" + ratio.ToString("0.##"));
            }
            string line = bad.Count == 0
                ? "PASS: " + ok + " whip(s), attack 2 = x" + want.ToString("0.##") + " of attack 1 (Whip.GrabDamage)"
                : "FAIL: attack 2 / attack 1 damage should be x" + want.ToString("0.##") + ": " + string.Join(", ", bad.ToArray());
            ModLog.Verbose("InGameTests: World_WhipAttack2Damage -> " + line);
            return line;
        }

        // ----- custom animations -----

        /// <returns>"PASS"/"FAIL: ...". Every body and lash clip from the bundle was loaded.</returns>
        private static string World_WhipClipsLoaded()
        {
            var lash = WhipItUp.Weapons.WhipAnimations.Lash;
            string line = WhipAnimChecks.Clips(
                WhipItUp.Weapons.WhipAnimations.BodyClipsLoaded, WhipItUp.Weapons.WhipAnimations.BodyClipsExpected,
                lash != null ? lash.Count : 0, WhipItUp.Weapons.WhipAnimations.LashClipsExpected);
            ModLog.Verbose("InGameTests: World_WhipClipsLoaded -> " + line);
            return line;
        }

        /// <returns>"PASS"/"SKIP"/"FAIL: ...". With a whip on the player the whip clips are active; without one the game's own controller is back.</returns>
        private static string World_WhipControllerState()
        {
            Player player = Player.m_localPlayer;
            string line;
            if (player == null) line = "SKIP: no local player";
            else
            {
                Animator a = AnimatorRef(player);
                bool holds = Whip.Live.Any(m => m != null && m.Holder == player);
                line = a == null
                    ? "SKIP: the player has no animator yet"
                    : WhipAnimChecks.Controller(
                        ModSettings.WhipCustomAnimations.Value, holds,
                        WhipItUp.Weapons.WhipAnimations.IsAttached(a), a.runtimeAnimatorController is UnityEngine.AnimatorOverrideController,
                        WhipItUp.Weapons.WhipAnimations.ReplacedSlots(a), WhipItUp.Weapons.WhipAnimations.BodyClipsExpected);
            }
            ModLog.Verbose("InGameTests: World_WhipControllerState -> " + line);
            return line;
        }

        /// <returns>"PASS"/"SKIP"/"FAIL: ...". Every controller swap carried the layer states over.</returns>
        private static string World_WhipSwapsKeptState()
        {
            string line = WhipAnimChecks.Swaps(
                WhipItUp.Weapons.WhipAnimations.Swaps, WhipItUp.Weapons.WhipAnimations.SwapsLosingState,
                WhipItUp.Weapons.WhipAnimations.LastSwapLoss);
            ModLog.Verbose("InGameTests: World_WhipSwapsKeptState -> " + line);
            return line;
        }

        /// <summary>
        /// Every requirement of the WhipItUp recipes in its rank's metal is a
        /// flat 6/2/2/2 for quality 1-4.
        /// </summary>
        private static string World_MetalCostFlat()
        {
            if (ObjectDB.instance == null) return "SKIP: ObjectDB not ready";
            // The count Scan returns only shows up in the PASS message; the check itself reads the
            // recipes directly.
            int flats = WhipItUp.Weapons.FlatUpgradePatch.Scan();
            int checked_ = 0;
            var wrong = new System.Collections.Generic.List<string>();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                // Only recipes whose crafted item is one of the 21 expected weapons are looked at.
                if (r == null || r.m_item == null || !Expected().Contains(r.m_item.name)) continue;
                int rank;
                // The rank is the number after the last 'V', so "Whip_V3" gives 3; a name with no
                // number there is skipped.
                if (!int.TryParse(r.m_item.name.Substring(r.m_item.name.LastIndexOf('V') + 1), out rank)) continue; // "..._Vn"
                // Ladder.Index turns the rank into an index into MetalIds; only requirements named
                // in that rank's metal list are compared.
                string[] metal = WhipItUp.Weapons.Ladder.MetalIds[WhipItUp.Weapons.Ladder.Index(rank)];
                foreach (Piece.Requirement q in r.m_resources)
                {
                    if (q == null || q.m_resItem == null || !metal.Contains(q.m_resItem.name)) continue; // the other metal
                    checked_++;
                    // GetAmount is read for quality levels 1 to 4 and joined as "a/b/c/d", so the
                    // comparison with the expected value is a plain string match.
                    string got = q.GetAmount(1) + "/" + q.GetAmount(2) + "/" + q.GetAmount(3) + "/" + q.GetAmount(4);
                    string want = "6/2/2/2";
                    if (got != want) wrong.Add(r.m_item.name + " " + q.m_resItem.name + " " + got);
                }
            }
            // Finding no rank metal at all is a FAIL, not a pass with zero checked; the failure
            // list shows at most 5 entries, but the count covers all of them.
            string line = checked_ == 0
                ? "FAIL: no rank metal found in the WhipItUp recipes"
                : (wrong.Count == 0
                    ? "PASS: " + checked_ + " recipe(s), metal q1..q4 = 6/2/2/2 (" + flats + " flat requirement(s))"
                    : "FAIL: " + wrong.Count + " of " + checked_ + " wrong (q1/q2/q3/q4): " + string.Join(", ", wrong.Take(5).ToArray()));
            ModLog.Verbose("InGameTests: World_MetalCostFlat -> " + line);
            return line;
        }

        private static System.Collections.Generic.IEnumerable<string> Expected()
        {
            foreach (string f in Families)
                for (int rank = 1; rank <= 7; rank++)
                    yield return WhipItUp.Weapons.Ladder.PrefabName(f, rank);
        }

        private static string Result(string where, System.Collections.Generic.List<string> missing)
        {
            // The total is families times 7 ranks, 3 × 7 = 21, the same count that Expected
            // yields.
            int total = Families.Length * 7;
            if (missing.Count != 0)
                return "FAIL: " + missing.Count + " of " + total + " missing in " + where + ": " + string.Join(", ", missing.ToArray());
            // The rank range is printed as "V1-V7" from the literal 7.
            return "PASS: all " + total + " weapons (" + string.Join(", ", Families) + " V1-V"
                   + 7 + ") in " + where;
        }
    }

    /// <summary>
    /// Pure logic of the custom whip animation checks: each check returns a
    /// one-line result like the others in this file.
    /// </summary>
    internal static class WhipAnimChecks
    {
        internal static string Clips(int body, int bodyExpected, int lash, int lashExpected)
        {
            // Passes only when both counts equal what is expected exactly, so loading more clips
            // than expected also fails.
            string r = body + " of " + bodyExpected + " body clip(s), " + lash + " of " + lashExpected + " lash clip(s)";
            return (body == bodyExpected && lash == lashExpected)
                ? "PASS: " + r : "FAIL: " + r + " - rebuild the bundle / check whip_lash_frames.txt";
        }

        internal static string Controller(bool enabled, bool holdsWhip, bool attached, bool overrideActive, int replaced, int expected)
        {
            // A disabled setting skips the check whatever the animator shows.
            if (!enabled) return "SKIP: [Whip] CustomAnimations is off";
            // While a whip is held, all three conditions must be true: attached, override active,
            // and every expected slot replaced.
            if (holdsWhip)
                return (attached && overrideActive && replaced == expected)
                    ? "PASS: whip on the player (hand or back), whip clips active (" + replaced + " of " + expected + " slot(s) replaced)"
                    : "FAIL: whip on the player but attached " + attached + ", override " + overrideActive + ", " + replaced + " of " + expected + " slot(s) replaced";
            // Without a whip, both attached and override must be off; the replaced count is only
            // reported here.
            return (!attached && !overrideActive)
                ? "PASS: no whip on the player, the game's own controller (no whip slots)"
                : "FAIL: no whip on the player but attached " + attached + ", override " + overrideActive + " (" + replaced + " whip slot(s)) - the original controller did not come back";
        }

        internal static string Swaps(int swaps, int losing, string lastLoss)
        {
            // Without any swap there is nothing to judge; otherwise a single swap that lost layer
            // states is enough to fail.
            if (swaps == 0) return "SKIP: no controller swap yet - equip a whip, then another weapon, press PageDown";
            return (losing == 0) ? "PASS: " + swaps + " swap(s), every layer state carried over"
                : "FAIL: " + losing + " of " + swaps + " swap(s) lost layer states (last: " + lastLoss + ")";
        }
    }
}
