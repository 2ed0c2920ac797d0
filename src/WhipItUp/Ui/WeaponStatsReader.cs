/*
 * Turns one weapon level into a WeaponStats snapshot. It looks the level's prefab up in the game's
 * ObjectDB and copies values out of the ItemDrop's shared item data. Read is the only entry point:
 * it copies the scalar stats, adds one damage line per damage type in use, and works out bleed
 * rate and length from the attack's status effect. It then reads the secondary attack only when
 * that attack has an animation, and fills station and ingredients from the matching recipe. Every
 * failure path ends in a null result plus a log line, so callers treat null as "no numbers for
 * this level". The private formatters only build the verbose log text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;
using WhipItUp.Weapons;

namespace WhipItUp.Ui
{
    /// <summary>
    /// Reads a level's real numbers out of the game - the item's damage, block and parry, its attack
    /// lines, what it bleeds with, the station and the ingredients - from the ItemDrop's SharedData
    /// in the ObjectDB, with the per-level gain fields next to each value.
    ///
    /// When something can't be read, the Details tab for that level simply shows no numbers rather
    /// than crashing.
    /// </summary>
    internal static class WeaponStatsReader
    {
        /// <summary>
        /// The stats for one level, or null when there is nothing to read them from (no ObjectDB yet,
        /// e.g. not in a world, or the item is not in it).
        /// </summary>
        internal static WeaponStats Read(string family, int rank)
        {
            // The prefab name comes from the ladder, so the lookup below works only when the
            // family and rank map to a prefab the ObjectDB actually holds.
            string prefab = Ladder.PrefabName(family, rank);
            ObjectDB db = ObjectDB.instance;
            // ObjectDB.instance is null outside a loaded world; returning null instead of throwing
            // lets the catalog still list the level, just without numbers.
            if (db == null)
            {
                ModLog.Verbose("WeaponStatsReader: no ObjectDB yet (not in a world?), no stats for " + prefab);
                return null;
            }
            GameObject prefabObject = db.GetItemPrefab(prefab);
            // A missing prefab and a prefab without an ItemDrop both end in the same null result;
            // the log records which of the two happened.
            ItemDrop drop = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                ModLog.Verbose("WeaponStatsReader: item '" + prefab + "' is not in the ObjectDB (prefab " + (prefabObject != null) + "), no stats");
                return null;
            }

            // Any exception while copying fields is caught below and turned into null, so one
            // broken item loses only its own Details numbers rather than the whole catalog build.
            try
            {
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // Base and per-level damage are read as two separate DamageTypes values and paired
                // up by type in the AddDamage calls further down.
                HitData.DamageTypes baseDamage = shared.m_damages;
                HitData.DamageTypes perLevelDamage = shared.m_damagesPerLevel;

                // Values are copied exactly as stored; each per-level gain is kept unapplied
                // beside its base value.
                WeaponStats s = new WeaponStats
                {
                    Family = family,
                    Rank = rank,
                    Skill = SkillName(shared.m_skillType),
                    // m_weight is in kilograms, the same number the game shows in the inventory
                    Weight = shared.m_weight,
                    OneHanded = shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon,
                    MaxQuality = shared.m_maxQuality,
                    AttackForce = shared.m_attackForce,
                    Attack1 = Line(shared.m_attack),
                    BlockPower = shared.m_blockPower,
                    BlockPowerPerLevel = shared.m_blockPowerPerLevel,
                    ParryBonus = shared.m_timedBlockBonus,
                    DeflectionForce = shared.m_deflectionForce,
                    DeflectionForcePerLevel = shared.m_deflectionForcePerLevel,
                    Durability = shared.m_maxDurability,
                    DurabilityPerLevel = shared.m_durabilityPerLevel
                };
                // The calls run in a fixed order, which becomes the order of the damage lines; a
                // type whose base and gain are both zero adds no line.
                AddDamage(s, "blunt", baseDamage.m_blunt, perLevelDamage.m_blunt);
                AddDamage(s, "slash", baseDamage.m_slash, perLevelDamage.m_slash);
                AddDamage(s, "pierce", baseDamage.m_pierce, perLevelDamage.m_pierce);
                AddDamage(s, "chop", baseDamage.m_chop, perLevelDamage.m_chop);
                AddDamage(s, "pickaxe", baseDamage.m_pickaxe, perLevelDamage.m_pickaxe);
                AddDamage(s, "fire", baseDamage.m_fire, perLevelDamage.m_fire);
                AddDamage(s, "frost", baseDamage.m_frost, perLevelDamage.m_frost);
                AddDamage(s, "lightning", baseDamage.m_lightning, perLevelDamage.m_lightning);
                AddDamage(s, "poison", baseDamage.m_poison, perLevelDamage.m_poison);
                AddDamage(s, "spirit", baseDamage.m_spirit, perLevelDamage.m_spirit);

                // Bleed is read only from this mod's own status effect type; any other attack
                // effect leaves BleedPerSecond and BleedSeconds at their defaults. With 3 damage
                // per tick, a 0.5 s interval and 10 ticks, the result is 6 per second for 5
                // seconds. The positive-interval check keeps a zero interval from producing an
                // infinite rate.
                SE_WhipItUpBleed bleed = shared.m_attackStatusEffect as SE_WhipItUpBleed;
                if (bleed != null && bleed.m_tickInterval > 0f)
                {
                    s.BleedPerSecond = bleed.m_damagePerTick / bleed.m_tickInterval;
                    s.BleedSeconds = bleed.m_ticksTotal * bleed.m_tickInterval;
                }

                // A secondary attack with no animation name counts as absent, so Attack2 stays
                // null and the log prints "none" for it.
                if (shared.m_secondaryAttack != null && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation))
                {
                    s.Attack2 = Line(shared.m_secondaryAttack);
                }

                // The recipe is read last; if it throws, the catch blocks below discard the whole
                // snapshot, including the fields already filled.
                ReadRecipe(db, drop, s);
                // Numbers go through N so the log reads the same in every locale.
                ModLog.Verbose("WeaponStatsReader: " + prefab + ": skill " + s.Skill + ", weight " + N(s.Weight) + " kg, max quality " + s.MaxQuality
                    + ", damage [" + DamageText(s) + "], bleed " + (s.BleedPerSecond > 0f ? N(s.BleedPerSecond) + "/s for " + N(s.BleedSeconds) + " s" : "none")
                    + ", force " + N(s.AttackForce) + ", attack 1 " + LineText(s.Attack1) + ", attack 2 "
                    + (s.Attack2 != null ? LineText(s.Attack2) : "none") + ", block " + N(s.BlockPower) + " (+" + N(s.BlockPowerPerLevel) + "/level), parry x" + N(s.ParryBonus)
                    + ", deflection " + N(s.DeflectionForce) + " (+" + N(s.DeflectionForcePerLevel) + "/level), durability " + N(s.Durability) + " (+" + N(s.DurabilityPerLevel) + "/level)"
                    + ", station '" + s.Station + "' " + s.StationLevel + ", " + s.Ingredients.Count + " ingredient(s)");
                if (RuleLog.IsOn()) ModLog.Every("WeaponStatsReader.Read:75", 2, $"WeaponStatsReader.Read: returns {s} (line 75)");
                return s;
            }
            catch (NullReferenceException e)
            {
                // A NullReferenceException means some nested object in the item data was missing
                // and gets its own wording; every other exception falls through to the general
                // handler below.
                ModLog.Warn("WeaponStatsReader: " + prefab + " has missing item data (" + e.Message + ") - its Details tab shows no numbers");
                return null;
            }
            catch (Exception e)
            {
                ModLog.Warn("WeaponStatsReader: could not read " + prefab + " (" + e.GetType().Name + ": " + e.Message + ") - its Details tab shows no numbers");
                return null;
            }
        }

        /// <summary>
        /// Copies the five numbers of one attack; a null attack throws here, and Read's catch
        /// blocks turn that into a null result.
        /// </summary>
        private static WeaponStats.AttackLine Line(Attack a)
        {
            if (RuleLog.IsOn()) ModLog.Every("WeaponStatsReader.Line", 2, $"WeaponStatsReader.Line(a={a})");
            return new WeaponStats.AttackLine
            {
                DamageMultiplier = a.m_damageMultiplier,
                ForceMultiplier = a.m_forceMultiplier,
                StaggerMultiplier = a.m_staggerMultiplier,
                Stamina = a.m_attackStamina,
                Range = a.m_attackRange
            };
        }

        private static void AddDamage(WeaponStats s, string type, float baseValue, float perLevel)
        {
            if (RuleLog.IsOn()) ModLog.Every("WeaponStatsReader.AddDamage", 2, $"WeaponStatsReader.AddDamage(s={s}, type={type}, baseValue={baseValue}, perLevel={perLevel})");
            // A type enters the list when either its base or its per-level gain is positive. For
            // example, base 0 with gain 2 still shows, while zero or negative on both is dropped.
            if (baseValue > 0f || perLevel > 0f)
            {
                s.Damage.Add(new WeaponStats.DamageLine(type, baseValue, perLevel));
            }
        }

        private static void ReadRecipe(ObjectDB db, ItemDrop drop, WeaponStats s)
        {
            // With no recipe, Station, StationLevel and Ingredients keep whatever WeaponStats
            // starts them with.
            Recipe recipe = db.GetRecipe(drop.m_itemData);
            if (recipe == null)
            {
                ModLog.Verbose("WeaponStatsReader: no recipe for " + drop.name);
                return;
            }
            // A recipe without a crafting station gets an empty station name rather than null.
            s.Station = recipe.m_craftingStation != null ? Localize(recipe.m_craftingStation.m_name) : "";
            s.StationLevel = recipe.m_minStationLevel;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // Requirements that are null or name no item are skipped, so the logged ingredient
                // count can be lower than the recipe's resource count.
                if (r == null || r.m_resItem == null) continue;
                // Each ingredient keeps its base amount and per-level amount side by side, the
                // same pairing the damage lines use.
                s.Ingredients.Add(new WeaponStats.IngredientLine(Localize(r.m_resItem.m_itemData.m_shared.m_name), r.m_amount, r.m_amountPerLevel));
            }
        }

        private static string SkillName(Skills.SkillType type)
        {
            if (RuleLog.IsOn()) ModLog.Every("WeaponStatsReader.SkillName", 2, $"WeaponStatsReader.SkillName(type={type})");
            // The whip skill gets the fixed name "Whips"; the None check stops an item with no
            // skill from matching when WhipSkill.Type is itself None.
            if (type != Skills.SkillType.None && type == WhipSkill.Type)
            {
                string whips = "Whips";
                if (RuleLog.IsOn()) ModLog.Every("WeaponStatsReader.SkillName:126", 2, "WeaponStatsReader.SkillName: returns " + whips + " (line 126)");
                return whips;
            }
            // Other skills are localized from a token built from the enum name, so Swords becomes
            // "$skill_swords".
            string r = Localize("$skill_" + type.ToString().ToLowerInvariant());
            if (RuleLog.IsOn()) ModLog.Every("WeaponStatsReader.SkillName:127", 2, "WeaponStatsReader.SkillName: returns " + r + " (line 127)");
            return r;
        }

        private static string Localize(string token)
        {
            // Without a localization instance the raw token comes back unchanged, so labels fall
            // back to "$..." tokens instead of failing.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        private static string DamageText(WeaponStats s)
        {
            if (RuleLog.IsOn()) ModLog.Every("WeaponStatsReader.DamageText", 2, $"WeaponStatsReader.DamageText(s={s})");
            List<string> parts = new List<string>();
            foreach (WeaponStats.DamageLine d in s.Damage)
            {
                // Each part reads like "slash 12 (+6/level)".
                parts.Add(d.Type + " " + N(d.Base) + " (+" + N(d.PerLevel) + "/level)");
            }
            string r = string.Join(", ", parts.ToArray());
            if (RuleLog.IsOn()) ModLog.Every("WeaponStatsReader.DamageText:137", 2, "WeaponStatsReader.DamageText: returns " + r + " (line 137)");
            return r;
        }

        private static string LineText(WeaponStats.AttackLine a)
        {
            if (RuleLog.IsOn()) ModLog.Every("WeaponStatsReader.LineText", 2, $"WeaponStatsReader.LineText(a={a})");
            string r = "(damage x" + N(a.DamageMultiplier) + ", force x" + N(a.ForceMultiplier)
                + ", stagger x" + N(a.StaggerMultiplier) + ", stamina " + N(a.Stamina) + ", reach " + N(a.Range) + " m)";
            if (RuleLog.IsOn()) ModLog.Every("WeaponStatsReader.LineText:143", 2, "WeaponStatsReader.LineText: returns " + r + " (line 143)");
            return r;
        }

        private static string N(float v)
        {
            // "0.##" keeps at most two decimals and drops trailing zeros, and the invariant
            // culture always uses a dot: 2 prints "2", 1.5 prints "1.5", 1.256 prints "1.26".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
