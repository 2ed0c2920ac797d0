using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using Fensaro.Common;
using Fensaro.Ui;
using UnityEngine;
using WhipItUp.Weapons;

namespace WhipItUp;

/// <summary>
/// WhipItUp - entry point. Keep this file for bootstrap; gameplay logic belongs in named classes in their own files.
/// </summary>
[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)] // Minor = a 1.1.0 + 1.1.1 pair stays compatible
public class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "com.velvemex.WhipItUp";
    public const string ModName = "WhipItUp";
    public const string ModVersion = "1.0.1";
    public const string BundleName = "whipitup";

    internal static Plugin Instance;

    /// <summary>The mod's asset bundle (embedded resource, or a "whipitup" file next to the dll). Null when there are
    /// no assets to load.</summary>
    internal static UnityEngine.AssetBundle Bundle;

    /// <summary>Reloads the cfg on its own when it changes on disk.</summary>
    private ConfigReloader _cfgWatcher;

    private void Awake()
    {
        Instance = this;

        // The mod's own log, gated by the DebugLog setting.
        ModLog.Init(Logger, ModName, () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value);
        // The dll's build time relates the log to the exact build.
        ModLog.Info(ModName + " " + ModVersion + " loaded (dll built " + System.IO.File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm:ss") + ")");
        // Shared UI diagnostics go through the same log.
        UiLog.VerboseSink = s => ModLog.Verbose(s);
        UiLog.WarnSink = s => ModLog.Warn(s);
        UiLog.ErrorSink = s => ModLog.Error(s);
        // Menus use the mod's own name.
        UiKit.Owner = ModName;

        ModSettings.Bind(Config);
        // Starts after Bind so the first read matches the file.
        _cfgWatcher = new ConfigReloader(Config);
        Loc.Register(WeaponNames.MergeInto(WhipItUp.Ui.UiText.En));
        Bundle = LoadBundle();
        // The skills exist before the items are registered.
        WhipSkill.Register();
        WhipItUp.Sounds.WeaponSounds.Load(Bundle);
        // Paddle, flogger and whip; each gets a hook onto its alignment event.
        new PaddleItems().Register(Bundle, a => ModSettings.PaddleAlignmentChanged += a);
        new FloggerItems().Register(Bundle, a => ModSettings.FloggerAlignmentChanged += a);
        new WhipItems().Register(Bundle, a => ModSettings.WhipAlignmentChanged += a);
        WhipAnimations.Load(Bundle);
        UiInputLock.Install(ModGuid);
        new Harmony(ModGuid).PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
        ModLog.Verbose("Plugin: Awake finished (Harmony patches applied, menu key " + ModSettings.MenuKey.Value + ")");
    }

    /// <summary>
    /// The mod's asset bundle from whichever source the build offers: an embedded resource or a "whipitup" file next
    /// to the dll. Null when neither exists.
    /// </summary>
    private static AssetBundle LoadBundle()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();

        foreach (var name in asm.GetManifestResourceNames())
        {
            if (name != BundleName && !name.EndsWith(".whipitup"))
                continue;
            using var stream = asm.GetManifestResourceStream(name);
            using var mem = new System.IO.MemoryStream();
            stream?.CopyTo(mem);
            var b = AssetBundle.LoadFromMemory(mem.ToArray());
            if (b != null)
            {
                ModLog.Verbose("Plugin: bundle 'whipitup' loaded from the DLL (" + b.GetAllAssetNames().Length + " asset(s))");
                return b;
            }
            ModLog.Warn("Plugin: the embedded bundle '" + name + "' could not be loaded");
        }

        var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(asm.Location) ?? "", BundleName);
        if (!System.IO.File.Exists(path))
        {
            ModLog.Verbose("Plugin: no bundle 'whipitup' (not embedded, not at " + path + ") - fine until the mod has assets");
            return null;
        }
        var loaded = AssetBundle.LoadFromFile(path);
        if (loaded == null)
        {
            ModLog.Warn("Plugin: bundle file " + path + " could not be loaded");
            return loaded;
        }
        ModLog.Verbose("Plugin: bundle loaded from " + path);
        return loaded;
    }

    // Controls: the menu key opens the mod's menu.
    private void Update()
    {
        _cfgWatcher?.Tick();
        WhipAnimations.Tick();
        if (!ModSettings.On)
            return;
        WhipItUp.Ui.MainMenu.Tick();
    }

    private void OnDestroy()
    {
        _cfgWatcher?.Dispose();
        _cfgWatcher = null;
        ModLog.Verbose("Plugin: destroyed");
    }
}
