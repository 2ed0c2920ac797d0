/*
 * Starts the mod once in Awake, with logging set up first so every later step can report. It then
 * binds settings, starts the config watcher, registers texts, loads the optional bundle and
 * sounds, applies the Harmony patches and installs the weapons. After that, Update polls the
 * watcher and advances whip animations every frame, and any changed setting makes the installer
 * refresh. OnDestroy undoes this: it unsubscribes, uninstalls and disposes the watcher. Instance
 * and Bundle are static so other code can reach them.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Bootstrap;
using WhipItUp.Core;
using WhipItUp.Sounds;
using WhipItUp.Ui;
using WhipItUp.Weapons;

namespace WhipItUp;

[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.velvemex.FensaroCore", "1.1.1")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "com.velvemex.WhipItUp";
    public const string ModName = "WhipItUp";
    public const string ModVersion = "2.0.1";

    public const string BundleName = "whipitup";

    internal static Plugin Instance;
    internal static AssetBundle Bundle;

    private ConfigReloader _cfgWatcher;
    private ModInstaller _installer;

    private void Awake()
    {
        Instance = this;
        // The debug check is a lambda evaluated on each call, so it is null-guarded before
        // ModSettings.Bind runs and follows later changes to DebugLog.
        ModLog.Init(Logger, ModName, () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value);
        // State the loaded version and the dll build date right away.
        ModLog.Info(ModName + " " + ModVersion + " loaded (dll built " +
            System.IO.File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString(
                "yyyy-MM-dd HH:mm:ss") + ")");

        // Config, its reload watcher and the localisation.
        ModSettings.Bind(Config);
        _cfgWatcher = new ConfigReloader(Config);
        Loc.Register(WeaponNames.MergeInto(UiText.En));
        // The bundle is optional: the mod's behaviour works without it.
        Bundle = LoadBundle();
        // Load runs even when no bundle was found, so it is handed null in that case.
        WeaponSounds.Load(Bundle);

        // The Harmony patch registrations.
        PatchInstaller.Apply(ModGuid, Assembly.GetExecutingAssembly());

        // The weapon installer; a failure is reported, the mod keeps loading.
        _installer = new ModInstaller(Config);
        // The result only feeds the log line below, and a false result does not stop loading.
        bool ins = _installer.Install();
        // A changed setting refreshes the installer.
        Config.SettingChanged += OnSettingChanged;
        ModLog.Verbose("Plugin: Awake finished (architecture " + Architecture.Tag + ", installer " + (ins ? "ok" : "had failures") +
                       "; paddle " + ModSettings.PaddleOn + ", flogger " + ModSettings.FloggerOn +
                       ", whip " + ModSettings.WhipOn + ", viewer " + ModSettings.ViewerOn + ")");
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        ModLog.Verbose("Plugin: config [" + e.ChangedSetting.Definition.Section + "] " +
                       e.ChangedSetting.Definition.Key + " changed - refreshing the features");
        // Every changed entry triggers a full Refresh, whatever its section or key.
        _installer?.Refresh();
    }

    /// <summary>The AssetBundle: from the DLL resource, falling back to the filesystem.</summary>
    private static AssetBundle LoadBundle()
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        foreach (string res in asm.GetManifestResourceNames())
        {
            // Accepts the bare name or any resource ending in ".whipitup", such as
            // "WhipItUp.Assets.whipitup", and skips all others.
            if (res != BundleName && !res.EndsWith("." + BundleName)) continue;
            using (Stream s = asm.GetManifestResourceStream(res))
            {
                // Copy the resource into a byte[] for LoadFromMemory.
                using (var ms = new MemoryStream())
                {
                    // A null stream leaves ms empty, so LoadFromMemory is then handed an empty
                    // array.
                    s?.CopyTo(ms);
                    AssetBundle b = AssetBundle.LoadFromMemory(ms.ToArray());
                    if (b != null)
                    {
                        ModLog.Verbose("Plugin: bundle '" + BundleName + "' loaded from the DLL (" +
                                       b.GetAllAssetNames().Length + " asset(s))");
                        // The first embedded match that loads wins, while a failed match logs a
                        // warning and the loop moves on to the next one.
                        return b;
                    }
                    ModLog.Warn("Plugin: the embedded bundle '" + res + "' could not be loaded");
                }
            }
        }
        // The fallback is a file named exactly BundleName beside the DLL. If the directory is
        // null, it becomes the relative path "whipitup".
        string path = Path.Combine(Path.GetDirectoryName(asm.Location) ?? "", BundleName);
        if (!File.Exists(path))
        {
            ModLog.Verbose("Plugin: no bundle '" + BundleName + "' (not embedded, not at " + path +
                           ") - fine until the mod has assets");
            return null;
        }
        AssetBundle fb = AssetBundle.LoadFromFile(path);
        if (fb == null)
        {
            ModLog.Warn("Plugin: bundle file " + path + " could not be loaded");
            // fb is null here, so callers see null both for a missing file and for one that failed
            // to load.
            return fb;
        }
        ModLog.Verbose("Plugin: bundle loaded from " + path);
        return fb;
    }

    private void Update()
    {
        // Polls the config file for changes.
        _cfgWatcher?.Tick();

        // Advances the whip animations every frame.
        WhipAnimations.Tick();
    }

    private void OnDestroy()
    {
        // Unsubscribing first stops a setting change during teardown from refreshing an installer
        // that is being uninstalled.
        Config.SettingChanged -= OnSettingChanged;
        if (_installer != null)
        {
            _installer.Uninstall();
            _installer = null;
        }
        _cfgWatcher?.Dispose();
        // Nulling both fields turns the null-conditional calls in Update and OnSettingChanged into
        // no-ops if they run after teardown.
        _cfgWatcher = null;
        ModLog.Verbose("Plugin: destroyed");
    }
}
