using HarmonyLib;
using Fensaro.Common;
using System.Collections.Generic;
using UnityEngine;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Postfix on Requirement.GetAmount: above quality 1, the rank-metal
    /// requirements of WhipItUp recipes cost their flat m_amountPerLevel
    /// for each upgrade instead of the vanilla amount.
    ///
    /// All other requirements keep the vanilla cost.
    /// </summary>
	[HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    internal static class FlatUpgradePatch
    {
        /// <summary>Requirement instances costing a flat amount per upgrade</summary>
        private static readonly HashSet<Piece.Requirement> Flat = new HashSet<Piece.Requirement>();

        /// <summary>Recipe count the set was scanned against, -1 until first scan</summary>
        private static int _scannedRecipes = -1;

        /// <summary>The ObjectDB the set was scanned against</summary>
        private static ObjectDB _scanned;

        [HarmonyPostfix]
        private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            if (qualityLevel <= 1 || !ModSettings.On) return;
            Scan();
            if (!Flat.Contains(__instance)) return;
            int vanilla = __result;
            __result = __instance.m_amountPerLevel;
            if (vanilla != __result)
                ModLog.Verbose("FlatUpgrade: " + (__instance.m_resItem != null ? __instance.m_resItem.name : "?")
                    + " at quality " + qualityLevel.ToString() + ": " + vanilla.ToString() + " -> "
                    + __result.ToString() + " (flat per upgrade)");
        }

        /// <summary>
        /// Works out which requirements are flat: a recipe that makes a
        /// WhipItUp item and that needs one of that item's own rank
        /// materials is a WhipItUp upgrade cost.
        /// </summary>
        internal static int Scan()
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) return Flat.Count;
            if (ReferenceEquals(db, _scanned) && db.m_recipes.Count == _scannedRecipes) return Flat.Count;
            Flat.Clear();
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_resources == null) continue;
                int rank = RankOf(r.m_item.name);
                if (rank < 1) continue;
                var metals = Ladder.MetalIds[Ladder.Index(rank)];
                foreach (Piece.Requirement req in r.m_resources)
                {
                    if (req != null && req.m_resItem != null
                        && System.Array.IndexOf(metals, req.m_resItem.name) >= 0)
                        Flat.Add(req);
                }
            }
            _scanned = db;
            _scannedRecipes = db.m_recipes.Count;
            ModLog.Verbose("FlatUpgrade: " + Flat.Count.ToString() + " rank-metal requirement(s) of WhipItUp recipes cost a flat "
                + 2.ToString() + " per upgrade (" + db.m_recipes.Count.ToString() + " recipes scanned)");
            return Flat.Count;
        }

        /// <summary>0 if the prefab isn't one of ours, else its rank - items are Paddle_V1..7 etc</summary>
        private static int RankOf(string prefab)
        {
            foreach (string family in new[] { "Paddle", "Flogger", "Whip" })
            {
                string head = family + "_V";
                if (prefab.StartsWith(head) && int.TryParse(prefab.Substring(head.Length), out int rank)
                    && rank >= 1 && rank <= 7) return rank;
            }
            return 0;
        }
    }
}
