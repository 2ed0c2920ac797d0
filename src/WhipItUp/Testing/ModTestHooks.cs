/*
 * Exposes named test hooks that a test harness calls with string arguments to read facts about the
 * ladder weapons and the local player. Item facts come from the prefab's shared item data via
 * Shared, which throws when the prefab is missing so the harness sees an error instead of a
 * default value. Recipe facts search ObjectDB's recipe list by item name. Player facts read the
 * local player's inventory, right-hand item and skills. Other hooks check feature and tab
 * registration, move the player to the arena and run InGameTests.
 */
using System.Collections.Generic;
using System.Linq;
using FensaroCore.Common;
using FensaroCore.Features;
using FensaroCore.Features.Hub.Contracts;
using WhipItUp.Bootstrap;
using WhipItUp.Weapons;
using HarmonyLib;
using UnityEngine;

namespace WhipItUp.Testing
{
    /// <summary>
    /// Test hooks for the three ladder families (paddle, flogger, whip): item damage, skill type,
    /// quality cap, recipe presence and crafting station come straight from the ObjectDB prefab and
    /// its recipe. Whether a weapon is owned or equipped is read from the local player.
    /// </summary>
    internal static class ModTestHooks
    {
        // The live prefab of a ladder item.
        private static ItemDrop.ItemData.SharedData Shared(string prefab)
        {
            // Returns the shared data of the live ObjectDB prefab, so values changed at runtime
            // show up here; a missing ObjectDB, prefab or ItemDrop all end in the same exception.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
                throw new System.Exception("item " + prefab + " not found");
            return drop.m_itemData.m_shared;
        }

        // ----- door + feature proof -----

        // Move the player to the test arena.
        [TestHook("whipitup.arena")]
        private static string Arena() { return TestArena.MovePlayer(); }

        // Whether the named feature (ModInstaller registration) is running.
        // argv: [featureId]
        [TestHook("whipitup.featureRunning")]
        private static bool FeatureRunning(string id)
        {
            // False both when no installer is current and when the feature is not running.
            return ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);
        }

        // Whether the mod's KyHub management tab is registered. argv: [tabId]
        [TestHook("whipitup.tabRegistered")]
        private static bool TabRegistered(string id)
        {
            // Looks the tab up under the mod's id.
            return KyHub.HasTab(ProjectInfo.Guid, id);
        }

        // Run the mod's in-game checks (InGameTests) in the live world and return their summary.
        [TestHook("whipitup.selftest")]
        private static string SelfTest() { return TestLabSupport.RunInGameTests(typeof(InGameTests), true); }

        // Sum of blunt, slash and pierce damage.
        // argv: [itemPrefab e.g. "Whip_V5"]
        [TestHook("whipitup.damage")]
        private static float Damage(string prefab)
        {
            // Only blunt, slash and pierce are summed; other damage types on the item are not
            // included.
            HitData.DamageTypes d = Shared(prefab).m_damages;
            return d.m_blunt + d.m_slash + d.m_pierce;
        }

        // Slash component of the damage.
        [TestHook("whipitup.slash")]
        private static float Slash(string prefab)
        {
            return Shared(prefab).m_damages.m_slash;
        }

        /// <summary>
        /// Blunt component of the damage, read like Slash.
        /// </summary>
        [TestHook("whipitup.blunt")]
        private static float Blunt(string prefab)
        {
            return Shared(prefab).m_damages.m_blunt;
        }

        /// <summary>
        /// Returns the skill type's enum name; a registered custom skill may show as a number if
        /// its value has no named member.
        /// </summary>
        [TestHook("whipitup.skill")]
        private static string Skill(string prefab)
        {
            return Shared(prefab).m_skillType.ToString();
        }

        /// <summary>
        /// Highest quality the item can be upgraded to.
        /// </summary>
        [TestHook("whipitup.maxQuality")]
        private static int MaxQuality(string prefab)
        {
            return Shared(prefab).m_maxQuality;
        }

        [TestHook("whipitup.hasRecipe")]
        private static bool HasRecipe(string prefab)
        {
            // True when any recipe produces an item whose prefab name matches exactly.
            return ObjectDB.instance.m_recipes.Any(r => r != null && r.m_item != null && r.m_item.name == prefab);
        }

        // "Workbench 3" style: crafting station + min level of the weapon's recipe.
        [TestHook("whipitup.station")]
        private static string Station(string prefab)
        {
            // Uses the first recipe that produces the item and throws when there is none.
            Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(
                x => x != null && x.m_item != null && x.m_item.name == prefab);
            if (r == null)
                throw new System.Exception("no recipe for " + prefab);
            // A recipe with no crafting station gives "none" followed by its minimum station
            // level.
            return (r.m_craftingStation != null ? r.m_craftingStation.name : "none") + " " + r.m_minStationLevel;
        }

        // Recipe material costs at the given quality ("material:amount(,material:amount...)").
        [TestHook("whipitup.cost")]
        private static string Cost(string prefab, int quality = 1)
        {
            // Same first-match recipe lookup as Station.
            Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(
                x => x != null && x.m_item != null && x.m_item.name == prefab);
            if (r == null)
                throw new System.Exception("no recipe for " + prefab);
            // GetAmount(quality) returns each requirement's amount at that quality, so quality 1
            // is the craft cost and higher values are upgrade costs; for example "A:6,B:2".
            return string.Join(",", r.m_resources.Where(q => q != null && q.m_resItem != null)
                .Select(q => q.m_resItem.name + ":" + q.GetAmount(quality)).ToArray());
        }

        // Whether the named item ("Whip_V1".."Whip_V7") is in the local player's inventory.
        [TestHook("whipitup.owned")]
        private static bool Owned(string prefab)
        {
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            // Matches items by their drop prefab name, so any stack of the item counts as owned.
            return inv != null && inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        // Whether the local player holds the named item in the right hand.
        [TestHook("whipitup.inHand")]
        private static bool InHand(string prefab)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
                return false;
            // Reads Humanoid's non-public m_rightItem by reflection on each call; if the field is
            // not found the hook returns false.
            System.Reflection.FieldInfo f = typeof(Humanoid).GetField("m_rightItem",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            ItemDrop.ItemData item = f != null ? f.GetValue(p) as ItemDrop.ItemData : null;
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab;
        }

        // The local player's current level of the skill this item trains.
        [TestHook("whipitup.skillLevel")]
        private static float SkillLevel(string prefab)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
                throw new System.Exception("no player");
            // Throws without a player; otherwise reports the level of the skill type the item's
            // shared data names.
            return p.GetSkills().GetSkillLevel(Shared(prefab).m_skillType);
        }

        // Count + ids of every mod weapon present in ObjectDB.
        [TestHook("whipitup.weapons")]
        private static string Weapons()
        {
            List<string> ids = new List<string>();
            // Checks all three families regardless of their toggles, so the count shows what is
            // registered, for example "7: Whip_V1,...,Whip_V7" when only the whip is on.
            foreach (string family in new[] { "Paddle", "Flogger", "Whip" })
                for (int rank = 1; rank <= Ladder.Ranks; rank++)
                {
                    string name = family + "_V" + rank;
                    if (ObjectDB.instance.GetItemPrefab(name) != null)
                        ids.Add(name);
                }
            return ids.Count + ": " + string.Join(",", ids.ToArray());
        }
    }
}
