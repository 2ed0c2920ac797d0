/*
 * Builds the localization keys for each weapon family and rank from the family name, and holds the
 * English names and descriptions under those same keys. Key and DescKey produce the strings that
 * the En and Desc tables are indexed by. MergeInto lays both tables over a copy of a caller's
 * table, so these English texts replace any entries that share a key.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Fensaro.Common;

namespace WhipItUp.Weapons
{
    /// <summary>The localization keys and English texts of the weapon items: the player sees
    /// the tokens' text, not the prefab name; the prefab names stay the stable keys.</summary>
    internal static class WeaponNames
    {
        /// <summary>
        /// The invariant culture keeps the key the same on every system locale, so Key("Whip", 7)
        /// gives "whipitup_whip_v7", the form used in En. A null family throws. The rank is not
        /// checked: any integer yields a key, but En only has ranks 1 to 7 of paddle, flogger and
        /// whip.
        /// </summary>
        public static string Key(string family, int rank) { return "whipitup_" + family.ToLowerInvariant() + "_v" + rank; }
        /// <summary>
        /// Appending "_desc" to the name key gives the description key, so DescKey("Flogger", 2) is
        /// "whipitup_flogger_v2_desc", an entry in Desc.
        /// </summary>
        public static string DescKey(string family, int rank) { return Key(family, rank) + "_desc"; }

        /// <summary>The English name of every rank of every family.</summary>
        public static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "whipitup_paddle_v1", "Boar'd Game" }, { "whipitup_paddle_v2", "Deerly Beloved" },
            { "whipitup_paddle_v3", "Bjorn to Spank" }, { "whipitup_paddle_v4", "Howl Monitor" },
            { "whipitup_paddle_v5", "Lox and Load" }, { "whipitup_paddle_v6", "Ask Nicely" },
            { "whipitup_paddle_v7", "Seal of Approval" },
            { "whipitup_flogger_v1", "Neck & Tails" }, { "whipitup_flogger_v2", "Brutalizer" },
            { "whipitup_flogger_v3", "Bear Necessities" }, { "whipitup_flogger_v4", "Fenring Fringe" },
            { "whipitup_flogger_v5", "Fuling Around" }, { "whipitup_flogger_v6", "Charred Tails" },
            { "whipitup_flogger_v7", "Moose Tassels" },
            { "whipitup_whip_v1", "Boar to be Wild" }, { "whipitup_whip_v2", "Troll Toll" },
            { "whipitup_whip_v3", "Bear Witness" }, { "whipitup_whip_v4", "Moder of Discipline" },
            { "whipitup_whip_v5", "Barley Legal" }, { "whipitup_whip_v6", "Charred and Dangerous" },
            { "whipitup_whip_v7", "Jötun Tamer" }
        };
        /// <summary>
        /// Each key here is an En key plus "_desc". When a rank or family is added, both tables
        /// need a matching entry, or the item shows a token with no English text.
        /// </summary>
        public static readonly Dictionary<string, string> Desc = new Dictionary<string, string>
        {
            { "whipitup_paddle_v1_desc", "A beginner's favourite. Easy to handle, difficult to explain to the village healer." },
            { "whipitup_paddle_v2_desc", "A heartfelt tribute to the deer. Its hide lives on, and someone's backside will remember it" },
            { "whipitup_paddle_v3_desc", "Some Vikings are born to raid. Others are Bjorn to make you regret talking back." },
            { "whipitup_paddle_v4_desc", "Keeps the pack in line, one loud clap at a time." },
            { "whipitup_paddle_v5_desc", "When life gives you lox, make the Plains regret it." },
            { "whipitup_paddle_v6_desc", "Manners maketh the Viking. Repeated requests maketh the mark." },
            { "whipitup_paddle_v7_desc", "Five stars. One very sore Viking." },
            { "whipitup_flogger_v1_desc", "Comes with a complimentary shiver down the spine." },
            { "whipitup_flogger_v2_desc", "The diplomatic option for Vikings who have run out of diplomatic options." },
            { "whipitup_flogger_v3_desc", "Barely civilized. Bearly merciful." },
            { "whipitup_flogger_v4_desc", "The latest in Fenring couture. One size fits ow." },
            { "whipitup_flogger_v5_desc", "The Fulings called it unfair. They found out." },
            { "whipitup_flogger_v6_desc", "Smoked, stroked, and thoroughly lashed." },
            { "whipitup_flogger_v7_desc", "Fashionably ferocious. Tragically effective." },
            { "whipitup_whip_v1_desc", "Let the beast out. Then put it back in line." },
            { "whipitup_whip_v2_desc", "Pay the toll or hear the crack." },
            { "whipitup_whip_v3_desc", "For making an impression that even the bears will remember." },
            { "whipitup_whip_v4_desc", "The mother of all discipline, with dragon-grade patience." },
            { "whipitup_whip_v5_desc", "Drink responsibly. Swing irresponsibly." },
            { "whipitup_whip_v6_desc", "Warning: prolonged exposure may cause singed eyebrows, colourful language, and sudden respect." },
            { "whipitup_whip_v7_desc", "Size doesn't matter. Technique does." }
        };

        /// <summary>A copy of the given table with the English names and descriptions set over it.</summary>
        public static Dictionary<string, string> MergeInto(Dictionary<string, string> ui)
        {
            // A null table is treated as empty. The copy leaves the caller's dictionary unchanged,
            // and it uses the default case-sensitive string comparer whatever comparer the source
            // had.
            var merged = new Dictionary<string, string>(ui ?? new Dictionary<string, string>());
            // Indexer assignment overwrites existing keys, where Add would throw on a duplicate.
            // This is what lets the English names win over values already in the table.
            foreach (var name in En) merged[name.Key] = name.Value;
            // The description keys all end in "_desc", so they never replace the names written
            // just before.
            foreach (var desc in Desc) merged[desc.Key] = desc.Value;
            // The new dictionary goes back to the caller; the table passed in keeps its original
            // values.
            return merged;
        }
    }
}
