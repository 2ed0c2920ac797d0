using Fensaro.Common;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace WhipItUp.Weapons;

/// <summary>
/// The 'Whips' skill - Jotunn handles the registration.
/// </summary>
internal static class WhipSkill
{
    public const string Identifier = "com.kydldev.WhipItUp.Whips";
    /// <summary>The skill's display name.</summary>
    public const string Name = "Whips";

    /// <summary>The registered skill type. 0 means registration didn't happen - consumers fall back to Clubs.</summary>
    public static Skills.SkillType Type { get; private set; }

    /// <summary>Registers the skill. Returns whether a skill type was handed out.</summary>
    public static bool Register()
    {
        try
        {
            _config = new SkillConfig
            {
                Identifier = Identifier,
                Name = Name,
                Description = "Skill with whips and floggers. The higher it is, the harder they hit.",
                IncreaseStep = 1f
            };
            Type = SkillManager.Instance.AddSkill(_config);
            ModLog.Verbose("WhipSkill: '" + Name + "' registered as skill type " + ((int)Type));
        }
        catch (System.ArgumentException e)
        {
            ModLog.Error("WhipSkill: Jotunn refused the skill config (" + e.Message + ") - whips will use Clubs"); Type = 0;
        }
        catch (System.Exception e)
        {
            ModLog.Error("WhipSkill: could not register '" + Name + "' (" + e.Message + ") - whips will use Clubs"); Type = 0;
        }
        return Type != 0;
    }

    /// <summary>Sets the skill's icon from a sprite, unless one is already set and force is off (reported when it can't land, so the log shows which weapon missed).</summary>
    public static bool SetIcon(Sprite icon, string from, bool force)
    {
        if (_config == null || icon == null) { ModLog.Verbose("WhipSkill: icon from " + from + " not set (skill registered " + (_config != null) + ", icon " + (icon != null) + ")"); return _config != null && _config.Icon != null; }
        if (_config.Icon != null && !force) { return _config.Icon != null; }
        _config.Icon = icon;
        ModLog.Verbose("WhipSkill: icon = " + from + (force ? "" : " (placeholder until Whip_V1)"));
        return _config.Icon == icon;
    }

    /// <summary>The skill to attach to the whip and flogger prefabs: the registered one, or the game's Clubs if registration failed.</summary>
    public static Skills.SkillType ForItems => Type == 0 ? Skills.SkillType.Clubs : Type;

    private static SkillConfig _config;
}
