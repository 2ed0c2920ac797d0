using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FensaroCore.Common;
using FensaroCore.Features.Hub.Contracts;
using FensaroCore.Ui;
using UnityEngine.UIElements;

namespace FensaroCore.Config
{
    /// <summary>
    /// The settings page of a mod: one section per config section, every entry with its
    /// description. A yes/no or listed entry is a choice, any other a text field; a change is
    /// written back through the entry, so the file and the mod's handlers see it.
    /// </summary>
    internal static class ConfigPage
    {
        internal static KyPage Build(ConfigFile config)
        {
            KyPage page = new KyPage();
            if (config == null) return page;
            foreach (var group in config.Keys.Select(k => config[k]).GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                KySection s = page.Section(group.Key);
                foreach (ConfigEntryBase entry in group)
                {
                    IList<string> listed = Listed(entry);
                    if (listed != null)
                        s.Choice(entry.Definition.Key, listed.Select(v => new KyChoice(v, v)).ToList(), entry.GetSerializedValue(), v => Write(entry, v));
                    else
                        s.Hosted(() => UiControls.Row(entry.Definition.Key, UiControls.TextField(entry.GetSerializedValue(), 64, v => Write(entry, v))));
                    if (!String.IsNullOrEmpty(entry.Description.Description)) s.Note(entry.Description.Description);
                }
                page.State += group.Key + "|";
            }
            return page;
        }

        private static IList<string> Listed(ConfigEntryBase e)
        {
            if (e.SettingType == typeof(bool)) return new[] { "true", "false" };
            if (e.SettingType.IsEnum) return Enum.GetNames(e.SettingType);
            return null;
        }

        private static void Write(ConfigEntryBase entry, string value)
        {
            entry.SetSerializedValue(value);
            ModLog.Verbose("ConfigPage: [" + entry.Definition.Section + "] " + entry.Definition.Key + " = " + entry.GetSerializedValue());
        }
    }
}
