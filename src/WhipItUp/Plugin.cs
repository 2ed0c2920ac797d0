/*
 * Boots the add-on once in Awake, in a fixed order: logging is wired up first so every later step
 * can report, then settings are bound and shared, texts registered, the asset bundle loaded and
 * handed to the sound loader, patches applied and the installer run. Only after that is the
 * settings-change hook attached. Update ticks the config watcher and the animations every frame.
 * OnDestroy unhooks the event, then tears down the installer and the watcher. The instance and
 * bundle are kept in static fields so other code can reach them.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using FensaroCore.Common;
using WhipItUp.Bootstrap;
using WhipItUp.Configuration;
using WhipItUp.Core;
using WhipItUp.Sounds;
using WhipItUp.Ui;
using WhipItUp.Weapons;

namespace WhipItUp
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.velvemex.FensaroCore", "1.2.1")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.velvemex.WhipItUp";
        public const string ModName = "WhipItUp";
        public const string ModVersion = "2.0.3";
        public const string BundleName = "whipitup";

        internal static Plugin Instance;
        /// <summary>
        /// Stays null when no bundle is embedded or found next to the DLL, or when the loose file
        /// fails to load; WeaponSounds.Load receives it unchanged.
        /// </summary>
        internal static AssetBundle Bundle; // null until the mod has assets

        private ConfigReloader _cfgWatcher;
        private ModInstaller _installer;

        private void Awake()
        {
            Instance = this;
            // The delegate checks DebugLog for null because logging starts before ModSettings.Bind
            // has created that entry.
            ModLog.Init(Logger, ModName, delegate { return ModSettings.DebugLog != null && ModSettings.DebugLog.Value; });
            ModLog.Info(ModName + " " + ModVersion + " loaded (dll built " + File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm:ss") + ")");
            RuleLog.Sink = ModLog.Verbose;
            RuleLog.DebugOn = delegate { return ModSettings.DebugLog != null && ModSettings.DebugLog.Value; };

            // Must run before the installer and the closing Verbose summary, which read
            // ModSettings values.
            ModSettings.Bind(Config);
            ModSync.ShareAdminOnly(Config);
            _cfgWatcher = new ConfigReloader(Config);
            Loc.Register(WeaponNames.MergeInto(UiText.En));

            Bundle = LoadBundle();
            WeaponSounds.Load(Bundle);

            PatchInstaller.Apply(ModGuid, Assembly.GetExecutingAssembly());
            _installer = new ModInstaller(Config);
            // A false result is only written into the log, and startup carries on.
            bool clean = _installer.Install();
            // Hooked only after Install, so Refresh never runs on an installer that has not
            // installed yet.
            Config.SettingChanged += OnSettingChanged;
            ModLog.Verbose("Plugin: Awake finished (architecture " + Architecture.Tag + ", installer " + (clean ? "ok" : "had failures") + "; paddle " + ModSettings.PaddleOn + ", flogger " + ModSettings.FloggerOn + ", whip " + ModSettings.WhipOn
                + ", viewer " + ModSettings.ViewerOn + ")");
        }

        private void OnSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs e)
        {
            ModLog.Verbose("Plugin: config [" + e.ChangedSetting.Definition.Section + "] " + e.ChangedSetting.Definition.Key + " changed - refreshing the features");
            if (_installer != null) _installer.Refresh();
        }

        // ------------------------------------------------------------------ asset bundle
        private static AssetBundle LoadBundle()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames())
            {
                // Takes the exact name or any name ending in ".whipitup", such as
                // "WhipItUp.Assets.whipitup". The first match that loads is returned, and a failed
                // one falls through to the next match.
                if (res != BundleName && !res.EndsWith("." + BundleName)) continue;
                using (Stream s = asm.GetManifestResourceStream(res))
                using (MemoryStream ms = new MemoryStream())
                {
                    // A null stream leaves ms empty, so LoadFromMemory gets an empty array.
                    if (s != null) s.CopyTo(ms);
                    AssetBundle b = AssetBundle.LoadFromMemory(ms.ToArray());
                    if (b != null) { ModLog.Verbose("Plugin: bundle '" + BundleName + "' loaded from the DLL (" + b.GetAllAssetNames().Length + " asset(s))"); return b; }
                    ModLog.Warn("Plugin: the embedded bundle '" + res + "' could not be loaded");
                }
            }
            // If GetDirectoryName returns null, the path falls back to a bare file name resolved
            // against the working directory.
            string path = Path.Combine(Path.GetDirectoryName(asm.Location) ?? "", BundleName); // loose (dev)
            if (!File.Exists(path)) { ModLog.Verbose("Plugin: no bundle '" + BundleName + "' (not embedded, not at " + path + ") - fine until the mod has assets"); return null; }
            AssetBundle b2 = AssetBundle.LoadFromFile(path);
            // A file that fails to load returns null, the same result as having no bundle.
            if (b2 == null) { ModLog.Warn("Plugin: bundle file " + path + " could not be loaded"); return b2; }
            ModLog.Verbose("Plugin: bundle loaded from " + path);
            return b2;
        }

        private void Update()
        {
            if (RuleLog.IsOn()) ModLog.Every("Plugin.Update", 2.0, "Plugin.Update(): watcher " + (_cfgWatcher != null));
            if (_cfgWatcher != null) _cfgWatcher.Tick();
            WhipAnimations.Tick();
        }

        private void OnDestroy()
        {
            // Unhooked first, so settings changes made during Uninstall cannot call Refresh on an
            // installer that is being torn down.
            Config.SettingChanged -= OnSettingChanged;
            if (_installer != null) { _installer.Uninstall(); _installer = null; }
            if (_cfgWatcher != null) { _cfgWatcher.Dispose(); _cfgWatcher = null; }
            // Both flags always print True, because each field was just set to null or already
            // was.
            ModLog.Verbose("Plugin: destroyed (installer gone " + (_installer == null) + ", watcher gone " + (_cfgWatcher == null) + ")");
        }
    }
}
