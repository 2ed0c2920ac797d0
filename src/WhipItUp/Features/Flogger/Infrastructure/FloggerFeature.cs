/*
 * Switches the flogger part on and off for the hub. The first Start registers the flogger item
 * from Plugin.Bundle; the static _registered flag, shared by every instance, stops that from
 * happening twice. Later Starts only set Running, and Stop always reports success.
 */
using FensaroCore.Common;
using FensaroCore.Core;
using WhipItUp.Weapons;

namespace WhipItUp.Features.Flogger.Infrastructure
{
    /// <summary>
    /// The flogger item (<see cref="FloggerItems"/>), <c>flogger</c> in the hub.
    /// It is registered once and kept: stopping only clears
    /// <see cref="Running"/>, the item stays until the next game start.
    /// </summary>
    internal sealed class FloggerFeature : IFeature
    {
        internal const string FeatureId = "flogger";

        private static bool _registered;

        /// <summary>Whether the flogger is currently on.</summary>
        internal static bool Running { get; private set; }

        public string Id => FeatureId;
        public bool IsEnabled() => ModSettings.FloggerOn;

        public bool Start()
        {
            if (!_registered)
            {
                new FloggerItems().Register(Plugin.Bundle,
                    action => ModSettings.FloggerAlignmentChanged += action);
                _registered = true;
            }
            Running = true;
            ModLog.Verbose($"FloggerFeature: started (running {Running})");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose($"FloggerFeature: stopped (running {Running}; items stay until the next game start)");
            return !Running;
        }
    }
}
