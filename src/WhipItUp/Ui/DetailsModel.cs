/*
 * Holds the display-ready content of a details page: groups, each with a title and rows. A row has
 * a label, a value at minimum quality and an optional value at maximum quality. Every string is
 * made non-null at construction, so HasMax and the page builder can test lengths without null
 * checks.
 */
namespace WhipItUp.Ui
{
    /// <summary>One line of a details page: a label and its value, rendered with KyPage.Value.</summary>
    internal sealed class DetailRow
    {
        internal readonly string Label;
        /// <summary>At minimum quality.</summary>
        internal readonly string Value;
        /// <summary>At maximum quality. Empty when nothing moves with quality; the second column
        /// only opens for the rows that carry it.</summary>
        internal readonly string MaxValue;

        /// <summary>
        /// True only for a non-empty max value, so passing an empty string means the same as
        /// passing no max value at all.
        /// </summary>
        internal bool HasMax { get { return MaxValue.Length > 0; } }

        internal DetailRow(string label, string value, string maxValue = "")
        {
            Label = label ?? "";
            Value = value ?? "";
            MaxValue = maxValue ?? "";
        }

        /// <summary>
        /// A row with a max value prints like "Block = 10 -&gt; 40".
        /// </summary>
        public override string ToString() { return Label + " = " + Value + (HasMax ? " -> " + MaxValue : ""); }
    }

    /// <summary>A heading plus its rows.</summary>
    internal sealed class DetailGroup
    {
        internal readonly string Title;
        internal readonly System.Collections.Generic.List<DetailRow> Rows = new System.Collections.Generic.List<DetailRow>();

        internal DetailGroup(string title) { Title = title ?? ""; }

        /// <summary>
        /// Appends the new row to the group and also returns it, so the caller can keep a
        /// reference.
        /// </summary>
        internal DetailRow Add(string label, string value, string maxValue = "")
        {
            DetailRow r = new DetailRow(label, value, maxValue);
            Rows.Add(r);
            return r;
        }

        public override string ToString() { return Title + " (" + Rows.Count + " rows)"; }
    }
}
