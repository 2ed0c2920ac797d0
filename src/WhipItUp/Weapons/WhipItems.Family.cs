using System;
using Fensaro.Common;
using UnityEngine;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// The whip family: a whip that slashes, bleeds on a hit, and has a melee grab as its secondary attack.
    /// </summary>
    internal sealed class WhipItems : WeaponFamily
    {
        /// <summary>The family name.</summary>
        public const string FamilyName = "Whip";

        // The prefab the secondary attack is seeded from.
        private const string GrabSource = "SpearBronze";

        // Total curl of the icon pose, in degrees, spread over the bones.
        private const float UShapeMaxDeg = 832f;

        // How much the curl per bone falls off towards the tip.
        private const float UShapeDip = 0.35f;

        public override string Family => FamilyName;
        protected override Vector3 Rotation => ModSettings.WhipRotation;
        protected override float Grip => ModSettings.WhipGrip.Value;
        protected override float Scale => ModSettings.WhipScale.Value;
        protected override Sounds.HitSound HitSound => Sounds.HitSound.WhipSlap;

        // A slight forward tilt for the icon.
        protected override float IconTiltDegrees => 30f;

        protected override Action<Transform, Transform[]> PoseForIcon => CoilForIcon;

        /// <summary>Curls the lash around the root's forward axis for the icon, less towards the tip.</summary>
        private static void CoilForIcon(Transform root, Transform[] bones)
        {
            int n = bones.Length;
            for (int i = 0; i < n; i++)
            {
                float degrees = UShapeMaxDeg / Mathf.Max(1, n) * (1f - UShapeDip * i / Mathf.Max(1, n - 1));
                bones[i].rotation = Quaternion.AngleAxis(degrees, root.forward) * bones[i].rotation;
            }
        }

        protected override float MainDamage(int rank) => Ladder.CropBlunt(rank);

        // WhipMotion animates the lash of each visual.
        protected override void DecorateVisual(GameObject visual) => visual.AddComponent<WhipMotion>();

        // The first tier's icon is shared with the whip skill.
        protected override void OnFirstIcon(Sprite icon) => WhipSkill.SetIcon(icon, "Whip_V1", true);

        /// <summary>
        /// Slash damage for the main attack, bleed per second on the hit and the whip's own reach for the primary attack.
        /// Fails if the bleed status effect was not built.
        /// </summary>
        protected override bool ApplyDamage(ItemDrop.ItemData.SharedData shared, int rank, string name)
        {
            float blunt = Ladder.CropBlunt(rank);
            float bleed = Ladder.CropBleedPerSecond(rank);

            shared.m_damages = new HitData.DamageTypes
            {
                m_slash = blunt,
                m_pierce = 0f,
                m_blunt = 0f
            };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = Ladder.BluntPerLevel };

            var bleedEffect = Bleed.Create(name, bleed, 5f);
            shared.m_attackStatusEffect = bleedEffect;
            shared.m_attackStatusEffectChance = bleedEffect != null ? 1f : 0f;

            // The primary attack's reach.
            shared.m_attack.m_attackRange = ModSettings.WhipReach.Value;

            ModLog.Verbose($"WhipItems: {name} slash {blunt:0.#} + bleed {bleed:0.#}/s, reach {shared.m_attack.m_attackRange}");
            return Mathf.Approximately(shared.m_damages.m_slash, blunt) && bleedEffect != null;
        }

        /// <summary>The whip's own skill levels every tier.</summary>
        protected override void ApplyExtras(ItemDrop.ItemData.SharedData shared, int rank, string name) => shared.m_skillType = WhipSkill.ForItems;

        /// <summary>
        /// Attack 2 is a melee grab, cloned from <c>SpearBronze</c>'s secondary attack and turned into a horizontal
        /// melee swing with the grab's own range, angle, stamina and damage, and the primary attack's hit shape.
        /// </summary>
        protected override bool ConfigureSecondary(ItemDrop.ItemData.SharedData shared, int rank, float main, string name)
        {
            var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(GrabSource);
            ItemDrop donor = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Attack source = donor != null ? donor.m_itemData.m_shared.m_secondaryAttack : null;

            if (source == null || string.IsNullOrEmpty(source.m_attackAnimation))
            {
                ModLog.Error($"WhipItems: '{GrabSource}' secondary not found - {name} has no attack 2");
                return false;
            }

            var secondary = source.Clone();
            secondary.m_attackType = Attack.AttackType.Horizontal;
            secondary.m_attackProjectile = null;

            // The grab's own reach and arc.
            secondary.m_attackRange = ModSettings.WhipGrabRange.Value;
            secondary.m_attackAngle = ModSettings.WhipGrabAngle.Value;

            // Attack 2 takes the primary attack's hit shape.
            CopyHitShape(secondary, shared.m_attack, name);

            // 2H rank ladder
            secondary.m_attackStamina = Ladder.Stamina[Ladder.Index(rank)] * ModSettings.BackhandStaminaFactor.Value;

            secondary.m_damageMultiplier = ModSettings.WhipGrabDamage.Value;
            secondary.m_staggerMultiplier = Ladder.StaggerMultiplier(rank, main);
            secondary.m_consumeItem = false;

            shared.m_secondaryAttack = secondary;
            ModLog.Verbose($"WhipItems: {name} attack 2 = {GrabSource} '{secondary.m_attackAnimation}' as melee grab, " +
                           $"range {secondary.m_attackRange}, angle {secondary.m_attackAngle}, " +
                           $"damage x{secondary.m_damageMultiplier:0.##}, stamina {secondary.m_attackStamina:0.#}");
            return shared.m_secondaryAttack.m_attackType == Attack.AttackType.Horizontal &&
                   Mathf.Approximately(shared.m_secondaryAttack.m_damageMultiplier, ModSettings.WhipGrabDamage.Value);
        }

        /// <summary>
        /// Gives attack 2 the primary attack's hit shape (<c>m_attackHeight</c>, <c>m_attackRayWidth</c>,
        /// <c>m_attackRayWidthCharExtra</c>, <c>m_attackHeightChar1</c>, <c>m_attackHeightChar2</c>, <c>m_attackOffset</c>,
        /// <c>m_maxYAngle</c>). Range and angle are not copied.
        /// </summary>
        private static bool CopyHitShape(Attack a, Attack from, string name)
        {
            if (a == null || from == null)
            {
                ModLog.Error($"WhipItems: {name} attack 2 hit shape not copied (attack {(a == null ? 2 : 1)} missing)");
                return false;
            }

            string before = $"height {a.m_attackHeight}, width {a.m_attackRayWidth} (+{a.m_attackRayWidthCharExtra} for characters), " +
                            $"char heights {a.m_attackHeightChar1} / {a.m_attackHeightChar2}, offset {a.m_attackOffset}, " +
                            $"max pitch {a.m_maxYAngle}";

            a.m_attackHeight = from.m_attackHeight;
            a.m_attackRayWidth = from.m_attackRayWidth;
            a.m_attackRayWidthCharExtra = from.m_attackRayWidthCharExtra;
            a.m_attackHeightChar1 = from.m_attackHeightChar1;
            a.m_attackHeightChar2 = from.m_attackHeightChar2;
            a.m_attackOffset = from.m_attackOffset;
            a.m_maxYAngle = from.m_maxYAngle;

            ModLog.Verbose($"WhipItems: {name} attack 2 hit shape: {before} -> " +
                           $"height {a.m_attackHeight}, width {a.m_attackRayWidth} (+{a.m_attackRayWidthCharExtra}), " +
                           $"char heights {a.m_attackHeightChar1} / {a.m_attackHeightChar2}, offset {a.m_attackOffset}, " +
                           $"max pitch {a.m_maxYAngle} (= attack 1)");
            return Mathf.Approximately(a.m_attackHeight, from.m_attackHeight) &&
                   Mathf.Approximately(a.m_attackRayWidth, from.m_attackRayWidth);
        }
    }
}
