/*
 * Builds the flat weapon list the pages pick from: seven WeaponInfo entries in rank order for each
 * family in WeaponSelection.Families that is on. Text, logging, stats and the family filter are
 * all passed in as delegates, and only the text one is required. A null stats reader yields
 * entries without details, and a null filter keeps every family.
 */
using System;
using System.Collections.Generic;
using FensaroCore.Common;
using WhipItUp.Core;
using WhipItUp.Weapons;

namespace WhipItUp.Ui
{
    /// <summary>
    /// Assembly of the catalog the Viewer page picks from: the seven levels of every family that
    /// is on, in ladder order, each with the level's name and description from the localization
    /// and, when they can be read, its stats for the Details tab.
    /// </summary>
    internal static class WeaponCatalog
    {
        internal static List<WeaponInfo> Build(Func<string, string> text, Action<string> log = null, Func<string, int, WeaponStats> stats = null, Func<string, bool> familyOn = null)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose($"WeaponCatalog.Build(text={text}, log={log}, stats={stats}, familyOn={familyOn})");
            List<WeaponInfo> all = new List<WeaponInfo>();
            int statted = 0;
            foreach (string family in WeaponSelection.Families)
            {
                if (familyOn != null && !familyOn(family))
                {
                    if (log != null) log("WeaponCatalog: " + family + " is off, its weapons are not listed");
                    continue;
                }
                for (int rank = 1; rank <= Ladder.Ranks; rank++)
                {
                    string nameKey = WeaponNames.Key(family, rank);
                    string descKey = WeaponNames.DescKey(family, rank);
                    // A null translation becomes an empty string, so WeaponInfo never receives
                    // null text.
                    string name = text(nameKey) ?? "";
                    string description = text(descKey) ?? "";
                    // A result equal to its key or starting with "$" is treated as untranslated
                    // and logged, but the entry is still added with that text.
                    if (log != null && (name == nameKey || name.StartsWith("$"))) log("WeaponCatalog: no text for '" + nameKey + "' (got '" + name + "')");
                    if (log != null && (description == descKey || description.StartsWith("$"))) log("WeaponCatalog: no text for '" + descKey + "' (got '" + description + "')");
                    WeaponInfo info = new WeaponInfo(family, rank, name, description);
                    // Stats are read once per level here; a null result leaves the entry without
                    // details.
                    WeaponStats s = stats != null ? stats(family, rank) : null;
                    if (stats != null && s == null && log != null) log("WeaponCatalog: no stats for " + info + " - its Details tab shows no numbers");
                    if (s != null)
                    {
                        // Fill turns the raw stats into the entry's display rows, and statted
                        // counts such levels for the summary log.
                        WeaponDetailsBuilder.Fill(info, s, text, log);
                        statted++;
                    }
                    all.Add(info);
                }
            }
            // With two of three families on, for example, the count reads 14 weapons.
            if (log != null) log("WeaponCatalog: " + all.Count + " weapon(s) built (" + WeaponSelection.Families.Length + " families x " + Ladder.Ranks + " ranks, off families left out), " + statted + " with details");
            if (RuleLog.IsOn()) RuleLog.Verbose($"WeaponCatalog.Build: returns {all} (line 45)");
            return all;
        }
    }
}
