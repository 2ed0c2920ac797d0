/*
 * Registers and removes this mod's hub tabs and keeps the player's last weapon pick across tab
 * rebuilds. The settings tab is registered on its own, while the viewer and details tabs are added
 * and removed as a pair. Full teardown removes the weapon tabs first and the settings tab last.
 * Every page build calls NewSelection, which seeds a fresh selection from the static pick and
 * copies each later change back into it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FensaroCore.Common;
using FensaroCore.Config;
using FensaroCore.Features.Hub.Contracts;
using UnityEngine.UIElements;
using WhipItUp.Core;

namespace WhipItUp.Ui
{
    /// <summary>
    /// Our hub presence.
    ///
    ///   * Title + Settings pages (always on).
    ///   * A Viewer page and a Details page, each with the family/level pickers at its top
    ///     (KyPage.Choice) over its body. The player's pick survives deleting and recreating
    ///     either tab, because the last pick is kept here rather than in the selection.
    /// </summary>
    internal static class HubTabs
    {
        /// <summary>
        /// RemoveTab and HasTab look tabs up by these ids, so a tab can only be removed under the
        /// id it was added with.
        /// </summary>
        internal const string ViewerId = "viewer";
        internal const string DetailsId = "details";
        internal const string SettingsId = "settings";

        /// <summary>Last picked level. Survives recreating either tab.</summary>
        private static string _family;
        private static int _rank;

        /// <summary>Title + settings (always on). Returns true when registered.</summary>
        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle(ProjectInfo.Guid, ProjectInfo.Name, null);
            // The settings body is a factory over the config file's entries, so it is built from
            // the config whenever the hub calls it.
            KyTab settings = KyHub.AddTab(ProjectInfo.Guid, SettingsId, Loc.T("whipitup_tab_settings"), () => KyHub.ConfigEntries(config), 10);
            ModLog.Verbose("HubTabs: title + settings tab " + (settings != null ? "registered" : "FAILED"));
            return settings != null;
        }

        /// <summary>Adds the Viewer tab and the Details tab.</summary>
        internal static bool AddWeaponTabs()
        {
            // Each page is passed as a factory method rather than a built page, and both factories
            // start from NewSelection.
            KyTab viewer = KyHub.AddPage(ProjectInfo.Guid, ViewerId, Loc.T("whipitup_tab_viewer"), WeaponKyPages.Viewer, 0, 30);
            KyTab details = KyHub.AddPage(ProjectInfo.Guid, DetailsId, Loc.T("whipitup_tab_details"), WeaponKyPages.Details, 1, 10);
            ModLog.Verbose("HubTabs: weapon tabs registered viewer " + (viewer != null) + ", details " + (details != null));
            return viewer != null && details != null;
        }

        /// <summary>Deletes both weapon-facing tabs (by id), leaving the settings tab alone.</summary>
        internal static bool RemoveWeaponTabs()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("HubTabs.RemoveWeaponTabs(): viewer id " + ViewerId + ", details id " + DetailsId);
            bool a = RemoveTab(ViewerId);
            bool b = RemoveTab(DetailsId);
            // The non-short-circuit & makes both removals run even when the first one fails.
            bool c = a & b;
            if (RuleLog.IsOn()) ModLog.Verbose($"HubTabs.RemoveWeaponTabs: returns {c} (line 46)");
            return c;
        }

        /// <summary>Full teardown: the weapon tabs and then our own.</summary>
        internal static bool UnregisterModPage()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("HubTabs.UnregisterModPage(): settings id " + SettingsId);
            // The result is true only when the viewer, details and settings tabs are all gone.
            bool a = RemoveWeaponTabs();
            bool b = RemoveTab(SettingsId);
            bool c = a & b;
            if (RuleLog.IsOn()) ModLog.Verbose($"HubTabs.UnregisterModPage: returns {c} (line 55)");
            return c;
        }

        private static bool RemoveTab(string id)
        {
            bool removed = KyHub.RemoveTab(ProjectInfo.Guid, id);
            // Success is judged by HasTab afterwards rather than by RemoveTab's answer, so
            // removing a tab that was never registered still counts as success.
            bool stillThere = KyHub.HasTab(ProjectInfo.Guid, id);
            ModLog.Verbose("HubTabs: tab '" + id + "' " + (removed ? "removed" : "was not registered") + (stillThere ? " - STILL THERE" : ""));
            return !stillThere;
        }

        /// <summary>Builds the catalog and one selection over it, starting where the player last left it.</summary>
        internal static WeaponSelection NewSelection()
        {
            // The catalog is rebuilt on every call, reading stats for every level from the
            // ObjectDB and leaving out families that ModSettings turns off.
            List<WeaponInfo> catalog = WeaponCatalog.Build(k => Loc.T(k), s => ModLog.Verbose(s), WeaponStatsReader.Read, ModSettings.FamilyOn);
            WeaponSelection selection = new WeaponSelection(catalog, s => ModLog.Verbose(s));
            // The last pick is restored before the handler below is attached, so this restore is
            // not caught by it.
            if (_family != null) selection.Set(_family, _rank);
            // Later changes are copied into the static fields, which is how the next page build
            // starts on the same weapon.
            selection.Changed += () =>
            {
                _family = selection.Family;
                _rank = selection.Rank;
            };
            if (RuleLog.IsOn()) ModLog.Verbose($"HubTabs.NewSelection: returns {selection} (line 73)");
            return selection;
        }
    }
}
