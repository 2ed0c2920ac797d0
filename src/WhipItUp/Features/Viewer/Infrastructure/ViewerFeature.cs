/*
 * Adds and removes the weapon tabs as the hub starts and stops this part. It has no register-once
 * flag, so each Start adds the tabs again and each Stop removes them. Running follows what HubTabs
 * reports: a failed add leaves it false, and a failed removal leaves it true.
 */
using FensaroCore.Common;
using FensaroCore.Core;
using WhipItUp.Ui;

namespace WhipItUp.Features.Viewer.Infrastructure
{
    /// <summary>
    /// The item viewer's weapon tabs: starting the feature adds them, stopping
    /// it removes them - the weapons themselves stay in the game.
    /// </summary>
    internal sealed class ViewerFeature : IFeature
    {
        internal const string FeatureId = "viewer";

        /// <summary>Whether the tabs are currently added.</summary>
        internal static bool Running { get; private set; }

        public string Id => FeatureId;
        public bool IsEnabled() => ModSettings.ViewerShown;

        public bool Start()
        {
            Running = HubTabs.AddWeaponTabs();
            ModLog.Verbose($"ViewerFeature: started {Running}");
            return Running;
        }

        public bool Stop()
        {
            bool removed = HubTabs.RemoveWeaponTabs();
            Running = !removed;
            ModLog.Verbose($"ViewerFeature: stopped {removed}");
            return removed;
        }
    }
}
