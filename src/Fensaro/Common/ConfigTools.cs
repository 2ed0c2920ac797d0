/*
 * Reads a BepInEx config file's raw lines and repairs float or double settings written with a
 * decimal comma, or drops orphaned entries from the file. Capture returns the lines as they are at
 * the time of the call. ApplyCommaFix works only from those saved lines, walking them in order and
 * tracking the current section header. For each comma value it overwrites the matching live entry.
 * DropRemoved clears the orphaned-entries dictionary through reflection, then saves.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace FensaroCore.Common
{
    /// <summary>
    /// Small config file care routines for a BepInEx 5 mod.
    /// </summary>
    internal static class ConfigTools
    {
        /// <summary>
        /// The config file lines as they are on disk right now, or null if there are none.
        /// </summary>
        internal static string[] Capture(ConfigFile c)
        {
            try
            {
                // An empty path or a missing file gives null instead of an exception, and
                // ApplyCommaFix treats null as nothing to check.
                return c != null && !String.IsNullOrEmpty(c.ConfigFilePath) && System.IO.File.Exists(c.ConfigFilePath)
                    ? System.IO.File.ReadAllLines(c.ConfigFilePath) : null;
            }
            catch (System.IO.IOException ex) { ModLog.Warn("Config comma check skipped (file not readable): " + ex.Message); return null; }
            catch (UnauthorizedAccessException ex) { ModLog.Warn("Config comma check skipped (no access): " + ex.Message); return null; }
        }

        /// <summary>
        /// Fixes the comma decimal points that BepInEx cannot read.
        /// </summary>
        internal static int ApplyCommaFix(ConfigFile c, string[] lines)
        {
            int fixedCount = 0;
            if (c == null || lines == null) { ModLog.Verbose("ConfigTools: no saved config lines, comma check not needed"); return fixedCount; }
            // Keys above any section header are looked up under the empty section name.
            string section = "";
            foreach (string line in lines)
            {
                Match m = Section.Match(line);
                // A header sets the section for every following key line until the next header.
                if (m.Success) { section = m.Groups["s"].Value.Trim(); continue; }
                Match kv = CommaNumber.Match(line);
                if (!kv.Success) continue;
                string key = kv.Groups["k"].Value;
                var def = new ConfigDefinition(section, key);
                // Lines whose section and key are not a bound setting are skipped.
                if (!c.ContainsKey(def)) continue;
                ConfigEntryBase e = c[def];
                // Int or string settings with a comma value keep whatever BepInEx read.
                if (e.SettingType != typeof(float) && e.SettingType != typeof(double)) continue;
                double value;
                // Example: "1,5" becomes "1.5" and parses as 1.5 in the invariant culture.
                if (!double.TryParse(kv.Groups["v"].Value.Replace(',', '.'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out value)) continue;
                object was = e.BoxedValue;
                // The cast keeps the boxed value's type matching SettingType for float entries.
                e.BoxedValue = e.SettingType == typeof(float) ? (object) (float) value : value;
                fixedCount++;
                ModLog.Warn("Config [" + section + "] " + def.Key + " = " + kv.Groups["v"].Value +
                            ": a comma is read as the decimal point -> " +
                            Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture) +
                            " (BepInEx had read " + Convert.ToString(was, CultureInfo.InvariantCulture) +
                            "). Please use a dot in the config file.");
            }
            ModLog.Verbose("ConfigTools: comma check done, " + fixedCount + " value(s) corrected");
            return fixedCount;
        }

        /// <summary>
        /// Removes stale entries left behind by an older version of the mod.
        /// </summary>
        internal static int DropRemoved(ConfigFile c)
        {
            int dropped = 0;
            try
            {
                PropertyInfo orphaned = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // If the property is absent, stale stays null and the save below still runs.
                var stale = orphaned != null ? orphaned.GetValue(c, null) as IDictionary : null;
                // Count is read before Clear so the return value reports how many entries were
                // discarded.
                if (stale != null) { dropped = stale.Count; stale.Clear(); }
                else ModLog.Verbose("ConfigTools: OrphanedEntries not found in this BepInEx, old entries stay in the file");
                c.Save();
                if (dropped > 0)
                    ModLog.Info("Config: " + dropped + " entry(ies) that are no longer settings were removed from the file");
            }
            catch (TargetInvocationException ex) { ModLog.Warn("Config: old entries could not be removed: " + (ex.InnerException != null ? ex.InnerException.Message : null)); }
            catch (System.IO.IOException ex) { ModLog.Warn("Config: the file could not be saved after removing old entries: " + ex.Message); }
            // If Save throws an IOException, the cleared count is still returned.
            return dropped;
        }

        /// <summary>
        /// Matches a whole line that is one bracketed name, with surrounding whitespace allowed.
        /// </summary>
        private static readonly Regex Section = new Regex(@"^\s*\[(?<s>[^\]]+)\]\s*$");
        /// <summary>
        /// Key is the text before '=' with no '#'. Value is an optional minus, digits, one comma,
        /// digits, with nothing after. So "a = 1,5 # note" and "a = 1,234,5" do not match.
        /// </summary>
        private static readonly Regex CommaNumber = new Regex(@"^\s*(?<k>[^=#]+?)\s*=\s*(?<v>-?\d+,\d+)\s*$");
    }
}
