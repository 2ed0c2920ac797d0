/*
 * Builds the Viewer and Details pages the hub shows. Each build takes a fresh selection from
 * HubTabs.NewSelection and puts the family and level pickers in an untitled first section. It then
 * adds either the hosted 3D viewport or one section per detail group. While building, each method
 * appends the pieces it used to a StringBuilder and stores the result as the page's State, so the
 * same pick over the same data gives the same string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FensaroCore.Common;
using FensaroCore.Features.Hub.Contracts;
using UnityEngine.UIElements;
using WhipItUp.Core;
using WhipItUp.Weapons;

namespace WhipItUp.Ui
{
    /// <summary>
    /// The Viewer and Details pages as KyPage values.
    ///
    /// Both assemble the same way: the family/level pickers are KyPage.Choice controls at the top,
    /// and everything else is either a hosted body (the 3D viewport) or text. The page's State
    /// string records what the page was built from.
    /// </summary>
    internal static class WeaponKyPages
    {
        /// <summary>The family and level pickers; the level list follows the picked family.</summary>
        private static void Pickers(KySection s, WeaponSelection selection, Func<string, string> text, StringBuilder state)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"WeaponKyPages.Pickers(s={s}, selection={selection}, text={text}, state={state})");
            List<KyChoice> families = new List<KyChoice>();
            // Each family choice uses the family name as its id; its label comes from a
            // "whipitup_family_" key with the name in lower case.
            foreach (string f in WeaponSelection.Families) families.Add(new KyChoice(f, text("whipitup_family_" + f.ToLowerInvariant())));
            s.Choice(text("whipitup_menu_family"), families, selection.Family, f => selection.SetFamily(f));
            List<KyChoice> levels = new List<KyChoice>();
            // Level ids are the rank as invariant text, such as "3", with labels like "V3 - " plus
            // the level's name; only levels the catalog holds for the picked family appear.
            foreach (WeaponInfo w in selection.InFamily(selection.Family)) levels.Add(new KyChoice(w.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture), "V" + w.Rank + " - " + w.Name));
            s.Choice(text("whipitup_menu_weapon"), levels, selection.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture), r =>
            {
                int k;
                // The picked id is parsed back with the same invariant culture; an id that does
                // not parse is ignored and the rank stays as it was.
                if (int.TryParse(r, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out k)) selection.SetRank(k);
            });
            // For rank 3 with seven levels this appends the family name followed by "3|7|".
            state.Append(selection.Family).Append(selection.Rank).Append('|').Append(levels.Count).Append('|');
        }

        internal static KyPage Viewer()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("WeaponKyPages.Viewer(): page viewer");
            Func<string, string> text = k => Loc.T(k);
            WeaponSelection selection = HubTabs.NewSelection();
            ViewerSettings settings = ModSettings.Viewer();
            KyPage page = new KyPage();
            StringBuilder state = new StringBuilder("viewer|");
            KySection pickers = page.Section("");
            Pickers(pickers, selection, text, state);
            // The viewport is built inside a callback and receives a scene factory rather than a
            // scene, so the rig and its layer are made only when that factory is called.
            pickers.Hosted(() => WeaponViewportView.Build(text, selection, () => WeaponViewerScene.Make(settings), settings, false));
            page.State = state.ToString();
            if (RuleLog.IsOn()) ModLog.Verbose($"WeaponKyPages.Viewer: returns {page} (line 48)");
            return page;
        }

        internal static KyPage Details()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("WeaponKyPages.Details(): page details");
            Func<string, string> text = k => Loc.T(k);
            WeaponSelection selection = HubTabs.NewSelection();
            KyPage page = new KyPage();
            StringBuilder state = new StringBuilder("details|");
            KySection pickers = page.Section("");
            Pickers(pickers, selection, text, state);
            // With no current weapon the page holds just the pickers.
            WeaponInfo w = selection.Current;
            if (w == null)
            {
                page.State = state.ToString();
                if (RuleLog.IsOn()) ModLog.Verbose($"WeaponKyPages.Details: returns {page} (line 61)");
                return page;
            }
            KySection header = page.Section(w.Name);
            header.Note(w.Description);
            state.Append(w.Name).Append('|');
            // An entry with no detail groups gets a note that its numbers are unavailable instead
            // of empty sections.
            if (w.Groups.Count == 0)
            {
                header.Note(text("whipitup_details_unavailable"));
                page.State = state.ToString();
                if (RuleLog.IsOn()) ModLog.Verbose($"WeaponKyPages.Details: returns {page} (line 65)");
                return page;
            }
            foreach (DetailGroup g in w.Groups)
            {
                KySection section = page.Section(g.Title);
                // The second column opens only for a group where some row carries a max value.
                bool dual = false;
                foreach (DetailRow r in g.Rows) if (r.HasMax) { dual = true; break; }
                // Within a two-column group, rows without a max value get an empty second cell.
                if (dual) section.Columns(w.QualityHeader, w.MaxQualityHeader);
                foreach (DetailRow r in g.Rows)
                {
                    section.Value(r.Label, r.Value, dual && r.HasMax ? r.MaxValue : "");
                    // Every row, max value included, goes into State, so a change in any single
                    // number changes the page's State.
                    state.Append(r.Label).Append('=').Append(r.Value).Append('/').Append(r.MaxValue).Append('|');
                }
            }
            page.State = state.ToString();
            if (RuleLog.IsOn()) ModLog.Verbose($"WeaponKyPages.Details: returns {page} (line 79)");
            return page;
        }
    }
}
