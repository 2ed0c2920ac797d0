/*
 * Makes the config file's values the server's. Every accepted value is remembered; a change that
 * arrives on a peer that is neither the server nor an admin (from the file on disk or from a menu)
 * is put back to the remembered value and logged. On the server and for admins a change stands.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using FensaroCore.Common;

namespace WhipItUp.Configuration
{
    internal static class ModSync
    {
        private static readonly Dictionary<ConfigDefinition, object> Accepted = new Dictionary<ConfigDefinition, object>();
        private static bool _puttingBack;

        /// <summary>Call after the entries are bound: their values now are the accepted ones.</summary>
        internal static bool ShareAdminOnly(ConfigFile config)
        {
            Accepted.Clear();
            foreach (ConfigDefinition d in config.Keys) Accepted[d] = config[d].BoxedValue;
            config.SettingChanged += OnChanged;
            ModLog.Verbose("ModSync: " + Accepted.Count + " setting(s) shared by the server, changed by admins only");
            return Accepted.Count == config.Count;
        }

        private static void OnChanged(object sender, SettingChangedEventArgs e)
        {
            if (_puttingBack) return;
            ConfigEntryBase entry = e.ChangedSetting;
            object was;
            if (!Accepted.TryGetValue(entry.Definition, out was) || MayChange())
            {
                Accepted[entry.Definition] = entry.BoxedValue;
                return;
            }
            ModLog.Warn("ModSync: [" + entry.Definition.Section + "] " + entry.Definition.Key + " = " + entry.BoxedValue +
                " refused - only the server or an admin may change it; put back to " + was);
            _puttingBack = true;
            try { entry.BoxedValue = was; }
            finally { _puttingBack = false; }
        }

        // No network (main menu, single player) counts as the server.
        private static bool MayChange()
        {
            ZNet net = ZNet.instance;
            return net == null || net.IsServer() || net.LocalPlayerIsAdminOrHost();
        }
    }
}
