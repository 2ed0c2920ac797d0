using System.Collections.Generic;

namespace WhipItUp.Ui
{
    /// <summary>
    /// One weapon's worth of panel text - the shape the Info tab pane builds from and the
    /// detail window's stat groups come from.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The <see cref="Family"/> and <see cref="Rank"/> decide which drop-down entry a weapon is,
    /// the display text names it.
    /// </para>
    /// <para>
    /// <see cref="Groups"/> carries the detail window's groups, filled by
    /// <see cref="WeaponDetailsBuilder.Fill"/>. An empty <see cref="Groups"/> list means
    /// "no data": the view shows the name and description bands and a "no data" note instead.
    /// </para>
    /// </remarks>
    internal sealed class WeaponInfo
    {
        internal readonly string Family;
        internal readonly int Rank;
        internal readonly string Name;
        internal readonly string Description;
        internal readonly List<DetailGroup> Groups = new List<DetailGroup>();

        /// <summary>The first value column's header, the quality word plus 1; blank until the details are built.</summary>
        internal string QualityHeader = "";

        /// <summary>The maximum column's header, the quality word plus the top quality.</summary>
        internal string MaxQualityHeader = "";

        internal WeaponInfo(string family, int rank, string name, string description)
        {
            Family = family;
            Rank = rank;
            Name = name ?? "";
            Description = description ?? "";
        }

        /// <summary>True when any row carries a maximum column.</summary>
        internal bool HasMaxColumn
        {
            get
            {
                foreach (DetailGroup g in Groups)
                {
                    foreach (DetailRow r in g.Rows)
                    {
                        if (r.HasMax)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        public override string ToString()
        {
            return Family + " V" + Rank + " '" + Name + "'";
        }
    }
}
