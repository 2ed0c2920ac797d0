// The seven ranks the weapon families share: damage, durability, block
// stats, crafting stations and recipe ingredients all come from here.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;

namespace WhipItUp.Weapons
{
    internal static class Ladder
    {
        public const int Ranks = 7;

        // Damage at rank 1; every rank after adds 40% blunt and 25% bleed.
        public const float CropBaseBlunt = 20f;
        public const float CropBaseBleedPerSecond = 10f;
        public const float BluntGrowthPerRank = 0.4f;
        public const float BleedGrowthPerRank = 0.25f;

        // How long the bleed runs, the same for every rank.
        public const float BleedSeconds = 5f;

        // Durability: 200 at rank 1, 50 more every rank.
        public const float BaseDurability = 200f;
        public const float DurabilityStepPerRank = 50f;

        // Every upgrade adds a fraction of the base blunt and durability.
        public const float UpgradeBluntFractionOfBase = 0.3f; // 6 per blunt level at the 20-blunt base
        public const float UpgradeDurabilityFractionOfBase = 0.2f; // 40

        public const int MaxQuality = 4;

        public const float ParryBonus = 2f;
        public const float LastChainDamageMultiplier = 2f;

        // The metal ingredient: 6, then 2 at every upgrade.
        public const int MetalBaseAmount = 6;
        public const int MetalAmountPerLevel = 2;

        private static Ingredient Metal(int index)
        {
            return new Ingredient(MetalIds[index][0], MetalBaseAmount,
                MetalAmountPerLevel, MetalIds[index], flatUpgrade: true);
        }

        // The first candidate name that exists, else the ingredient's own
        // item name.
        public static string Resolve(Ingredient ingredient,
            Func<string, bool> exists)
        {
            // The IsOn checks here and below keep the log strings from being built when logging is
            // off; they do not change what any method returns.
            if (RuleLog.IsOn())
            {
                RuleLog.Every("Ingredient.Resolve", 2d, string.Format("Ingredient.Resolve(ingredient={0}, exists={1})", ingredient, exists));
            }
            // A null or empty list, or one where exists accepts nothing, falls through to Item.
            // For a metal, Item is the first candidate, so rank 6 returns "Flametal_New" when
            // neither name exists, and returns "FlametalNew" only when exists rejects the first
            // name and accepts the second.
            if (ingredient.Candidates != null)
            {
                foreach (string candidate in ingredient.Candidates)
                {
                    if (exists(candidate))
                    {
                        string found = candidate;
                        if (RuleLog.IsOn())
                        {
                            RuleLog.Every("Ingredient.Resolve:101", 2d, "Ingredient.Resolve: returns " + found + " (line 101)");
                        }
                        return found;
                    }
                }
            }
            string item = ingredient.Item;
            if (RuleLog.IsOn())
            {
                RuleLog.Every("Ingredient.Resolve:104", 2d, "Ingredient.Resolve: returns " + item + " (line 104)");
            }
            return item;
        }

        // What the recipe asks for at a given crafting quality: the base
        // amount at quality 1, the per-level amount for flat ingredients,
        // otherwise the per-level amount times the steps up, counting half a
        // step for every quality past MaxQuality.
        public static int UpgradeAmount(Ingredient ingredient,
            int quality)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("Ingredient.UpgradeAmount(ingredient={0}, quality={1})", ingredient, quality));
            }
            // Quality 1 or below, including zero and negative values, counts as the first craft
            // and asks for the full Amount.
            if (quality <= 1)
            {
                int amount = ingredient.Amount;
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose(string.Format("Ingredient.UpgradeAmount: returns {0} (line 113)", amount));
                }
                return amount;
            }
            // Flat ingredients ask for the same AmountPerLevel at every upgrade. A rank's metal
            // asks for 6 at quality 1 and then 2 at each later quality.
            if (ingredient.FlatUpgrade)
            {
                int flat = ingredient.AmountPerLevel;
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose(string.Format("Ingredient.UpgradeAmount: returns {0} (line 114)", flat));
                }
                return flat;
            }

            // Worked for LeatherScraps, where Amount 10 gives a per-level amount of 5. Quality 2
            // is step 1 and asks for 5, quality 3 is step 2 and asks for 10, quality 4 is step 3
            // and asks for 15, and quality 5 is step 3.5, which floors to 17.
            float step = quality <= MaxQuality
                ? quality - 1
                : MaxQuality - 1 + (quality - MaxQuality) / 2f;
            int value = (int)Math.Floor(step *
                ingredient.AmountPerLevel);
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("Ingredient.UpgradeAmount: returns {0} (line 116)", value));
            }
            return value;
        }

        public static int Index(int rank)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("Ingredient.Index", 2d, string.Format("Ingredient.Index(rank={0})", rank));
            }
            // Every per-rank lookup goes through here. An out-of-range rank throws
            // ArgumentOutOfRangeException rather than indexing past the seven-entry arrays or
            // producing a negative power.
            if (rank < 1 || rank > Ranks)
            {
                throw new ArgumentOutOfRangeException("rank",
                    rank, "rank is 1.." + Ranks);
            }

            int index = rank - 1;
            if (RuleLog.IsOn())
            {
                RuleLog.Every("Ingredient.Index:124", 2d, string.Format("Ingredient.Index: returns {0} (line 124)", index));
            }
            return index;
        }

        public static string PrefabName(string family, int rank)
        {
            // The returned index is discarded; the call stays for its throw, so PrefabName("Whip",
            // 8) fails while PrefabName("Whip", 3) gives "Whip_V3".
            Index(rank); // validates

            return family + "_V" + rank;
        }

        public static float CropBlunt(int rank)
        {
            // The growth compounds with the zero-based index: rank 1 is 20, rank 2 is 28 and rank
            // 3 is 20 × 1.4² = 39.2.
            return CropBaseBlunt *
                (float)Math.Pow(1 + BluntGrowthPerRank, Index(rank));
        }

        public static float CropBleedPerSecond(int rank)
        {
            // Rank 1 is 10 per second and rank 3 is 10 × 1.25² = 15.625. FloggerItems passes this
            // rate to its bleed effect unchanged.
            return CropBaseBleedPerSecond *
                (float)Math.Pow(1 + BleedGrowthPerRank, Index(rank));
        }

        public static float PaddleBlunt(int rank)
        {
            // One second of the rank's bleed is folded into blunt: rank 1 gives 20 + 10 = 30, and
            // rank 3 gives about 54.8.
            return CropBlunt(rank) + CropBleedPerSecond(rank);
        }

        public static float Durability(int rank)
        {
            // Durability grows linearly, from 200 at rank 1 to 500 at rank 7.
            return BaseDurability + DurabilityStepPerRank * Index(rank);
        }

        // Per-level steps: 6 blunt and 40 durability for every upgrade.
        public static float BluntPerLevel
        {
            // Both per-level steps come from the rank-1 bases, so every rank gains the same amount
            // per quality level whatever its own blunt or durability.
            get { return UpgradeBluntFractionOfBase * CropBaseBlunt; }
        }

        public static float DurabilityPerLevel
        {
            get
            {
                return UpgradeDurabilityFractionOfBase * BaseDurability;
            }
        }

        // The rank's stagger relative to the blunt it comes with.
        public static float StaggerMultiplier(int rank, float blunt)
        {
            // Zero, negative and NaN blunt all return 0, since NaN also fails the > test, so there
            // is never a division by zero. Rank 1 with 20 blunt gives 12 / 20 = 0.6.
            if (!(blunt > 0f))
            {
                return 0f;
            }
            return Stagger[Index(rank)] / blunt;
        }

        /// <summary>
        /// These are absolute stagger values per rank; StaggerMultiplier divides them by the rank's
        /// blunt.
        /// </summary>
        public static readonly float[] Stagger =
            { 12, 25, 35, 55, 95, 125, 150 };

        public static readonly float[] Knockback =
            { 30, 60, 80, 100, 100, 100, 100 };

        // The block side, per rank.
        public static readonly float[] Stamina = { 6, 8, 10, 12, 14, 16, 18 };
        public static readonly float[] BlockArmor =
            { 3, 12, 21, 30, 39, 57, 66 };
        public static readonly float[] BlockForce =
            { 20, 30, 30, 30, 30, 30, 30 };

        // The crafting station and its level, per rank.
        public static readonly string[] Station =
            { "piece_workbench", "piece_workbench", "forge", "forge", "forge", "blackforge", "blackforge" };

        /// <summary>
        /// This array pairs with Station by index, so rank 4 needs a forge at level 2.
        /// </summary>
        public static readonly int[] StationLevel = { 1, 2, 1, 2, 3, 1, 2 };

        /// <summary>
        /// Each row lists the item names a rank's metal may go by. Metal takes the first name as
        /// the default item, and Resolve picks whichever name exists.
        /// </summary>
        public static readonly string[][] MetalIds = new string[][]
        {
            new[] { "Tin" },
            new[] { "Copper" },
            new[] { "Bronze" },
            new[] { "Iron" },
            new[] { "BlackMetal" },
            new[] { "Flametal_New", "FlametalNew" },
            new[] { "Gold" },
        };

        // Each rank's recipe: a hide, a rarer material, wood and the rank's
        // metal.
        public static readonly Ingredient[][] Ingredients = new Ingredient[][]
        {
            new[]
            {
                new Ingredient("LeatherScraps", 10),
                new Ingredient("Resin", 2),
                new Ingredient("Wood", 5),
                Metal(0),
            },
            new[]
            {
                new Ingredient("DeerHide", 10),
                new Ingredient("Bronze", 2),
                new Ingredient("FineWood", 5),
                Metal(1),
            },
            new[]
            {
                new Ingredient("BjornHide", 10),
                new Ingredient("SurtlingCore", 2),
                new Ingredient("RoundLog", 5),
                Metal(2),
            },
            new[]
            {
                new Ingredient("WolfPelt", 10),
                new Ingredient("Obsidian", 2),
                new Ingredient("FineWood", 5),
                Metal(3),
            },
            new[]
            {
                new Ingredient("LoxPelt", 10),
                new Ingredient("Tar", 2),
                new Ingredient("ElderBark", 5),
                Metal(4),
            },
            new[]
            {
                new Ingredient("AskHide", 10),
                new Ingredient("CharredBone", 2),
                new Ingredient("Blackwood", 5),
                Metal(5),
            },
            new[]
            {
                new Ingredient("MooseHide", 10),
                new Ingredient("SealHide", 2),
                new Ingredient("Frostwood", 5),
                Metal(6),
            },
        };

        // The texture each rank is coloured with.
        public static readonly string[] CropTexture = new[]
        {
            "crop_Albedo",
            "crop_Albedo_V1",
            "crop_Albedo_V3",
            "crop_Albedo_V4",
            "crop_Albedo_V6",
            "crop_Albedo_V2",
            "crop_Albedo_V5",
        };

        /// <summary>
        /// One recipe line: an item, its first-craft amount and its upgrade amount, all in readonly
        /// fields. default(Ingredient) has a null Item, an Amount of 0 and an AmountPerLevel of 1.
        /// </summary>
        public struct Ingredient
        {
            public readonly string Item;
            public readonly int Amount;
            public readonly string[] Candidates; // which item name exists, first wins
            /// <summary>
            /// Zero or below means AmountPerLevel derives the upgrade amount from Amount.
            /// </summary>
            private readonly int _perLevel;
            public readonly bool FlatUpgrade; // same amount at every upgrade

            // The per-level amount when set, otherwise half the amount
            // rounded up, at least 1.
            public int AmountPerLevel
            {
                get
                {
                    if (_perLevel > 0) { return _perLevel; }
                    // This is integer division: an Amount of 10 gives 5, 5 gives 3 and 2 gives 1.
                    // An Amount of 0 gives 0, which Math.Max raises to 1.
                    return Math.Max(1, (Amount + 1) / 2);
                }
            }

            /// <summary>
            /// Candidates stays null, so Resolve returns Item directly, and the per-level amount is
            /// derived from Amount.
            /// </summary>
            public Ingredient(string item, int amount)
            {
                Item = item;
                Amount = amount;
                _perLevel = 0;
                Candidates = null;
                FlatUpgrade = false;
            }

            public Ingredient(string item, int amount, int amountPerLevel,
                string[] candidates, bool flatUpgrade = false)
            {
                Item = item;
                Amount = amount;
                _perLevel = amountPerLevel;
                Candidates = candidates;
                FlatUpgrade = flatUpgrade;
            }

            public override string ToString()
            {
                // Produces text such as "10 LeatherScraps (+5/upgrade)" or "6 Tin (+2 every
                // upgrade)"; Describe joins these per rank.
                return Amount + " " + Item + " (+" + AmountPerLevel +
                    (FlatUpgrade ? " every upgrade)" : "/upgrade)");
            }
        }

        /// <summary>
        /// Describe is an iterator, so nothing runs until it is enumerated, including the log call
        /// and PrefabName's rank check, and each enumeration rebuilds the lines. The blunt delegate
        /// lets each family supply its own per-rank damage, while every other figure comes from the
        /// shared arrays.
        /// </summary>
        public static IEnumerable<string> Describe(string family,
            Func<int, float> blunt)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("Ingredient.Describe(family={0}, blunt={1})", family, blunt));
            }
            for (int rank = 1; rank <= Ranks; rank++)
            {
                int level = rank - 1;
                // The "max q" figure adds three levels of BluntPerLevel for qualities 2 to 4: rank
                // 1 with crop blunt gives 20 + 6 × 3 = 38.
                yield return PrefabName(family, rank) +
                    ": blunt " + blunt(rank).ToString("0.#") +
                    " (+" + BluntPerLevel.ToString("0.#") +
                        "/level, max q" + MaxQuality + " " +
                        (blunt(rank) +
                        BluntPerLevel * (MaxQuality - 1)).ToString("0.#") + ")" +
                    ", stagger " + Stagger[level] +
                    ", knockback " + Knockback[level] +
                    ", stamina " + Stamina[level] +
                    ", block " + BlockArmor[level] +
                    " (parry x" + ParryBonus + "), durability " +
                    Durability(rank) + " (+" + DurabilityPerLevel +
                    "/level), " + Station[level] + " " +
                    StationLevel[level] + ", " +
                    string.Join(", ", Array.ConvertAll(Ingredients[level],
                    g => g.ToString())) + ", colours of " +
                    CropTexture[level];
            }
        }
    }

    internal static class WeaponNames
    {
        /// <summary>
        /// Key("Flogger", 2) gives "whipitup_flogger_v2". Lowercasing lets the capitalised Family
        /// values such as "Flogger" and "Paddle" match the keys that En and Desc build from
        /// lowercase names.
        /// </summary>
        public static string Key(string family, int rank)
        {
            return "whipitup_" + family.ToLowerInvariant() + "_v" + rank;
        }

        public static string DescKey(string family, int rank)
        {
            // Uses the same "_desc" suffix that Desc's keys are built with, so lookups by DescKey
            // find those entries.
            return Key(family, rank) + "_desc";
        }

        public static Dictionary<string, string> MergeInto(
            Dictionary<string, string> ui)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("WeaponNames.MergeInto(ui={0})", ui));
            }
            // Copies the input, with null taken as empty, so the caller's dictionary is never
            // modified. The indexer assignments then let En and Desc overwrite any key already
            // present instead of throwing as Add would.
            var merged = new Dictionary<string, string>(
                ui ?? new Dictionary<string, string>());
            foreach (var entry in En) { merged[entry.Key] = entry.Value; }
            foreach (var entry in Desc) { merged[entry.Key] = entry.Value; }
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("WeaponNames.MergeInto: returns {0} (line 76)", merged));
            }
            return merged;
        }

        // Display names.
        public static readonly Dictionary<string, string> En =
            new Dictionary<string, string>
        {
            { Key("paddle", 1), "Boar'd Game" },
            { Key("paddle", 2), "Deerly Beloved" },
            { Key("paddle", 3), "Bjorn to Spank" },
            { Key("paddle", 4), "Howl Monitor" },
            { Key("paddle", 5), "Lox and Load" },
            { Key("paddle", 6), "Ask Nicely" },
            { Key("paddle", 7), "Seal of Approval" },
            { Key("flogger", 1), "Neck & Tails" },
            { Key("flogger", 2), "Brutalizer" },
            { Key("flogger", 3), "Bear Necessities" },
            { Key("flogger", 4), "Fenring Fringe" },
            { Key("flogger", 5), "Fuling Around" },
            { Key("flogger", 6), "Charred Tails" },
            { Key("flogger", 7), "Moose Tassels" },
            { Key("whip", 1), "Boar to be Wild" },
            { Key("whip", 2), "Troll Toll" },
            { Key("whip", 3), "Bear Witness" },
            { Key("whip", 4), "Moder of Discipline" },
            { Key("whip", 5), "Barley Legal" },
            { Key("whip", 6), "Charred and Dangerous" },
            { Key("whip", 7), "Jötun Tamer" },
        };

        /// <summary>
        /// A key repeated in this initializer or in En would throw during the class's static
        /// initialization.
        /// </summary>
        public static readonly Dictionary<string, string> Desc =
            new Dictionary<string, string>
        {
            { Key("paddle", 1) + "_desc", "A beginner's favourite. Easy to handle, difficult to explain to the village healer." },
            { Key("paddle", 2) + "_desc", "A heartfelt tribute to the deer. Its hide lives on, and someone's backside will remember it" },
            { Key("paddle", 3) + "_desc", "Some Vikings are born to raid. Others are Bjorn to make you regret talking back." },
            { Key("paddle", 4) + "_desc", "Keeps the pack in line, one loud clap at a time." },
            { Key("paddle", 5) + "_desc", "When life gives you lox, make the Plains regret it." },
            { Key("paddle", 6) + "_desc", "Manners maketh the Viking. Repeated requests maketh the mark." },
            { Key("paddle", 7) + "_desc", "Five stars. One very sore Viking." },
            { Key("flogger", 1) + "_desc", "Comes with a complimentary shiver down the spine." },
            { Key("flogger", 2) + "_desc", "The diplomatic option for Vikings who have run out of diplomatic options." },
            { Key("flogger", 3) + "_desc", "Barely civilized. Bearly merciful." },
            { Key("flogger", 4) + "_desc", "The latest in Fenring couture. One size fits ow." },
            { Key("flogger", 5) + "_desc", "The Fulings called it unfair. They found out." },
            { Key("flogger", 6) + "_desc", "Smoked, stroked, and thoroughly lashed." },
            { Key("flogger", 7) + "_desc", "Fashionably ferocious. Tragically effective." },
            { Key("whip", 1) + "_desc", "Let the beast out. Then put it back in line." },
            { Key("whip", 2) + "_desc", "Pay the toll or hear the crack." },
            { Key("whip", 3) + "_desc", "For making an impression that even the bears will remember." },
            { Key("whip", 4) + "_desc", "The mother of all discipline, with dragon-grade patience." },
            { Key("whip", 5) + "_desc", "Drink responsibly. Swing irresponsibly." },
            { Key("whip", 6) + "_desc", "Warning: prolonged exposure may cause singed eyebrows, colourful language, and sudden respect." },
            { Key("whip", 7) + "_desc", "Size doesn't matter. Technique does." },
        };
    }
}
