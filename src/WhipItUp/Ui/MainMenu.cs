using System;
using Fensaro.Common;
using Fensaro.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace WhipItUp.Ui;

/// <summary>
/// Owns the mod's menu window: opens it on the menu key, closes it on the key, Escape or its X, and holds an input lock while it is open.
/// </summary>
internal static class MainMenu
{
    /// <summary>Lock name while the window is open.</summary>
    private const string LockName = "WhipItUp.MainMenu";
    private static VisualElement _window;

    /// <summary>True while the window is on screen.</summary>
    internal static bool IsOpen => _window != null;

    /// <summary>Polled once per frame: handles the menu key and Escape; returns whether the window is open afterwards.</summary>
    internal static bool Tick()
    {
        var key = ModSettings.MenuKey != null ? ModSettings.MenuKey.Value : KeyCode.None;
        if (!IsOpen)
        {
            if (key == KeyCode.None || !ZInput.GetKeyDown(key)) { return IsOpen; }
            if (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || Menu.IsVisible())
            {
                ModLog.Verbose("MainMenu: key pressed while chat / console / game menu is open - not opened");
                return IsOpen;
            }
            Open();
            return IsOpen;
        }
        if (ZInput.GetKeyDown(key) || ZInput.GetKeyDown(KeyCode.Escape)) { Close("key"); }
        return IsOpen;
    }

    /// <summary>Builds the window from the live catalogue and attaches it under the UI root.</summary>
    private static void Open()
    {
        var root = UiKit.Root;
        if (root == null) { ModLog.Warn("MainMenu: UI Toolkit is not available, the menu cannot open"); return; }
        var weapons = WeaponCatalog.Build(k => Loc.T(k),
            (System.Action<string>)(s => ModLog.Verbose(s)),
            (Func<string, int, WeaponStats>)WeaponStatsReader.Read);
        var viewer = ModSettings.Viewer();
        _window = MainMenuView.Build(k => Loc.T(k), weapons,
            (System.Action)(() => Close("X")), // X only: clicking elsewhere doesn't close it
            0, 0f,
            () => WeaponViewerScene.Make(viewer),
            viewer);
        root.Add(_window);
        UiInputLock.Hold(LockName);
        ModLog.Verbose("MainMenu: opened with " + weapons.Count + " weapon(s)");
    }

    /// <summary>Detaches the window and releases its lock - safe to call when already closed.</summary>
    private static void Close(string why)
    {
        if (_window != null) { _window.RemoveFromHierarchy(); }
        _window = null;
        UiInputLock.Release(LockName);
        ModLog.Verbose("MainMenu: closed (" + why + ")");
    }
}
