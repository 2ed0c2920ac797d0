using System;

namespace WhipItUp.Ui
{
    /// <summary>
    /// Whether the whip's view shows it coiled or straight.
    /// </summary>
    /// <remarks>
    /// The one place that knows which weapon family has the switch and what key its button
    /// shows: a coiled view offers to switch to the straight one, a straight view to coil it.
    /// The View's own button is built from <see cref="ButtonKey"/>, the view reads
    /// <see cref="ShowsCoiled"/> to decide what to show.
    /// </remarks>
    internal sealed class ViewerPose
    {
        /// <summary>The weapon family that HAS the switch, <see cref="WeaponSelection.Families"/>.</summary>
        internal const string SwitchFamily = "Whip";

        /// <summary>'Show it straight' - the button key on a coiled view.</summary>
        internal const string StraightKey = "whipitup_viewer_straight";

        /// <summary>'Show it coiled' - the button key on a straight view.</summary>
        internal const string CoiledKey = "whipitup_viewer_coiled";

        /// <summary>
        /// What the whip's view is the first time it opens: coiled.
        /// </summary>
        private const bool DefaultCoiled = true;

        private readonly Action<string> _log;
        private bool _coiled = DefaultCoiled;

        /// <summary>The kept choice starts at <see cref="DefaultCoiled"/>.</summary>
        internal ViewerPose(Action<string> log = null)
        {
            _log = log;
        }

        /// <summary>Whether the switch is on coiled right now, whatever family is shown.</summary>
        internal bool Coiled => _coiled;

        /// <summary>Whether this family has the switch.</summary>
        internal static bool HasSwitch(string family)
        {
            return string.Equals(family, SwitchFamily, StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether THIS family's own view shows the coil: the switch family with the switch on.
        /// Every other family is shown as it is, whatever the switch says.
        /// </summary>
        internal bool ShowsCoiled(string family)
        {
            return HasSwitch(family) && _coiled;
        }

        /// <summary>
        /// The key for the switch button: the coiled view offers to switch to the straight one,
        /// the straight view to coil it.
        /// </summary>
        internal string ButtonKey
        {
            get { return _coiled ? StraightKey : CoiledKey; }
        }

        /// <summary>Switches to the other view. Returns true - the shape always changes.</summary>
        internal bool Toggle()
        {
            bool was = _coiled;
            _coiled = !_coiled;
            if (_log != null)
            {
                _log("ViewerPose: " + (was ? "coiled" : "straight") + " -> "
                     + (_coiled ? "coiled" : "straight") + " (switch button, default coiled)");
            }

            return _coiled != was;
        }

        public override string ToString()
        {
            return _coiled ? "coiled" : "straight";
        }
    }
}
