/*
 * Switches the whip part on and off for the hub. The first Start registers the whip items from
 * Plugin.Bundle and loads their animations. A static _registered flag, shared by every instance,
 * keeps that to one time per game start. Later Starts only set Running, and Stop always reports
 * success.
 */
using FensaroCore.Common;
using FensaroCore.Core;
using WhipItUp.Weapons;
using WhipItUp.Ui;

namespace WhipItUp.Features.Whip.Infrastructure
{
    /// <summary>
    /// The whip items (<see cref="WhipItems"/>) and their animations, <c>whip</c>
    /// in the hub. They are registered once and kept: stopping only clears
    /// <see cref="Running"/>, the items stay until the next game start.
    /// </summary>
    internal sealed class WhipFeature : IFeature
    {
        internal const string FeatureId = "whip";

        private static bool _registered;

        /// <summary>Whether the whips are currently on.</summary>
        internal static bool Running { get; private set; }

        public string Id => FeatureId;
        public bool IsEnabled() => ModSettings.WhipOn;

        public bool Start()
        {
            if (!_registered)
            {
                new WhipItems().Register(Plugin.Bundle,
                    action => ModSettings.WhipAlignmentChanged += action);
                WhipAnimations.Load(Plugin.Bundle);
                _registered = true;
            }
            Running = true;
            ModLog.Verbose($"WhipFeature: started (running {Running})");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose($"WhipFeature: stopped (running {Running}; items stay until the next game start)");
            return !Running;
        }
    }
}
