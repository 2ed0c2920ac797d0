/*
 * Switches the paddle part on and off for the hub. The first Start registers the paddle items from
 * Plugin.Bundle; the static _registered flag, shared by every instance, stops that from happening
 * twice. Later Starts only set Running, and Stop always reports success.
 */
using FensaroCore.Common;
using FensaroCore.Core;
using WhipItUp.Weapons;

namespace WhipItUp.Features.Paddle.Infrastructure
{
    /// <summary>
    /// The paddle items, <c>paddle</c> in the hub. They are registered once and
    /// kept: stopping only clears <see cref="Running"/>, the items stay until
    /// the next game start.
    /// </summary>
    internal sealed class PaddleFeature : IFeature
    {
        internal const string FeatureId = "paddle";

        private static bool _registered;

        /// <summary>Whether the paddles are currently on.</summary>
        internal static bool Running { get; private set; }

        public string Id => FeatureId;
        public bool IsEnabled() => ModSettings.PaddleOn;

        public bool Start()
        {
            if (!_registered)
            {
                new PaddleItems().Register(Plugin.Bundle,
                    action => ModSettings.PaddleAlignmentChanged += action);
                _registered = true;
            }
            Running = true;
            ModLog.Verbose($"PaddleFeature: started (running {Running})");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose($"PaddleFeature: stopped (running {Running}; items stay until the next game start)");
            return !Running;
        }
    }
}
