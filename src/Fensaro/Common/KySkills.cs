using System;
using UnityEngine;

namespace FensaroCore.Common
{
    /// <summary>
    /// Skills of the FENSARO mods, kept by the game's skill list.
    /// </summary>
    internal static class KySkills
    {
        /// <summary>
        /// Registers a skill and returns its type. Throws ArgumentException when the game refuses it.
        /// </summary>
        internal static Skills.SkillType Add(string identifier, string name, string description, Sprite icon)
        {
            if (String.IsNullOrEmpty(identifier) || String.IsNullOrEmpty(name)) throw new ArgumentException("a skill needs an identifier and a name");
            Skills.SkillType type = (Skills.SkillType)Math.Abs(identifier.GetStableHashCode());
            Skills.SkillDef def = Skills.GetCustomSkill(type);
            if (def == null)
            {
                def = new Skills.SkillDef { m_skill = type, m_description = description, m_icon = icon, m_increseStep = 1f };
                if (!Skills.AddCustomSkill(def, name)) throw new ArgumentException("the game refused the skill '" + name + "'");
            }
            ModLog.Verbose("KySkills: '" + name + "' is skill type " + (int)type);
            return type;
        }

        /// <summary>
        /// Sets the icon of a registered skill. False when the skill is not known.
        /// </summary>
        internal static bool SetIcon(Skills.SkillType type, Sprite icon)
        {
            Skills.SkillDef def = Skills.GetCustomSkill(type);
            if (def == null || icon == null) return false;
            def.m_icon = icon;
            return true;
        }
    }
}
