/*
 * Runs live-world checks on the weapon mod, each returning a PASS, FAIL or SKIP string and, on its
 * main path, logging that verdict verbosely. Startup checks read the bound settings, the loaded
 * asset bundle and the registered whip skill. World checks look up every expected ladder prefab
 * (V1 to V7 for each family whose toggle is on) in ObjectDB and ZNetScene, then inspect whip
 * damage ratios, upgrade metal costs and the local player's whip motion and animator. The whip
 * animation verdicts are judged by WhipAnimChecks from facts gathered here. Most world checks
 * return SKIP until ObjectDB, ZNetScene or the local player exist.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using FensaroCore.Common;
using WhipItUp.Bootstrap;
using WhipItUp.Weapons;
using UnityEngine;

namespace WhipItUp.Testing
{
    /// <summary>
    /// In-game checks. Each method returns PASS / FAIL / SKIP and logs its result.
    /// </summary>
    internal static class InGameTests
    {
        /// <summary>
        /// Harmony accessor for Character's non-public m_animator field, built once so
        /// World_WhipControllerState can read the player's animator without a reflection lookup on
        /// each run.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        private static string Startup_ConfigBound()
        {
            // Null config entries mean the settings were never bound; this early return skips the
            // verbose log that the other branches write.
            if (ModSettings.EnableMod == null || ModSettings.DebugLog == null)
                return "FAIL: ModSettings.Bind did not run (EnableMod / DebugLog null)";
            // The PASS text lists each family toggle and the debug flag, so one line shows the
            // whole effective configuration.
            string result = ModSettings.On
                            ? "PASS: EnableMod on, paddle " + ModSettings.PaddleOn + ", flogger " + ModSettings.FloggerOn
                                  + ", whip " + ModSettings.WhipOn + ", viewer " + ModSettings.ViewerOn + ", debug log " + ModSettings.DebugLog.Value
                            : "SKIP: EnableMod is off in the config";
            ModLog.Verbose("InGameTests: Startup_ConfigBound -> " + result);
            return result;
        }

        private static string Startup_BundleLoaded()
        {
            AssetBundle bundle = Plugin.Bundle;
            // A loaded bundle passes whatever its asset count, even zero; the count is only
            // reported.
            string result = bundle != null
                            ? "PASS: bundle 'whipitup' with " + bundle.GetAllAssetNames().Length + " asset(s)"
                            : "FAIL: Plugin.Bundle is null - no weapon models / sounds";
            ModLog.Verbose("InGameTests: Startup_BundleLoaded -> " + result);
            return result;
        }

        private static string Startup_WhipSkillRegistered()
        {
            // The skill is registered only when SkillOn is true, so a None type is expected then
            // and reported as SKIP rather than FAIL.
            if (!ModSettings.SkillOn)
                return "SKIP: flogger and whip are off, the Whips skill is not registered";
            Skills.SkillType skill = WhipSkill.Type;
            // SkillType.None is the sentinel for an unregistered skill; any other value passes and
            // is shown as its integer.
            string result = skill != Skills.SkillType.None
                            ? "PASS: skill type " + (int)skill
                            : "FAIL: the Whips skill is not registered (items fall back to Clubs)";
            ModLog.Verbose("InGameTests: Startup_WhipSkillRegistered -> " + result);
            return result;
        }

        /// <summary>
        /// Fixed family order; OnFamilies keeps it, so expected names and PASS messages always list
        /// Paddle, Flogger, Whip in that order.
        /// </summary>
        private static readonly string[] Families = { "Paddle", "Flogger", "Whip" };

        /// <summary>Every configured-on family's full V1-V7 prefab name list.</summary>
        private static IEnumerable<string> Expected()
        {
            // Lazy: each call re-reads the toggles and rebuilds the names, so with Paddle and Whip
            // on it yields 14 names, the seven Paddle ranks first.
            foreach (string family in OnFamilies())
                for (int rank = 1; rank <= Ladder.Ranks; rank++)
                    yield return Ladder.PrefabName(family, rank);
        }

        /// <summary>The families whose config toggle is on (the weapons that currently exist in-game).</summary>
        private static List<string> OnFamilies()
        {
            // ModSettings.FamilyOn acts as the filter predicate, one call per family name.
            return new List<string>(Families.Where(ModSettings.FamilyOn));
        }

        private static string World_AllWeaponsInObjectDB()
        {
            if (ObjectDB.instance == null)
                return "SKIP: ObjectDB not ready";
            // Collects every expected name the ObjectDB lookup does not find; Result turns the
            // list into the verdict.
            List<string> missing = new List<string>(Expected().Where(n => ObjectDB.instance.GetItemPrefab(n) == null));
            string result = Result("ObjectDB", missing);
            ModLog.Verbose("InGameTests: World_AllWeaponsInObjectDB -> " + result);
            return result;
        }

        private static string World_AllWeaponsInZNetScene()
        {
            if (ZNetScene.instance == null)
                return "SKIP: ZNetScene not ready";
            // Same scan as the ObjectDB check, against ZNetScene's prefab table, which is a
            // separate registry that can disagree with ObjectDB.
            List<string> missing = new List<string>(Expected().Where(n => ZNetScene.instance.GetPrefab(n) == null));
            string result = Result("ZNetScene", missing);
            ModLog.Verbose("InGameTests: World_AllWeaponsInZNetScene -> " + result);
            return result;
        }

        private static string World_WhipCoilHealth()
        {
            if (!ModSettings.WhipOn)
                return "SKIP: the whip is off in the config";
            Player player = Player.m_localPlayer;
            if (player == null)
                return "SKIP: no local player";
            // Picks the first live whip motion held by the local player; null entries in Live are
            // skipped.
            WhipMotion whip = WhipMotion.Live.FirstOrDefault(w => w != null && w.Holder == player);
            string result;
            if (whip == null)
                result = "SKIP: no whip in the hand - equip one, stand still 2 s, press PageDown (GameProbe re-runs the tests)";
            else if (whip.Mode != "coiled")
                result = "SKIP: whip not coiled (mode '" + whip.Mode + "') - stand still and press PageDown";
            else if (!whip.LastCoilOk.HasValue || Time.time - whip.LastCoilAt > 6f)
                result = "SKIP: no coil check in the last 6 s (it runs every 3 s while coiled) - press PageDown again";
            else
                result = (whip.LastCoilOk.Value ? "PASS: " : "FAIL: ") + whip.LastCoilDetail;
            ModLog.Verbose("InGameTests: World_WhipCoilHealth -> " + result);
            return result;
        }

        private static string World_WhipAttack2Damage()
        {
            if (!ModSettings.WhipOn)
                return "SKIP: the whip is off in the config";
            if (ObjectDB.instance == null)
                return "SKIP: ObjectDB not ready";
            // The configured ratio attack 2 must have to attack 1; every rank is compared against
            // this single value.
            float expected = ModSettings.WhipGrabDamage.Value;
            List<string> wrong = new List<string>();
            int checkedCount = 0;
            for (int rank = 1; rank <= Ladder.Ranks; rank++)
            {
                // Whip names are built directly here rather than through Ladder.PrefabName, so
                // this only checks names of the form Whip_V1 to Whip_V7.
                string prefab = "Whip_V" + rank;
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop.ItemData.SharedData shared = go != null && go.GetComponent<ItemDrop>() != null
                    ? go.GetComponent<ItemDrop>().m_itemData.m_shared : null;
                // A missing prefab, ItemDrop or either attack is reported as wrong and is not
                // counted as checked.
                if (shared == null || shared.m_attack == null || shared.m_secondaryAttack == null)
                {
                    wrong.Add(prefab + " missing");
                    continue;
                }
                checkedCount++;
                // Ratio of secondary to primary damage multiplier; the 0.0001 floor avoids
                // dividing by zero. Primary 1.0 and secondary 1.5 gives 1.5, which passes against
                // 1.5 within the 0.01 tolerance.
                float actual = shared.m_secondaryAttack.m_damageMultiplier / Mathf.Max(0.0001f, shared.m_attack.m_damageMultiplier);
                if (Mathf.Abs(actual - expected) > 0.01f)
                    wrong.Add(prefab + " x" + actual.ToString("0.##"));
            }
            string result = wrong.Count == 0
                ? "PASS: " + checkedCount + " whip(s), attack 2 = x" + expected.ToString("0.##") + " of attack 1 (Whip.GrabDamage)"
                : "FAIL: attack 2 / attack 1 damage should be x" + expected.ToString("0.##") + ": " + string.Join(", ", wrong.ToArray());
            ModLog.Verbose("InGameTests: World_WhipAttack2Damage -> " + result);
            return result;
        }

        private static string World_WhipClipsLoaded()
        {
            if (!ModSettings.WhipOn)
                return "SKIP: the whip is off in the config";
            WhipLashFrames profile = WhipAnimations.Lash;
            // With no lash profile loaded the lash count is passed as 0, which fails unless zero
            // lash clips are expected.
            string result = WhipAnimChecks.Clips(WhipAnimations.BodyClipsLoaded, WhipAnimations.BodyClipsExpected,
                profile != null ? profile.Count : 0, WhipAnimations.LashClipsExpected);
            ModLog.Verbose("InGameTests: World_WhipClipsLoaded -> " + result);
            return result;
        }

        private static string World_WhipControllerState()
        {
            if (!ModSettings.WhipOn)
                return "SKIP: the whip is off in the config";
            Player player = Player.m_localPlayer;
            string result;
            if (player == null)
            {
                result = "SKIP: no local player";
            }
            else
            {
                Animator animator = AnimatorRef(player);
                // Holding a whip is decided by the live whip motions, not by the equipped item, so
                // a whip on the back also counts.
                bool holdsWhip = WhipMotion.Live.Any(m => m != null && m.Holder == player);
                // Without an animator there is nothing to judge; otherwise the attachment,
                // override type and replaced slot count go to WhipAnimChecks.Controller.
                result = animator == null
                    ? "SKIP: the player has no animator yet"
                    : WhipAnimChecks.Controller(ModSettings.WhipCustomAnimations.Value, holdsWhip,
                        WhipAnimations.IsAttached(animator), animator.runtimeAnimatorController is AnimatorOverrideController,
                        WhipAnimations.ReplacedSlots(animator), WhipAnimations.BodyClipsExpected);
            }
            ModLog.Verbose("InGameTests: World_WhipControllerState -> " + result);
            return result;
        }

        private static string World_WhipSwapsKeptState()
        {
            if (!ModSettings.WhipOn)
                return "SKIP: the whip is off in the config";
            // Swap totals are counters the animation code keeps since mod load; this check only
            // forwards them.
            string result = WhipAnimChecks.Swaps(WhipAnimations.Swaps, WhipAnimations.SwapsLosingState,
                WhipAnimations.LastSwapLoss);
            ModLog.Verbose("InGameTests: World_WhipSwapsKeptState -> " + result);
            return result;
        }

        private static string World_MetalCostFlat()
        {
            // Skip reasons are ordered from broadest (mod off) to narrowest (ObjectDB not ready),
            // so the first one that applies is reported.
            if (!ModSettings.On)
                return "SKIP: EnableMod is off in the config - the flat upgrade cost patch is inert while the mod is off";
            if (OnFamilies().Count == 0)
                return "SKIP: every weapon family is off in the config";
            if (ObjectDB.instance == null)
                return "SKIP: ObjectDB not ready";
            // Scan's count only appears in the PASS text; it does not affect the verdict.
            int flatRequirements = FlatUpgradePatch.Scan();
            int checkedCount = 0;
            List<string> wrong = new List<string>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // Only recipes for currently expected ladder items are checked; Expected is
                // re-enumerated for each recipe.
                if (recipe == null || recipe.m_item == null || !Expected().Contains(recipe.m_item.name))
                    continue;
                int rank;
                // The rank is the text after the last 'V': "Flogger_V4" gives "4". Names that do
                // not parse are skipped.
                if (!int.TryParse(recipe.m_item.name.Substring(recipe.m_item.name.LastIndexOf('V') + 1), out rank))
                    continue;
                // Metal ids for this rank; only requirements using one of them are compared, other
                // materials are ignored.
                string[] metal = Ladder.MetalIds[Ladder.Index(rank)];
                // q1: metal 6, q2/3/4: 2 each.
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req == null || req.m_resItem == null || !metal.Contains(req.m_resItem.name))
                        continue;
                    checkedCount++;
                    // Amounts at qualities 1 to 4, joined as "q1/q2/q3/q4", so a match needs
                    // exactly "6/2/2/2".
                    string actual = req.GetAmount(1) + "/" + req.GetAmount(2) + "/" + req.GetAmount(3) + "/" + req.GetAmount(4);
                    string expected = Ladder.MetalBaseAmount + "/" + Ladder.MetalAmountPerLevel + "/" + Ladder.MetalAmountPerLevel + "/" + Ladder.MetalAmountPerLevel;
                    if (actual != expected)
                        wrong.Add(recipe.m_item.name + " " + req.m_resItem.name + " " + actual);
                }
            }
            // No matching metal requirement at all is a FAIL, since the patch would then have
            // nothing to flatten; the wrong list is cut to its first five entries.
            string result = checkedCount == 0
                ? "FAIL: no rank metal found in the WhipItUp recipes"
                : wrong.Count == 0
                    ? "PASS: " + checkedCount + " recipe(s), metal q1..q4 = " + Ladder.MetalBaseAmount + "/" + Ladder.MetalAmountPerLevel + "/"
                        + Ladder.MetalAmountPerLevel + "/" + Ladder.MetalAmountPerLevel + " (" + flatRequirements + " flat requirement(s))"
                    : "FAIL: " + wrong.Count + " of " + checkedCount + " wrong (q1/q2/q3/q4): "
                        + string.Join(", ", wrong.Take(5).ToArray());
            ModLog.Verbose("InGameTests: World_MetalCostFlat -> " + result);
            return result;
        }

        /// <summary>
        /// Shared verdict for the two registry scans; expected is the on-family count times 7, so
        /// three families give 21.
        /// </summary>
        private static string Result(string where, List<string> missing)
        {
            List<string> on = OnFamilies();
            // All families off yields SKIP even when nothing is missing.
            if (on.Count == 0)
                return "SKIP: every weapon family is off in the config";
            int expected = on.Count * Ladder.Ranks;
            return missing.Count == 0
                ? "PASS: all " + expected + " weapons (" + string.Join(", ", on.ToArray()) + " V1-V" + Ladder.Ranks + ") in " + where
                : "FAIL: " + missing.Count + " of " + expected + " missing in " + where + ": " + string.Join(", ", missing.ToArray());
        }
    }
}
