/*
 * Builds the Info tab's family and weapon drop-downs from a WeaponSelection and rebuilds them on
 * each Changed event. Ranks pass through the weapon drop-down as invariant-culture strings: Fill
 * writes each family member's rank as text, and WeaponLabel and SelectRank parse it back, the
 * first to name the weapon and the second to hand the number to SetRank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using FensaroCore.Ui;

namespace WhipItUp.Ui
{
    /// <summary>
    /// The family + weapon drop-down pair that tops the Info tab, drawn with
    /// <c>UiControls.Dropdown</c>.
    /// </summary>
    internal static class WeaponPicker
    {
        internal static VisualElement Build(Func<string, string> text, WeaponSelection selection)
        {
            VisualElement box = new VisualElement { name = "whipitup-picker" };
            box.style.flexShrink = 0f;
            // Fill is both subscribed and run once, so the box shows the current selection at once
            // and is rebuilt after every change, whether made here or elsewhere.
            Action fill = () => Fill(box, text, selection);
            selection.Changed += fill;
            Fill(box, text, selection);
            return box;
        }

        private static void Fill(VisualElement box, Func<string, string> text, WeaponSelection selection)
        {
            // Clearing first keeps each Changed event from stacking a new pair of rows under the
            // old ones.
            box.Clear();
            List<string> families = new List<string>(WeaponSelection.Families);
            List<string> ranks = new List<string>();
            List<WeaponInfo> inFamily = selection.InFamily(selection.Family);
            foreach (WeaponInfo w in inFamily)
            {
                ranks.Add(w.Rank.ToString(CultureInfo.InvariantCulture));
            }

            UiLog.Verbose(
                "WeaponPicker: filled for " + selection.Family + " V" + selection.Rank + ", "
                + ranks.Count + " weapon(s) in the family");

            box.Add(
                UiControls.Row(
                    text("whipitup_menu_family"),
                    UiControls.Dropdown(
                        families,
                        selection.Family,
                        f => text("whipitup_family_" + f.ToLowerInvariant()),
                        f => selection.SetFamily(f))));
            box.Add(
                UiControls.Row(
                    text("whipitup_menu_weapon"),
                    UiControls.Dropdown(
                        ranks,
                        selection.Rank.ToString(CultureInfo.InvariantCulture),
                        r => WeaponLabel(selection, r),
                        r => SelectRank(selection, r))));
        }

        private static string WeaponLabel(WeaponSelection selection, string rank)
        {
            int n;
            // A value that does not parse as an integer is shown exactly as it came.
            if (!int.TryParse(rank, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                return rank;
            }

            WeaponInfo w = selection.Find(selection.Family, n);
            // Rank 3 with a weapon found reads "V3 - " plus its name; with no weapon of that rank
            // in the current family it reads "V3 - ?".
            return "V" + n + " - " + (w != null ? w.Name : "?");
        }

        private static void SelectRank(WeaponSelection selection, string rank)
        {
            int n;
            if (int.TryParse(rank, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                selection.SetRank(n);
            }
            else
            {
                UiLog.Warn("WeaponPicker: drop-down returned '" + rank + "', not a rank number - selection unchanged");
            }
        }
    }
}
