/*
 * Switches the whip skill part on and off for the hub. The first Start calls WhipSkill.Register,
 * and the static _registered flag stops later Starts from registering it again, so they only set
 * Running. Stop always returns true and leaves the skill registered.
 */
using FensaroCore.Common;
using FensaroCore.Core;
using WhipItUp.Weapons;

namespace WhipItUp.Features.Skill.Infrastructure
{
    /// <summary>
    /// The whip skill, <c>skill</c> in the hub. It is registered once and kept:
    /// stopping only clears <see cref="Running"/>, the skill stays until the
    /// next game start.
    /// </summary>
    internal sealed class SkillFeature : IFeature
    {
        internal const string FeatureId = "skill";

        /// <summary>
        /// Static, so it outlives any one feature instance until the game restarts.
        /// </summary>
        private static bool _registered;

        /// <summary>Whether the skill is currently on.</summary>
        internal static bool Running { get; private set; }

        public string Id => FeatureId;
        public bool IsEnabled() => ModSettings.SkillOn;

        public bool Start()
        {
            if (!_registered)
            {
                WhipSkill.Register();
                _registered = true;
            }
            Running = true;
            ModLog.Verbose($"SkillFeature: started (running {Running})");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose($"SkillFeature: stopped (running {Running}; the skill stays until the next game start)");
            return !Running;
        }
    }
}
