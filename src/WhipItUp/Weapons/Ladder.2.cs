/*
 * Holds the seven-rank table that every weapon family here is built from. Rank numbers 1 to 7 are
 * checked and turned into array indexes by Index. Damage and durability are computed from the
 * constants, and the other per-rank values are read from parallel arrays indexed by rank minus
 * one. Each rank's recipe is four ingredients, the last a metal whose item name Resolve picks at
 * run time, and UpgradeAmount scales an ingredient's cost with item quality.
 */
using System;
using System.Collections.Generic;

namespace WhipItUp.Weapons
{
    internal static class Ladder
    {
        /// <summary>
        /// Every per-rank array below has exactly this many entries, and Index rejects any rank
        /// outside 1 to this value.
        /// </summary>
        public const int Ranks = 7;

        public const float CropBaseBlunt = 20f;
        public const float CropBaseBleedPerSecond = 10f;
        /// <summary>
        /// Growth compounds: each rank multiplies the previous rank's value by 1 plus this.
        /// </summary>
        public const float BluntGrowthPerRank = 0.4f;
        public const float BleedGrowthPerRank = 0.25f;
        public const float BleedSeconds = 5f;
        public const float BaseDurability = 200f;
        public const float DurabilityStepPerRank = 50f;
        public const float UpgradeBluntFractionOfBase = 0.3f;      // an upgrade buys 30% of the base's damage
        public const float UpgradeDurabilityFractionOfBase = 0.2f; // 20% of the base's durability
        public const int MaxQuality = 4;
        public const float ParryBonus = 2f;
        public const float LastChainDamageMultiplier = 2f;
        public const int MetalBaseAmount = 6;
        public const int MetalAmountPerLevel = 2;

        // tin, copper, bronze, iron, black metal, flametal, gold
        private static Ingredient Metal(int index)
        {
            // Metals cost six at base and a flat two per upgrade, and their Item defaults to the
            // first candidate name; index must be 0 to 6.
            return new Ingredient(MetalIds[index][0], MetalBaseAmount, MetalAmountPerLevel, MetalIds[index], true);
        }

        /// <summary>
        /// Candidates are tried in array order and the first one the callback accepts wins; with no
        /// candidates or no match it falls back to Item.
        /// </summary>
        public static string Resolve(Ingredient ingredient, Func<string, bool> exists)
        {
            if (ingredient.Candidates != null)
            {
                foreach (string name in ingredient.Candidates)
                {
                    if (exists(name)) return name;
                }
            }
            return ingredient.Item;
        }

        /// <summary>
        /// Quality 1 or below costs the base Amount, and flat ingredients cost AmountPerLevel;
        /// other ingredients cost a total that grows by a full AmountPerLevel per quality up to
        /// MaxQuality and by half that beyond.
        /// </summary>
        public static int UpgradeAmount(Ingredient ingredient, int quality)
        {
            if (quality <= 1) return ingredient.Amount;
            if (ingredient.FlatUpgrade) return ingredient.AmountPerLevel;
            // With AmountPerLevel 5, quality 3 gives 2 × 5 = 10, and quality 5 gives (3 + 0.5) × 5
            // = 17.5, floored to 17.
            double through = quality <= MaxQuality ? quality - 1 : MaxQuality - 1 + (quality - MaxQuality) / 2.0;
            return (int)Math.Floor(through * ingredient.AmountPerLevel);
        }

        public static int Index(int rank)
        {
            if (rank < 1 || rank > Ranks) throw new ArgumentOutOfRangeException("rank", rank, "rank is 1.." + Ranks);
            return rank - 1;
        }

        public static string PrefabName(string family, int rank)
        {
            // Called only to throw on an out-of-range rank; Paddle and 3 give Paddle_V3.
            Index(rank);
            return family + "_V" + rank;
        }

        public static float CropBlunt(int rank)
        {
            // Rank 3 gives 20 × 1.4² = 39.2.
            return CropBaseBlunt * (float)Math.Pow(1f + BluntGrowthPerRank, Index(rank));
        }

        public static float CropBleedPerSecond(int rank)
        {
            // Rank 3 gives 10 × 1.25² = 15.625.
            return CropBaseBleedPerSecond * (float)Math.Pow(1f + BleedGrowthPerRank, Index(rank));
        }

        // A Paddle's entry damage: a crop's blunt, plus the bleed tick it lands after, added straight
        public static float PaddleBlunt(int rank)
        {
            // Rank 3 gives 39.2 + 15.625 = 54.825.
            return CropBlunt(rank) + CropBleedPerSecond(rank);
        }

        public static float Durability(int rank)
        {
            // Linear: 200 at rank 1, rising by 50 per rank to 500 at rank 7.
            return BaseDurability + DurabilityStepPerRank * Index(rank);
        }

        /// <summary>
        /// Per-level bonuses are the same at every rank and come from the rank-1 base: 20 × 0.3 = 6
        /// blunt, and 200 × 0.2 = 40 durability.
        /// </summary>
        public static float BluntPerLevel { get { return CropBaseBlunt * UpgradeBluntFractionOfBase; } }

        public static float DurabilityPerLevel { get { return BaseDurability * UpgradeDurabilityFractionOfBase; } }

        public static float StaggerMultiplier(int rank, float blunt)
        {
            // Rank 1 with blunt 20 gives 12 / 20 = 0.6; blunt of zero or less yields 0 instead of
            // dividing.
            return blunt > 0f ? Stagger[Index(rank)] / blunt : 0f;
        }

        /// <summary>
        /// Lazy: each line is built only when enumerated, calling blunt twice per rank; the
        /// max-quality figure adds MaxQuality - 1 levels, so blunt 20 shows 20 + 6 × 3 = 38.
        /// </summary>
        public static IEnumerable<string> Describe(string family, Func<int, float> blunt)
        {
            for (int rank = 1; rank <= Ranks; rank++)
            {
                int i = rank - 1;
                yield return PrefabName(family, rank) + ": blunt " + blunt(rank).ToString("0.#") + " (+" + BluntPerLevel.ToString("0.#") + "/level, max q" + Ladder.MaxQuality + " " + (blunt(rank) + BluntPerLevel * (Ladder.MaxQuality - 1)).ToString("0.#") + "), stagger " + Stagger[i] + ", knockback " + Knockback[i] + ", stamina " + Stamina[i] + ", block " + BlockArmor[i] + " (parry x" + ParryBonus + "), durability " + Durability(rank) + " (+" + DurabilityPerLevel + "/level), " + Station[i] + " " + StationLevel[i] + ", " + string.Join(", ", Array.ConvertAll(Ingredients[i], g => g.ToString())) + ", colours of " + CropTexture[i];
            }
        }

        public static readonly float[] Stagger = { 12f, 25f, 35f, 55f, 95f, 125f, 150f };
        public static readonly float[] Knockback = { 30f, 60f, 80f, 100f, 100f, 100f, 100f };
        public static readonly float[] Stamina = { 6f, 8f, 10f, 12f, 14f, 16f, 18f };
        public static readonly float[] BlockArmor = { 3f, 12f, 21f, 30f, 39f, 57f, 66f };
        public static readonly float[] BlockForce = { 20f, 30f, 30f, 30f, 30f, 30f, 30f };

        public static readonly string[] Station = { "piece_workbench", "piece_workbench", "forge", "forge", "forge", "blackforge", "blackforge" };
        public static readonly int[] StationLevel = { 1, 2, 1, 2, 3, 1, 2 };

        /// <summary>
        /// Static fields initialise in declaration order, so this table has to stay above
        /// Ingredients, whose Metal calls read it.
        /// </summary>
        public static readonly string[][] MetalIds =
        {
            new[] { "Tin" },
            new[] { "Copper" },
            new[] { "Bronze" },
            new[] { "Iron" },
            new[] { "BlackMetal" },
            new[] { "Flametal_New", "FlametalNew" },
            new[] { "Gold" },
        };

        public static readonly Ingredient[][] Ingredients =
        {
            new[] { new Ingredient("LeatherScraps", 10), new Ingredient("Resin",      2), new Ingredient("Wood",      5), Metal(0) },
            new[] { new Ingredient("DeerHide",      10), new Ingredient("Bronze",     2), new Ingredient("FineWood",  5), Metal(1) },
            new[] { new Ingredient("BjornHide",     10), new Ingredient("SurtlingCore", 2), new Ingredient("RoundLog", 5), Metal(2) },
            new[] { new Ingredient("WolfPelt",      10), new Ingredient("Obsidian",   2), new Ingredient("FineWood",  5), Metal(3) },
            new[] { new Ingredient("LoxPelt",       10), new Ingredient("Tar",        2), new Ingredient("ElderBark", 5), Metal(4) },
            new[] { new Ingredient("AskHide",       10), new Ingredient("CharredBone",2), new Ingredient("Blackwood", 5), Metal(5) },
            new[] { new Ingredient("MooseHide",     10), new Ingredient("SealHide",   2), new Ingredient("Frostwood", 5), Metal(6) },
        };

        public struct Ingredient
        {
            public readonly string Item;
            public readonly int Amount;
            public readonly string[] Candidates;  // the item names this metal may go by, in order
            public readonly bool FlatUpgrade;     // a level costs the same rather than half again
            /// <summary>
            /// An explicit per-level cost wins; otherwise half of Amount rounded up, at least 1, so
            /// 10 gives 5, 5 gives 3 and 0 gives 1.
            /// </summary>
            public int AmountPerLevel { get { return _perLevel > 0 ? _perLevel : Math.Max(1, (Amount + 1) / 2); } }
            private readonly int _perLevel;

            public Ingredient(string item, int amount)
            {
                Item = item;
                Amount = amount;
                _perLevel = 0;
                Candidates = null;
                FlatUpgrade = false;
            }

            public Ingredient(string item, int amount, int amountPerLevel, string[] candidates, bool flatUpgrade = false)
            {
                Item = item;
                Amount = amount;
                _perLevel = amountPerLevel;
                Candidates = candidates;
                FlatUpgrade = flatUpgrade;
            }

            public override string ToString()
            {
                // An ingredient of 5 Wood with no explicit per-level cost prints 5 Wood
                // (+3/upgrade).
                return Amount + " " + Item + " (+" + AmountPerLevel + (FlatUpgrade ? " every upgrade)" : "/upgrade)");
            }
        }

        public static readonly string[] CropTexture = { "crop_Albedo", "crop_Albedo_V1", "crop_Albedo_V3", "crop_Albedo_V4", "crop_Albedo_V6", "crop_Albedo_V2", "crop_Albedo_V5" };
    }
}
