using System;
using System.Collections.Generic;
using System.Globalization;

namespace WhipItUp.Ui
{
    /// <summary>
    /// The Info tab's detail window, filled from <see cref="WeaponStats"/> - pure logic, no
    /// Unity types (a testable builder split from the view).
    /// </summary>
    /// <remarks>
    /// <para>Number shapes:</para>
    /// <list type="number">
    /// <item><description>one quality: the quality-1 column only, no Max Quality column</description></item>
    /// <item><description>more: the Max quality column on a block whose maximum differs</description></item>
    /// <item><description>no station and no ingredients: a crafting line reading "no recipe"</description></item>
    /// </list>
    /// <para>
    /// The maximum VALUE comes from the formula, never from the game. Every attack gets ITS OWN
    /// block.
    /// </para>
    /// </remarks>
    internal static class WeaponDetailsBuilder
    {
        /// <remarks>
        /// One decimal. Number formatting only: skill and item names are shown as given.
        /// </remarks>
        private const string NumberFormat = "0.#";

        /// <remarks>
        /// The maximum column is left empty when the two values differ by less than this.
        /// </remarks>
        private const float SameWithin = 0.05f;

        /// <summary>
        /// Fills <paramref name="info"/>'s <see cref="WeaponInfo.Groups"/> from
        /// <paramref name="s"/>.
        /// </summary>
        /// <param name="info">The weapon's summary.</param>
        /// <param name="s">
        /// The weapon's stats, or null when there are none - then no detail
        /// group is filled and the view says so (the name and description bands stay).
        /// </param>
        /// <param name="text">key -> resolved text, enum labels already resolved by the caller.</param>
        /// <param name="log">Diagnostics callback, may be null.</param>
        /// <returns>
        /// True when the expected number of groups came out.
        /// </returns>
        internal static bool Fill(WeaponInfo info, WeaponStats s, Func<string, string> text, Action<string> log = null)
        {
            info.Groups.Clear();
            info.QualityHeader = "";
            info.MaxQualityHeader = "";
            if (s == null)
            {
                Log(log, "WeaponDetailsBuilder: " + info + " has no stats, no detail groups");
                return info.Groups.Count == 0;
            }

            int top = Math.Max(1, s.MaxQuality);

            info.Groups.Add(General(s, text));
            info.Groups.Add(Attack(text("whipitup_group_attack1"), s, s.Attack1, top, null, text));
            if (s.Attack2 != null)
            {
                info.Groups.Add(
                    Attack(
                        text("whipitup_group_attack2"),
                        s,
                        s.Attack2,
                        top,
                        text(s.Family == ViewerPose.SwitchFamily ? "whipitup_attack2_grab" : "whipitup_attack2_backhand"),
                        text));
            }

            info.Groups.Add(Defence(s, top, text));
            info.Groups.Add(Durability(s, top, text));
            info.Groups.Add(Crafting(s, text));

            info.QualityHeader = text("whipitup_details_quality") + " 1";
            info.MaxQualityHeader = top > 1 ? text("whipitup_details_quality") + " " + top : "";

            int rows = 0;
            List<string> shape = new List<string>();
            foreach (DetailGroup g in info.Groups)
            {
                rows += g.Rows.Count;
                shape.Add(g.Title + " " + g.Rows.Count);
            }

            Log(
                log,
                "WeaponDetailsBuilder: " + info + ": " + info.Groups.Count + " group(s) [" + string.Join(", ", shape.ToArray())
                + "], " + rows + " row(s), max quality " + top + ", max column "
                + (info.HasMaxColumn ? "shown" : "not needed"));
            return info.Groups.Count == (s.Attack2 != null ? 6 : 5);
        }

        private static DetailGroup General(WeaponStats s, Func<string, string> text)
        {
            DetailGroup g = new DetailGroup(text("whipitup_group_general"));
            g.Add(text("whipitup_row_family"), text("whipitup_family_" + s.Family.ToLowerInvariant()), "");
            g.Add(text("whipitup_row_rank"), "V" + s.Rank.ToString(CultureInfo.InvariantCulture), "");
            g.Add(text("whipitup_row_skill"), s.Skill, "");
            g.Add(text("whipitup_row_weight"), Num(s.Weight) + " kg", "");
            g.Add(text("whipitup_row_hands"), text(s.OneHanded ? "whipitup_hands_one" : "whipitup_hands_two"), "");
            return g;
        }

        private static DetailGroup Attack(
            string title,
            WeaponStats s,
            WeaponStats.AttackLine a,
            int q,
            string effect,
            Func<string, string> text)
        {
            DetailGroup g = new DetailGroup(title);
            if (!string.IsNullOrEmpty(effect))
            {
                g.Add(text("whipitup_row_effect"), effect, "");
            }

            // The sum of the damage lines IS the attack's stagger.
            float stagger = 0f;
            float staggerMax = 0f;
            foreach (WeaponStats.DamageLine d in s.Damage)
            {
                float one = d.Base * a.DamageMultiplier;
                float top = At(d.Base, d.PerLevel, q) * a.DamageMultiplier;
                if (one <= 0f && top <= 0f)
                {
                    continue;
                }

                g.Add(text("whipitup_dmg_" + d.Type), Num(one), MaxText(one, top, q));
                stagger += one;
                staggerMax += top;
            }

            if (s.BleedPerSecond > 0f && s.BleedSeconds > 0f)
            {
                g.Add(
                    text("whipitup_row_bleed"),
                    Format(text("whipitup_bleed_value"), Num(s.BleedPerSecond), Num(s.BleedSeconds)),
                    "");
            }

            g.Add(text("whipitup_row_knockback"), Num(s.AttackForce * a.ForceMultiplier), "");
            g.Add(
                text("whipitup_row_stagger"),
                Num(stagger * a.StaggerMultiplier),
                MaxText(stagger * a.StaggerMultiplier, staggerMax * a.StaggerMultiplier, q));
            g.Add(text("whipitup_row_stamina"), Num(a.Stamina), "");
            g.Add(text("whipitup_row_reach"), Num(a.Range) + " m", "");
            return g;
        }

        private static DetailGroup Defence(WeaponStats s, int q, Func<string, string> text)
        {
            DetailGroup g = new DetailGroup(text("whipitup_group_defence"));
            g.Add(text("whipitup_row_block"), Num(s.BlockPower), MaxText(s.BlockPower, At(s.BlockPower, s.BlockPowerPerLevel, q), q));
            g.Add(text("whipitup_row_parry"), "x" + Num(s.ParryBonus), "");
            g.Add(text("whipitup_row_deflection"), Num(s.DeflectionForce), MaxText(s.DeflectionForce, At(s.DeflectionForce, s.DeflectionForcePerLevel, q), q));
            return g;
        }

        private static DetailGroup Durability(WeaponStats s, int q, Func<string, string> text)
        {
            DetailGroup g = new DetailGroup(text("whipitup_group_durability"));
            g.Add(text("whipitup_row_durability"), Num(s.Durability), MaxText(s.Durability, At(s.Durability, s.DurabilityPerLevel, q), q));
            g.Add(text("whipitup_row_maxquality"), q.ToString(CultureInfo.InvariantCulture), "");
            return g;
        }

        private static DetailGroup Crafting(WeaponStats s, Func<string, string> text)
        {
            DetailGroup g = new DetailGroup(text("whipitup_group_crafting"));

            // No station and no ingredients: there is no recipe to show.
            if (string.IsNullOrEmpty(s.Station) && s.Ingredients.Count == 0)
            {
                g.Add(text("whipitup_row_station"), text("whipitup_recipe_missing"), "");
                return g;
            }

            g.Add(text("whipitup_row_station"), Format(text("whipitup_station_value"), s.Station, s.StationLevel.ToString(CultureInfo.InvariantCulture)), "");
            foreach (WeaponStats.IngredientLine i in s.Ingredients)
            {
                g.Add(
                    i.Name,
                    Format(
                        text("whipitup_ingredient_value"),
                        i.Amount.ToString(CultureInfo.InvariantCulture),
                        i.PerUpgrade.ToString(CultureInfo.InvariantCulture)),
                    "");
            }

            return g;
        }

        /// <summary>The formula value at quality <paramref name="level"/>: base + per-level * (level - 1).</summary>
        private static float At(float baseValue, float perLevel, int level)
        {
            return baseValue + perLevel * (level - 1);
        }

        /// <summary>The maximum-column value, empty when the block has none - one quality, or the maximum equals the minimum.</summary>
        private static string MaxText(float atOne, float atMax, int q)
        {
            if (q <= 1 || !(Math.Abs(atMax - atOne) >= SameWithin))
            {
                return "";
            }

            return Num(atMax);
        }

        private static string Num(float v)
        {
            return v.ToString(NumberFormat, CultureInfo.InvariantCulture);
        }

        private static string Format(string template, string a, string b)
        {
            return string.Format(CultureInfo.InvariantCulture, template ?? "", a, b);
        }

        private static void Log(Action<string> log, string line)
        {
            if (log != null)
            {
                log(line);
            }
        }
    }
}
