/*
 * Builds the mod's features in a fixed order and keeps them matched to the settings. Install
 * registers the mod's hub page and starts every feature whose IsEnabled() is true, Refresh starts
 * or stops each one to match, and Uninstall stops the running ones in reverse order and takes the
 * page down. A feature that throws is logged and counted
 * as a failure; the others still run.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FensaroCore.Common;
using FensaroCore.Core;
using WhipItUp.Features.Flogger.Infrastructure;
using WhipItUp.Features.Paddle.Infrastructure;
using WhipItUp.Features.Skill.Infrastructure;
using WhipItUp.Features.Viewer.Infrastructure;
using WhipItUp.Features.Whip.Infrastructure;
using WhipItUp.Ui;

namespace WhipItUp.Bootstrap
{
    internal sealed class ModInstaller
    {
        /// <summary>The installer that ran Install last, null after Uninstall.</summary>
        internal static ModInstaller Current { get; private set; }

        private readonly ConfigFile _config;

        internal FeatureSet Features { get; }

        internal ModInstaller(ConfigFile config)
        {
            _config = config;
            // The skill comes first: the flogger and whip items train it.
            Features = new FeatureSet(new IFeature[]
            {
                new SkillFeature(), new PaddleFeature(), new FloggerFeature(), new WhipFeature(), new ViewerFeature(),
            });
        }

        internal bool Install()
        {
            Current = this;
            bool ok = HubTabs.RegisterModPage(_config);
            foreach (IFeature f in Features.All)
                if (Wanted(f)) ok &= Features.Start(f);
            ModLog.Verbose("ModInstaller: installed, running [" + string.Join(", ", Features.Running) + "]" + (ok ? "" : " - some steps failed"));
            return ok;
        }

        internal bool Refresh()
        {
            bool ok = true;
            foreach (IFeature f in Features.All)
            {
                bool want = Wanted(f);
                if (want && !Features.IsRunning(f.Id)) ok &= Features.Start(f);
                else if (!want && Features.IsRunning(f.Id)) ok &= Features.Stop(f);
            }
            ModLog.Verbose("ModInstaller: refreshed, running [" + string.Join(", ", Features.Running) + "]");
            return ok;
        }

        internal bool Uninstall()
        {
            bool ok = true;
            for (int i = Features.All.Count - 1; i >= 0; i--)
                if (Features.IsRunning(Features.All[i].Id)) ok &= Features.Stop(Features.All[i]);
            ok &= HubTabs.UnregisterModPage();
            if (Current == this) Current = null;
            ModLog.Verbose("ModInstaller: uninstalled (" + (ok ? "clean" : "some steps failed") + ")");
            return ok;
        }

        private static bool Wanted(IFeature f)
        {
            try { return f.IsEnabled(); }
            catch (Exception e) { ModLog.Error("ModInstaller: " + f.Id + ".IsEnabled failed: " + e.Message); return false; }
        }
    }

    /// <summary>The features in their order, and which of them run.</summary>
    internal sealed class FeatureSet
    {
        private readonly HashSet<string> _running = new HashSet<string>();

        internal FeatureSet(IList<IFeature> all) { All = all; }

        internal IList<IFeature> All { get; }

        internal IEnumerable<string> Running
        {
            get { foreach (IFeature f in All) if (_running.Contains(f.Id)) yield return f.Id; }
        }

        internal bool IsRunning(string id) => id != null && _running.Contains(id);

        internal bool Start(IFeature f)
        {
            try
            {
                if (!f.Start()) { ModLog.Warn("ModInstaller: " + f.Id + " did not start"); return false; }
                _running.Add(f.Id);
                return true;
            }
            catch (Exception e) { ModLog.Error("ModInstaller: " + f.Id + " failed to start: " + e); return false; }
        }

        internal bool Stop(IFeature f)
        {
            try
            {
                if (!f.Stop()) { ModLog.Warn("ModInstaller: " + f.Id + " did not stop"); return false; }
                _running.Remove(f.Id);
                return true;
            }
            catch (Exception e) { ModLog.Error("ModInstaller: " + f.Id + " failed to stop: " + e); return false; }
        }
    }
}
