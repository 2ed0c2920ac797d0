/*
 * The weapon a page shows: a family and a rank over the catalog. Changing either raises Changed
 * once; a pick the catalog does not hold is refused and logged, and the pick stays as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WhipItUp.Ui
{
    internal sealed class WeaponSelection
    {
        /// <summary>The weapon families in the order the pickers list them.</summary>
        internal static readonly string[] Families = { "Paddle", "Flogger", "Whip" };

        private readonly List<WeaponInfo> _catalog;
        private readonly Action<string> _log;

        internal event Action Changed;

        internal string Family { get; private set; }
        internal int Rank { get; private set; }

        /// <summary>Starts on the catalog's first weapon (Paddle V1 on an empty catalog).</summary>
        internal WeaponSelection(List<WeaponInfo> catalog, Action<string> log = null)
        {
            _catalog = catalog ?? new List<WeaponInfo>();
            _log = log;
            WeaponInfo first = _catalog.FirstOrDefault();
            Family = first != null ? first.Family : Families[0];
            Rank = first != null ? first.Rank : 1;
        }

        /// <summary>The picked weapon, null when the catalog does not hold it.</summary>
        internal WeaponInfo Current => Find(Family, Rank);

        internal List<WeaponInfo> InFamily(string family) => _catalog.Where(w => w.Family == family).OrderBy(w => w.Rank).ToList();

        internal WeaponInfo Find(string family, int rank) => _catalog.FirstOrDefault(w => w.Family == family && w.Rank == rank);

        /// <summary>Picks a weapon. True when the pick changed.</summary>
        internal bool Set(string family, int rank)
        {
            if (Find(family, rank) == null)
            {
                Log("WeaponSelection: " + family + " V" + rank + " is not in the catalog - pick stays " + Family + " V" + Rank);
                return false;
            }
            if (family == Family && rank == Rank) return false;
            Family = family;
            Rank = rank;
            Log("WeaponSelection: " + Current);
            Action h = Changed;
            if (h != null) h();
            return true;
        }

        /// <summary>Another family, at the same rank when it has one, else at its lowest.</summary>
        internal bool SetFamily(string family)
        {
            List<WeaponInfo> inFamily = InFamily(family);
            if (inFamily.Count == 0) return Set(family, Rank);
            return Set(family, inFamily.Any(w => w.Rank == Rank) ? Rank : inFamily[0].Rank);
        }

        internal bool SetRank(int rank) => Set(Family, rank);

        private void Log(string s)
        {
            if (_log != null) _log(s);
        }

        public override string ToString()
        {
            return "WeaponSelection(" + Family + " V" + Rank + ", " + _catalog.Count + " weapon(s))";
        }
    }
}
