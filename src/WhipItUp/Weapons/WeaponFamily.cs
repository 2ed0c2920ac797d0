using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using WhipItUp.Ui;
using WhipItUp.Sounds;
using FensaroCore.Common;
using SharedData = ItemDrop.ItemData.SharedData;

namespace WhipItUp.Weapons
{
    /// <summary>One family of spanking weapons: seven ranks, each a clone of a vanilla weapon
    /// with its own art, stats, sounds and icon. Every generic step lives here; a family only
    /// names its base prefab, pose and damage policy.</summary>
    internal abstract class WeaponFamily
    {
        /// <summary>The prefab whose secondary attack is cloned as attack 2.</summary>
        protected const string SecondarySource = "MaceEldner";

        protected WeaponArt Art;
        protected readonly List<CustomItem> Items = new List<CustomItem>();

        /// <summary>The registered families by family name, for the viewer models.</summary>
        private static readonly Dictionary<string, WeaponFamily> Registered =
            new Dictionary<string, WeaponFamily>();

        /// <summary>The family name (prefab and token prefix).</summary>
        public abstract string Family { get; }
        /// <summary>The grip pose (degrees XYZ).</summary>
        protected abstract Vector3 Rotation { get; }
        /// <summary>The grip offset.</summary>
        protected abstract float Grip { get; }
        /// <summary>The visual's scale.</summary>
        protected abstract float Scale { get; }

        /// <summary>The family's damage settings for a rank. Returns true when they were set.</summary>
        protected abstract bool ApplyDamage(SharedData shared, int rank, string name);
        /// <summary>The main damage the ladder math uses.</summary>
        protected abstract float MainDamage(int rank);

        /// <summary>The vanilla prefab cloned for each rank.</summary>
        protected virtual string VanillaBase { get { return "Club"; } }
        /// <summary>True = attack 2 is the mace secondary.</summary>
        protected virtual bool HasMaceSecondary { get { return true; } }
        /// <summary>The hit sound set the family's items use.</summary>
        protected virtual HitSound HitSound { get { return HitSound.Slap; } }
        /// <summary>The inventory icon rotation in degrees around Z.</summary>
        protected virtual float IconTiltDegrees { get { return 45f; } }
        protected virtual Quaternion IconRotation { get { return Quaternion.Euler(0f, 0f, IconTiltDegrees); } }
        /// <summary>An optional pose for the icon source (its transform, its bones); null by default.</summary>
        protected virtual Action<Transform, Transform[]> PoseForIcon { get { return null; } }

        /// <summary>Family-specific extras after the stats.</summary>
        protected virtual void ApplyExtras(SharedData shared, int rank, string name) { }

        /// <summary>Visual niceties on the mesh root (e.g. an LOD group).</summary>
        protected virtual void DecorateVisual(GameObject visual) { }

        /// <summary>Attack 2 setup after the stats; by default MaceEldner's secondary when the
        /// family has one.</summary>
        protected virtual bool ConfigureSecondary(SharedData shared, int rank, float main, string name)
        {
            return !HasMaceSecondary || SetSecondaryAttack(shared, rank, main, name);
        }

        /// <summary>Called once with the rank 1 icon.</summary>
        protected virtual void OnFirstIcon(Sprite icon) { }

        /// <summary>Loads the family's art, subscribes the live alignment and queues its items for
        /// when the vanilla prefabs exist. Without the mesh nothing is added. Returns true when the
        /// whole art is there.</summary>
        public bool Register(AssetBundle bundle, Action<Action> subscribeAlignmentChanged)
        {
            Art = new WeaponArt(Family);
            Art.DecorateVisual = DecorateVisual;
            Art.PoseForIcon = PoseForIcon;
            bool complete = Art.Load(bundle);
            if (Art.Mesh == null)
            {
                ModLog.Error(Family + "Items: no " + Family + " mesh - the " + Family + " items are NOT added");
                return Art.Mesh != null;
            }
            Registered[Family] = this;
            PrefabManager.OnVanillaPrefabsAvailable += AddAll;
            subscribeAlignmentChanged(() => Art.ApplyAlignment(Rotation, Grip, Scale));
            ModLog.Verbose(Family + "Items: registered (art complete " + complete + ", skinned " + Art.Skinned + "), waiting for the vanilla prefabs");
            return complete;
        }

        private void AddAll()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddAll;
            for (int rank = 1; rank <= Ladder.Ranks; rank++)
            {
                try { Add(rank); }
                catch (Exception e) { ModLog.Error(Family + "Items: could not add " + Ladder.PrefabName(Family, rank) + ": " + e); }
            }
            if (Items.Count < Ladder.Ranks)
                ModLog.Error(Family + "Items: only " + Items.Count + " of " + Ladder.Ranks + " added - see the errors above");
            else
                ModLog.Info(Family + "Items: " + Items.Count + " items added");
            foreach (string line in Ladder.Describe(Family, MainDamage))
                ModLog.Verbose(Family + "Items: " + line);
        }

        /// <summary>Clones the base for one rank, applies art, stats and sounds, adds the item
        /// and renders its icon.</summary>
        private void Add(int rank)
        {
            string name = Ladder.PrefabName(Family, rank);
            if (!Art.HasRank(rank)) { ModLog.Error(Family + "Items: skipping " + name + " (its texture is not in the bundle)"); return; }
            int index = Ladder.Index(rank);
            var ingredients = ResolveIngredients(name, index);
            var config = new ItemConfig
            {
                Name = Loc.Token(WeaponNames.Key(Family, rank)),
                Description = Loc.Token(WeaponNames.DescKey(Family, rank)),
                CraftingStation = Ladder.Station[index],
                MinStationLevel = Ladder.StationLevel[index],
                Requirements = ingredients.Select(i => new RequirementConfig(i.Item, i.Amount, i.AmountPerLevel, true)).ToArray()
            };
            CustomItem item = new CustomItem(name, VanillaBase, config);
            if (item.ItemPrefab == null) { ModLog.Error(Family + "Items: could not clone '" + VanillaBase + "' for " + name); return; }
            Art.Apply(item.ItemPrefab, rank, () => Rotation, () => Grip, () => Scale);
            var shared = item.ItemDrop.m_itemData.m_shared;
            ApplyStats(shared, rank, name);
            ApplyExtras(shared, rank, name);
            WeaponSounds.Apply(shared, name, HitSound);
            ItemManager.Instance.AddItem(item);
            Items.Add(item);
            RenderIcon(item, shared, name, rank);
            ModLog.Verbose(Family + "Items: " + name + " '" + Loc.T(WeaponNames.Key(Family, rank)) + "' (" + Loc.T(WeaponNames.DescKey(Family, rank)) + ") added (" + config.CraftingStation + " " + config.MinStationLevel + ", " + string.Join(", ", ingredients.Select(i => i.ToString())) + ")");
        }

        /// <summary>The rank's recipe, resolved against the live prefabs: an ingredient the game
        /// does not have is replaced by the first candidate it has, or left out and logged.</summary>
        private List<Ladder.Ingredient> ResolveIngredients(string name, int index)
        {
            var resolved = new List<Ladder.Ingredient>();
            foreach (var wanted in Ladder.Ingredients[index])
            {
                string item = Ladder.Resolve(wanted, candidate => PrefabManager.Instance.GetPrefab(candidate) != null);
                if (PrefabManager.Instance.GetPrefab(item) == null)
                {
                    ModLog.Error(Family + "Items: " + name + ": ingredient '" + wanted.Item + "'" + (wanted.Candidates != null ? " (tried " + string.Join(", ", wanted.Candidates) + ")" : "") + " is not in the game - the recipe is made WITHOUT it");
                    continue;
                }
                if (item != wanted.Item) ModLog.Verbose(Family + "Items: " + name + ": ingredient '" + wanted.Item + "' is not in the game, using '" + item + "'");
                resolved.Add(new Ladder.Ingredient(item, wanted.Amount, wanted.AmountPerLevel, null, wanted.FlatUpgrade));
            }
            ModLog.Verbose(Family + "Items: " + name + ": recipe " + resolved.Count + " of " + Ladder.Ingredients[index].Length + " ingredients: " + string.Join(", ", resolved.Select(i => i.ToString())));
            return resolved;
        }

        /// <summary>The rank's stats from the ladder (durability, stamina, stagger, force, block
        /// and deflection) and attack 2. Returns true when the damage settings were set.</summary>
        private bool ApplyStats(SharedData shared, int rank, string name)
        {
            int index = Ladder.Index(rank);
            bool damaged = ApplyDamage(shared, rank, name);
            float main = MainDamage(rank);
            shared.m_maxQuality = Ladder.MaxQuality;
            shared.m_maxDurability = Ladder.Durability(rank);
            shared.m_durabilityPerLevel = Ladder.DurabilityPerLevel;
            shared.m_attack.m_attackStamina = Ladder.Stamina[index];
            shared.m_attack.m_staggerMultiplier = Ladder.StaggerMultiplier(rank, main);
            shared.m_attack.m_lastChainDamageMultiplier = Ladder.LastChainDamageMultiplier;
            shared.m_attackForce = Ladder.Knockback[index];
            shared.m_blockPower = Ladder.BlockArmor[index];
            shared.m_timedBlockBonus = Ladder.ParryBonus;
            shared.m_deflectionForce = Ladder.BlockForce[index];
            ConfigureSecondary(shared, rank, main, name);
            ModLog.Verbose(Family + "Items: " + name + " main damage " + main.ToString("0.#") + ", stagger " + Ladder.Stagger[index] + ", durability " + shared.m_maxDurability + ", attack 2 " + (shared.m_secondaryAttack != null && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation) ? shared.m_secondaryAttack.m_attackAnimation : "none"));
            return damaged && shared.m_maxQuality == Ladder.MaxQuality;
        }

        /// <summary>Attack 2 cloned from MaceEldner's secondary: stamina is the primary's ladder
        /// times the backhand stamina factor, stagger the primary's stagger times the source's own
        /// multiplier. Returns true when the item ends up with the mace secondary.</summary>
        protected bool SetSecondaryAttack(SharedData shared, int rank, float main, string name)
        {
            GameObject sourcePrefab = PrefabManager.Instance.GetPrefab(SecondarySource);
            ItemDrop sourceDrop = sourcePrefab != null ? sourcePrefab.GetComponent<ItemDrop>() : null;
            Attack sourceAttack = sourceDrop != null ? sourceDrop.m_itemData.m_shared.m_secondaryAttack : null;
            if (sourceAttack == null || string.IsNullOrEmpty(sourceAttack.m_attackAnimation))
            {
                ModLog.Error(Family + "Items: 'MaceEldner' or its secondary attack not found - " + name + " has no attack 2");
                return shared.m_secondaryAttack != null && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation);
            }
            Attack attack = sourceAttack.Clone();
            int index = Ladder.Index(rank);
            float sourceStagger = attack.m_staggerMultiplier;
            attack.m_attackStamina = Ladder.Stamina[index] * ModSettings.BackhandStaminaFactor.Value;
            attack.m_staggerMultiplier = Ladder.StaggerMultiplier(rank, main) * sourceStagger;
            shared.m_secondaryAttack = attack;
            BackhandRoll.RegisterItem(name);
            ModLog.Verbose(Family + "Items: " + name + " attack 2 = MaceEldner '" + attack.m_attackAnimation + "' (type " + attack.m_attackType + ", damage x" + attack.m_damageMultiplier + ", force x" + attack.m_forceMultiplier + ", stagger x" + sourceStagger + ", stamina " + attack.m_attackStamina.ToString("0.#") + ")");
            return shared.m_secondaryAttack.m_attackAnimation == BackhandRoll.SecondaryState;
        }

        /// <summary>A standalone display model of a family weapon rank for the inspection viewer.
        /// Returns null when the family or its prefab is unknown or its art did not load.</summary>
        internal static GameObject CreateViewerModel(string family, int rank, bool coiled)
        {
            WeaponFamily owner;
            if (family == null || !Registered.TryGetValue(family, out owner) || owner.Art == null)
            {
                ModLog.Verbose("WeaponFamily: viewer model asked for unknown family '" + family + "' (registered: " + string.Join(", ", Registered.Keys.ToArray()) + ")");
                return null;
            }
            string name = Ladder.PrefabName(family, rank);
            var odb = ObjectDB.instance;
            GameObject prefab = odb != null ? odb.GetItemPrefab(name) : null;
            if (prefab == null)
            {
                ModLog.Verbose("WeaponFamily: viewer model of " + name + ": no item prefab (ObjectDB " + (odb != null ? "has no such item" : "not ready") + ")");
                return null;
            }
            // The coiled pose is baked only for families with a coil switch.
            bool coiledBake = coiled && Ui.ViewerPose.HasSwitch(family);
            if (coiled && !coiledBake) ModLog.Verbose("WeaponFamily: viewer model of " + name + ": coiled asked but " + family + " has no coil switch - rest pose");
            GameObject source = owner.Art.CreateIconSource(prefab, name, coiledBake);
            ModLog.Verbose("WeaponFamily: viewer model of " + name + (source != null ? " made from the item prefab (" + (coiledBake ? "coiled, the icon pose baked" : "rest pose") + ", skinned family " + owner.Art.Skinned + ")" : " NOT made (no visual / material on the item prefab)"));
            return source;
        }

        private void RenderIcon(CustomItem item, SharedData shared, string name, int rank)
        {
            GameObject source = null;
            try
            {
                source = Art.CreateIconSource(item.ItemPrefab, name, true);
                if (source == null)
                {
                    ModLog.Warn(Family + "Items: no visual on " + name + " - it keeps the " + VanillaBase + "'s icon");
                    return;
                }
                Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(source)
                {
                    Width = 128,
                    Height = 128,
                    Rotation = IconRotation,
                    UseCache = false
                });
                if (icon == null) { ModLog.Warn(Family + "Items: icon render returned nothing - " + name + " keeps the " + VanillaBase + "'s icon"); return; }
                shared.m_icons = new[] { icon };
                if (rank == 1) OnFirstIcon(icon);
                ModLog.Verbose(Family + "Items: " + name + " icon rendered");
            }
            catch (NullReferenceException e) { ModLog.Warn(Family + "Items: icon render failed (missing render setup) - " + name + " keeps the vanilla icon. " + e.Message); }
            catch (Exception e) { ModLog.Warn(Family + "Items: icon render failed - " + name + " keeps the vanilla icon. " + e.Message); }
            finally { if (source != null) UnityEngine.Object.DestroyImmediate(source); }
        }
    }
}
