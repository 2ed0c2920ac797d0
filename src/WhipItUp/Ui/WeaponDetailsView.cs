using System;
using UnityEngine;
using UnityEngine.UIElements;
using Fensaro.Ui;

namespace WhipItUp.Ui
{
    /// <summary>
    /// The Info tab's detail window as UI Toolkit elements, filled from a
    /// <see cref="WeaponInfo"/>'s groups.
    /// </summary>
    /// <remarks>
    /// One column of value cells, one plain-text <see cref="Label"/> per cell, so nothing lays
    /// the cells out from the outside.
    /// </remarks>
    internal static class WeaponDetailsView
    {
        /// <remarks>
        /// The label cell holds the whole phrase, wrapping within its width; a value cell has a
        /// fixed width only when its row has a maximum column.
        /// </remarks>
        private const float LabelWidth = 210f;
        private const float ValueWidth = 140f;

        /// <summary>The detail column, rebuilt whenever the selection changes.</summary>
        internal static VisualElement Build(Func<string, string> text, WeaponSelection selection)
        {
            VisualElement tab = new VisualElement
            {
                name = "whipitup-details-tab",
                style = { flexShrink = 0f },
            };
            tab.Add(WeaponPicker.Build(text, selection));

            VisualElement info = new VisualElement { name = "whipitup-details" };
            info.style.flexShrink = 0f;
            tab.Add(info);
            Action rebuild = () => Show(info, text, selection.Current);
            selection.Changed += rebuild;
            rebuild();
            return tab;
        }

        private static void Show(VisualElement info, Func<string, string> text, WeaponInfo w)
        {
            info.Clear();
            if (w == null)
            {
                UiLog.Verbose("WeaponDetailsView: no weapon selected, nothing to show");
                return;
            }

            info.Add(UiControls.Heading(w.Name));
            info.Add(UiControls.Note(w.Description));
            if (w.Groups.Count == 0)
            {
                UiLog.Verbose(
                    "WeaponDetailsView: " + w + " has no detail groups, showing the 'no item data' note");
                info.Add(UiControls.Note(text("whipitup_details_unavailable")));
                return;
            }

            int rows = 0;
            foreach (DetailGroup g in w.Groups)
            {
                info.Add(UiControls.Heading(g.Title));
                bool hasMax = false;
                foreach (DetailRow r in g.Rows)
                {
                    if (r.HasMax)
                    {
                        hasMax = true;
                        break;
                    }
                }

                if (hasMax)
                {
                    info.Add(ColumnHeader(w));
                }

                foreach (DetailRow r in g.Rows)
                {
                    info.Add(StatRow(r, hasMax));
                    rows++;
                }
            }

            UiLog.Verbose(
                "WeaponDetailsView: showing " + w + ": " + w.Groups.Count + " group(s), " + rows + " row(s)");
        }

        private static VisualElement ColumnHeader(WeaponInfo w)
        {
            VisualElement row = RowBox();
            row.Add(Cell("", LabelWidth, UiKit.TextDim, 18f));
            row.Add(Cell(w.QualityHeader, ValueWidth, UiKit.TextDim, 18f));
            row.Add(Cell(w.MaxQualityHeader, ValueWidth, UiKit.TextDim, 18f));
            return row;
        }

        private static VisualElement StatRow(DetailRow row, bool blockHasMax)
        {
            VisualElement box = RowBox();
            box.Add(Cell(row.Label, LabelWidth, UiKit.TextDim, 22f));

            // Value one keeps the fixed column width only when the row has a second column;
            // otherwise it takes the rest of the row.
            Label one = Cell(row.Value, blockHasMax && row.HasMax ? ValueWidth : -1f, UiKit.Text, 22f);
            box.Add(one);
            if (blockHasMax && row.HasMax)
            {
                box.Add(Cell(row.MaxValue, ValueWidth, UiKit.Gold, 22f));
            }

            return box;
        }

        private static VisualElement RowBox()
        {
            return new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.FlexStart,
                    flexShrink = 0f,
                    marginTop = 2f,
                    marginBottom = 2f,
                },
            };
        }

        /// <summary>
        /// A plain text cell: one <see cref="Label"/> with its content and its own style.
        /// The text wraps normally, and a width of -1 is "no fixed width" - the cell then
        /// takes what is left of the row.
        /// </summary>
        private static Label Cell(string content, float width, Color color, float size)
        {
            Label cell = UiKit.Label(content, size, color, false);
            cell.style.whiteSpace = WhiteSpace.Normal;
            if (width >= 0f)
            {
                cell.style.width = width;
                cell.style.flexShrink = 0f;
            }
            else
            {
                cell.style.flexGrow = 1f;
                cell.style.flexShrink = 1f;
            }

            return cell;
        }
    }
}
