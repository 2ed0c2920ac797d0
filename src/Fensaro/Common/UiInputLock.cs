using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FensaroCore.Common
{
    /// <summary>
    /// Keeps the player still while windows of a mod are open.
    /// </summary>
    internal static class UiInputLock
    {
        internal static int Count { get { return Holders.Count; } }
        private static readonly HashSet<string> Holders = new HashSet<string>();
        private static Harmony _harmony;
        private static int _patched;

        /// <summary>
        /// Patches the game once to respect the lock. Any later call is a no op.
        /// </summary>
        internal static bool Install(string modGuid)
        {
            if (_harmony != null) return _patched > 0;
            try
            {
                _harmony = new Harmony(modGuid + ".uilock");
                MethodInfo visible = AccessTools.Method(typeof(TextInput), "IsVisible");
                if (visible != null)
                {
                    _harmony.Patch(visible, postfix: new HarmonyMethod(typeof(UiInputLock), "VisiblePostfix"));
                    _patched++;
                }
                else FensaroCore.Ui.UiLog.Warn("UiInputLock: TextInput.IsVisible not found - the player can still move while a menu is open");

                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ZInput)))   // Every overload.
                    if (m.Name == "GetMouseScrollWheel" && m.ReturnType == typeof(float) && !m.IsGenericMethod)
                    {
                        _harmony.Patch(m, postfix: new HarmonyMethod(typeof(UiInputLock), "ScrollPostfix"));
                        _patched++;
                    }
                FensaroCore.Ui.UiLog.Verbose("UiInputLock: " + _patched + " game method(s) patched (TextInput.IsVisible + ZInput.GetMouseScrollWheel)");
            }
            catch (HarmonyException ex) { FensaroCore.Ui.UiLog.Warn("UiInputLock: patching failed: " + ex.Message); }
            catch (Exception ex) { FensaroCore.Ui.UiLog.Warn("UiInputLock: install failed: " + ex.Message); }
            return _patched > 0;
        }

        /// <summary>
        /// Asks to hold the player still. who names the menu, so releasing is explicit.
        /// </summary>
        internal static bool Hold(string who)
        {
            Holders.Add(who);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            FensaroCore.Ui.UiLog.Verbose("UiInputLock: held by '" + who + "' (" + Holders.Count + " holder(s))");
            return Holders.Contains(who);   // True when this holder is counted now.
        }

        /// <summary>
        /// Releases the hold of a menu.
        /// </summary>
        internal static bool Release(string who)
        {
            int before = Holders.Count;
            Holders.Remove(who);
            if (before != Holders.Count) FensaroCore.Ui.UiLog.Verbose("UiInputLock: released by '" + who + "' (" + Holders.Count + " holder(s) left)");
            return !Holders.Contains(who);   // True when no holder by this name is left.
        }

        // Reports TextInput as visible while a menu holds the lock, so the game treats input as taken.
        private static void VisiblePostfix(ref bool __result)
        {
            if (Holders.Count > 0) __result = true;
        }

        // Zeroes the mouse scroll wheel while a menu holds the lock.
        private static void ScrollPostfix(ref float __result)
        {
            if (Holders.Count > 0) __result = 0f;
        }
    }
}
