using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FensaroCore.Common;
using FensaroCore.Config;
using UnityEngine;

namespace FensaroCore.Features.Hub.Contracts
{
    /// <summary>
    /// One tab of a mod in the hub window. Its page is built from the factory each time the tab
    /// is shown.
    /// </summary>
    internal sealed class KyTab
    {
        internal string Mod;
        internal string Id;
        internal string Title;
        internal Func<KyPage> Build;
        internal int Order;
        internal int Spacing;

        public override string ToString()
        {
            return Mod + "/" + Id + " '" + Title + "' (order " + Order + ")";
        }
    }

    /// <summary>
    /// The hub: the FENSARO mods register their title and tabs here, and the hub window (F6)
    /// shows them.
    /// </summary>
    internal static class KyHub
    {
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
        private static readonly List<KyTab> Tabs = new List<KyTab>();

        /// <summary>
        /// Raised when a title or a tab is added or removed, so an open window can redraw.
        /// </summary>
        internal static event Action Changed;

        /// <summary>
        /// The mods in the order they registered, each with its title.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> Mods
        {
            get { return Titles.ToArray(); }
        }

        /// <summary>
        /// The tabs of a mod in their order (ties keep the order they were added in).
        /// </summary>
        internal static List<KyTab> TabsOf(string mod)
        {
            return Tabs.Where(t => t.Mod == mod).OrderBy(t => t.Order).ToList();
        }

        internal static bool SetModTitle(string mod, string title, Sprite icon)
        {
            if (String.IsNullOrEmpty(mod)) return false;
            Titles[mod] = String.IsNullOrEmpty(title) ? mod : title;
            ModLog.Verbose("KyHub: mod '" + mod + "' titled '" + Titles[mod] + "'");
            Raise();
            return true;
        }

        /// <summary>
        /// Adds a tab, or replaces the tab of that id. Null when the mod or id is missing.
        /// </summary>
        internal static KyTab AddTab(string mod, string id, string title, Func<KyPage> page, int order)
        {
            return AddPage(mod, id, title, page, order, 0);
        }

        /// <summary>
        /// Adds a page tab with the spacing between its sections, in pixels.
        /// </summary>
        internal static KyTab AddPage(string mod, string id, string title, Func<KyPage> page, int order, int spacing)
        {
            if (String.IsNullOrEmpty(mod) || String.IsNullOrEmpty(id) || page == null) return null;
            if (!Titles.ContainsKey(mod)) Titles[mod] = mod;
            Tabs.RemoveAll(t => t.Mod == mod && t.Id == id);
            KyTab tab = new KyTab { Mod = mod, Id = id, Title = title ?? id, Build = page, Order = order, Spacing = spacing };
            Tabs.Add(tab);
            ModLog.Verbose("KyHub: tab " + tab + " added");
            Raise();
            return tab;
        }

        internal static bool RemoveTab(string mod, string id)
        {
            int n = Tabs.RemoveAll(t => t.Mod == mod && t.Id == id);
            if (n > 0) { ModLog.Verbose("KyHub: tab " + mod + "/" + id + " removed"); Raise(); }
            return n > 0;
        }

        internal static bool HasTab(string mod, string id)
        {
            return Tabs.Any(t => t.Mod == mod && t.Id == id);
        }

        /// <summary>
        /// A page with every entry of the config file, each editable and written back through the
        /// entry.
        /// </summary>
        internal static KyPage ConfigEntries(ConfigFile config)
        {
            return ConfigPage.Build(config);
        }

        private static void Raise()
        {
            Action h = Changed;
            if (h != null) h();
        }
    }
}
