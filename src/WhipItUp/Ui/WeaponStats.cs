/*
 * One weapon level's numbers as the game holds them, read by WeaponStatsReader and turned into
 * display rows by WeaponDetailsBuilder. Per-level gains sit beside their base values, unapplied.
 */
using System.Collections.Generic;

namespace WhipItUp.Ui
{
    internal sealed class WeaponStats
    {
        /// <summary>The numbers of one attack.</summary>
        internal sealed class AttackLine
        {
            internal float DamageMultiplier = 1f;
            internal float ForceMultiplier = 1f;
            internal float StaggerMultiplier = 1f;
            internal float Stamina;
            internal float Range;
        }

        /// <summary>One damage type, such as "blunt", with its base and per-level gain.</summary>
        internal sealed class DamageLine
        {
            internal readonly string Type;
            internal readonly float Base;
            internal readonly float PerLevel;

            internal DamageLine(string type, float baseValue, float perLevel)
            {
                Type = type;
                Base = baseValue;
                PerLevel = perLevel;
            }
        }

        /// <summary>One recipe ingredient: its shown name, first-craft amount and amount per upgrade.</summary>
        internal sealed class IngredientLine
        {
            internal readonly string Name;
            internal readonly int Amount;
            internal readonly int PerUpgrade;

            internal IngredientLine(string name, int amount, int perUpgrade)
            {
                Name = name ?? "";
                Amount = amount;
                PerUpgrade = perUpgrade;
            }
        }

        internal string Family = "";
        internal int Rank;
        internal string Skill = "";
        internal float Weight;
        internal bool OneHanded;
        internal int MaxQuality = 1;
        internal float AttackForce;
        internal AttackLine Attack1 = new AttackLine();
        /// <summary>Null when the weapon has no attack 2.</summary>
        internal AttackLine Attack2;
        internal readonly List<DamageLine> Damage = new List<DamageLine>();
        internal float BleedPerSecond;
        internal float BleedSeconds;
        internal float BlockPower;
        internal float BlockPowerPerLevel;
        internal float ParryBonus;
        internal float DeflectionForce;
        internal float DeflectionForcePerLevel;
        internal float Durability;
        internal float DurabilityPerLevel;
        /// <summary>Empty with no recipe; the crafting group then says so.</summary>
        internal string Station = "";
        internal int StationLevel;
        internal readonly List<IngredientLine> Ingredients = new List<IngredientLine>();

        public override string ToString()
        {
            return Family + " V" + Rank + " stats";
        }
    }
}
