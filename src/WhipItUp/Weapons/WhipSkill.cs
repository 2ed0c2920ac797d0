// "Whips" - the skill the whip families train. When it cannot be registered
// the weapons use Clubs instead.
using FensaroCore.Common;
using System;
using System.Linq;
using UnityEngine;

namespace WhipItUp.Weapons
{
    internal static class WhipSkill
    {
        public const string Identifier = "com.velvemex.WhipItUp.Whips";
        public const string Name = "Whips";

        /// <summary>
        /// Becomes true only once KySkills.SetIcon succeeds. A failed attempt leaves it false, so a
        /// later unforced call can still try.
        /// </summary>
        private static bool _iconSet;

        // The registered skill type, 0 when registration failed.
        public static Skills.SkillType Type { get; private set; }

        public static bool Register()
        {
            try
            {
                // The skill is registered without an icon; SetIcon supplies one later from an item
                // icon.
                Type = KySkills.Add(Identifier, Name,
                    "Skill with whips and floggers. The higher it is, the harder they hit.",
                    icon: null);
                ModLog.Verbose("WhipSkill: 'Whips' registered as skill type " +
                    (int)Type);
            }
            catch (ArgumentException e) { ModLog.Error("WhipSkill: KySkills refused the skill (" + e.Message + ") - whips will use Clubs"); Type = 0; }
            catch (Exception e) { ModLog.Error("WhipSkill: could not register 'Whips' (" + e.Message + ") - whips will use Clubs"); Type = 0; }
            // Both catch paths reset Type to 0. A 0 returned by KySkills.Add without throwing also
            // reports failure here and sends ForItems to Clubs.
            return Type != 0;
        }

        // Sets the skill's icon once; a later icon replaces it only when
        // forced.
        public static bool SetIcon(Sprite icon, string from, bool force)
        {
            // A skipped call returns _iconSet, so the caller still sees true when an earlier icon
            // is in place.
            if (Type == 0 || icon == null)
            {
                ModLog.Verbose("WhipSkill: icon from " + from +
                    " not set (skill type " + (int)Type + ", icon " + (icon != null) + ")");
                return _iconSet;
            }

            if (_iconSet && !force)
            {
                ModLog.Verbose("WhipSkill: icon from " + from +
                    " not used, the skill has one already (force " + force +
                    ")");
                return true;
            }

            bool ok = KySkills.SetIcon(Type, icon);
            if (ok) { _iconSet = true; }
            ModLog.Verbose("WhipSkill: icon = " + from +
                (force ? "" : " (placeholder until Whip_V1)") + " -> " + ok);
            return ok;
        }

        // The skill the weapons train: Whips, or Clubs when it could not be
        // registered.
        public static Skills.SkillType ForItems
        {
            get { return Type != 0 ? Type : Skills.SkillType.Clubs; }
        }
    }
}
