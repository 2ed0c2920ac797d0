// The English text of every UI key the menus and tabs ask for. Templates keep their {0} {1}
// places, which Loc.T and the details builder fill in.
using System.Collections.Generic;

namespace WhipItUp.Ui
{
    /// <summary>
    /// Holds data only. Every key shares the whipitup_ prefix, and keys are grouped by what they
    /// label: tab names, menu labels, family names, viewer texts, details groups, attack names, row
    /// labels, hand counts and damage types, followed by three value templates and the
    /// missing-recipe text.
    /// </summary>
    internal static class UiText
    {
        /// <summary>
        /// A collection initializer calls Add for each pair, so a repeated key would throw while
        /// the class initialises, and every later use of the class would then fail as well. Lookups
        /// go through the default comparer, which is case-sensitive. Each of the three templates
        /// takes two arguments: filled with 4 and 10, whipitup_bleed_value reads "4 per second for
        /// 10 s", and whipitup_ingredient_value filled with Wood and 2 reads "Wood (+2 per
        /// upgrade)".
        /// </summary>
        internal static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "whipitup_tab_settings", "Settings" },
            { "whipitup_tab_viewer", "Viewer" },
            { "whipitup_tab_details", "Details" },
            { "whipitup_menu_family", "Family" },
            { "whipitup_menu_weapon", "Level" },
            { "whipitup_family_paddle", "Paddle" },
            { "whipitup_family_flogger", "Flogger" },
            { "whipitup_family_whip", "Whip" },
            { "whipitup_viewer_hint", "Drag to turn, middle-drag to move, wheel to zoom" },
            { "whipitup_viewer_reset", "Reset view" },
            { "whipitup_viewer_coiled", "Coiled" },
            { "whipitup_viewer_straight", "Straight" },
            { "whipitup_viewer_unavailable", "The 3D view is not available for this weapon." },
            { "whipitup_details_quality", "Quality" },
            { "whipitup_details_unavailable", "The stats are shown once a world is loaded." },
            { "whipitup_group_general", "General" },
            { "whipitup_group_attack1", "Attack 1" },
            { "whipitup_group_attack2", "Attack 2" },
            { "whipitup_group_defence", "Defence" },
            { "whipitup_group_durability", "Durability" },
            { "whipitup_group_crafting", "Crafting" },
            { "whipitup_attack2_backhand", "Backhand" },
            { "whipitup_attack2_grab", "Lash grab" },
            { "whipitup_row_family", "Family" },
            { "whipitup_row_rank", "Rank" },
            { "whipitup_row_skill", "Skill" },
            { "whipitup_row_weight", "Weight" },
            { "whipitup_row_hands", "Hands" },
            { "whipitup_row_effect", "Effect" },
            { "whipitup_row_bleed", "Bleed" },
            { "whipitup_row_knockback", "Knockback" },
            { "whipitup_row_stagger", "Stagger" },
            { "whipitup_row_stamina", "Stamina" },
            { "whipitup_row_reach", "Reach" },
            { "whipitup_row_block", "Block armour" },
            { "whipitup_row_parry", "Parry bonus" },
            { "whipitup_row_deflection", "Deflection force" },
            { "whipitup_row_durability", "Durability" },
            { "whipitup_row_maxquality", "Max quality" },
            { "whipitup_row_station", "Station" },
            { "whipitup_hands_one", "One-handed" },
            { "whipitup_hands_two", "Two-handed" },
            { "whipitup_dmg_blunt", "Blunt" },
            { "whipitup_dmg_slash", "Slash" },
            { "whipitup_dmg_pierce", "Pierce" },
            { "whipitup_dmg_chop", "Chop" },
            { "whipitup_dmg_pickaxe", "Pickaxe" },
            { "whipitup_dmg_fire", "Fire" },
            { "whipitup_dmg_frost", "Frost" },
            { "whipitup_dmg_lightning", "Lightning" },
            { "whipitup_dmg_poison", "Poison" },
            { "whipitup_dmg_spirit", "Spirit" },
            { "whipitup_bleed_value", "{0} per second for {1} s" },
            { "whipitup_station_value", "{0}, level {1}" },
            { "whipitup_ingredient_value", "{0} (+{1} per upgrade)" },
            { "whipitup_recipe_missing", "No recipe" },
        };
    }
}
