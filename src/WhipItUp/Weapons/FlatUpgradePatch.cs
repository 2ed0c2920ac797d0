/*
 * Makes upgrades of rank-metal requirements in Paddle, Flogger and Whip recipes cost the
 * requirement's per-level amount no matter the quality level. A postfix on Requirement.GetAmount
 * checks the requirement against a set built by scanning the recipe database, and the scan is
 * cached per database and recipe count.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace WhipItUp.Weapons {
    /// <summary>
    /// Vanilla upgrade costs scale with the quality level. The rank-metal requirements of the whip
    /// recipes cost a flat amountPerLevel per upgrade instead.
    /// </summary>
    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    internal static class FlatUpgradePatch {
        [HarmonyPostfix]
        static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result) {
            // Quality 1, the first craft, keeps its vanilla amount.
            if (qualityLevel <= 1 || !ModSettings.On) return;
            Scan();
            if (!Flat.Contains(__instance)) return;
            int vanilla = __result;
            // Quality 3 and quality 5 both return m_amountPerLevel unchanged.
            __result = __instance.m_amountPerLevel;
            if (vanilla != __result)
                FensaroCore.Common.ModLog.Verbose($"FlatUpgrade: {(__instance.m_resItem != null ? __instance.m_resItem.name : "?")} at quality {qualityLevel}: {vanilla} -> {__result} (flat per upgrade)");
        }

        internal static int Scan() {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) return Flat.Count;
            // A scan is reused until a different ObjectDB appears or its recipe count changes.
            if (db == _scanned && db.m_recipes.Count == _scannedRecipes) return Flat.Count;

            Flat.Clear();
            foreach (Recipe r in db.m_recipes) {
                if (r == null || r.m_item == null || r.m_resources == null) continue;
                int rank = RankOf(r.m_item.name);
                if (rank < 1) continue;
                // Only requirements whose item name is among the metal ids Ladder gives for this
                // rank are made flat.
                string[] metal = Ladder.MetalIds[Ladder.Index(rank)];
                foreach (var req in r.m_resources)
                    if (req != null && req.m_resItem != null && System.Array.IndexOf(metal, req.m_resItem.name) >= 0)
                        Flat.Add(req);
            }

            _scanned = db;
            _scannedRecipes = db.m_recipes.Count;
            FensaroCore.Common.ModLog.Verbose($"FlatUpgrade: {Flat.Count} rank-metal requirement(s) of WhipItUp recipes cost a flat {Ladder.MetalAmountPerLevel} per upgrade ({db.m_recipes.Count} recipes scanned)");
            return Flat.Count;
        }

        // rank 1..7 of a Paddle_Vn / Flogger_Vn / Whip_Vn prefab, 0 for anything else
        private static int RankOf(string prefab) {
            foreach (string family in new[] { "Paddle", "Flogger", "Whip" }) {
                string head = family + "_V";
                if (prefab.StartsWith(head) && int.TryParse(prefab.Substring(head.Length), out int rank) && rank >= 1 && rank <= Ladder.Ranks) return rank;
            }
            return 0;
        }

        private static readonly HashSet<Piece.Requirement> Flat = new HashSet<Piece.Requirement>();
        private static ObjectDB _scanned;
        private static int _scannedRecipes = -1;
    }
}
