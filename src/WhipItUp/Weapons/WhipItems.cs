/*
 * Builds the whip weapon family by overriding the base WeaponFamily hooks with whip values:
 * settings-driven pose, grip and scale, a slap hit sound, a coiled icon pose, and a motion
 * component on the visual. For each rank, ApplyDamage writes slash damage and a bleed effect from
 * the Ladder tables, and ApplyExtras assigns the whip skill. ConfigureSecondary then builds attack
 * 2 as a melee grab from the SpearBronze secondary. It reads the already-configured attack 1
 * (shared.m_attack), so it needs that attack set up first. The damage and secondary methods return
 * whether their key values ended up as intended.
 */
using System;
using ItemDataSD = global::ItemDrop.ItemData.SharedData;
using Object = UnityEngine.Object;
using UnityEngine;
using FensaroCore.Common;
using WhipItUp.Core;
using WhipItUp.Sounds;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// The whips: slashing damage with bleed, a melee grab as attack 2, and a coiled icon pose.
    /// </summary>
    internal sealed class WhipItems : WeaponFamily
    {
        public const string FamilyName = "Whip";

        // Donor for the grab's attack 2; fixed, no setting.
        private const string GrabSource = "SpearBronze";

        public override string Family
        {
            get { return FamilyName; }
        }

        /// <summary>
        /// These getters read ModSettings on every access, so a changed setting applies to anything
        /// the base builds after the change.
        /// </summary>
        protected override Vector3 Rotation
        {
            get { return ModSettings.WhipRotation; }
        }

        protected override float Grip
        {
            get { return ModSettings.WhipGrip.Value; }
        }

        protected override float Scale
        {
            get { return ModSettings.WhipScale.Value; }
        }

        protected override HitSound HitSound
        {
            get { return HitSound.WhipSlap; }
        }

        protected override float IconTiltDegrees
        {
            get { return 30f; }
        }

        /// <summary>
        /// Hands the base the static CoilForIcon as a delegate; it runs with the icon's root
        /// transform and the bones to bend.
        /// </summary>
        protected override Action<Transform, Transform[]> PoseForIcon
        {
            get { return CoilForIcon; }
        }

        private static void CoilForIcon(Transform root, Transform[] bones)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"WhipItems.CoilForIcon(root={root}, bones={bones})"); }
            // An empty bones array skips the loop and leaves the pose unchanged.
            int depth = bones.Length;
            for (int i = 0; i < depth; i++)
            {
                // Each bone gets an equal share of 832 degrees, tapered linearly so the last bone
                // keeps 65 percent; with 4 bones the share is 208 and the angles are 208, 183.7,
                // 159.5 and 135.2. Mathf.Max keeps a single bone from dividing by zero, so it gets
                // the full 832.
                float angle = 832f / Mathf.Max(1, depth) * (1f - 0.35f * i / Mathf.Max(1, depth - 1));
                // Multiplying on the left turns each bone about the root's forward axis in world
                // space, on top of the rotation it already has.
                bones[i].rotation = Quaternion.AngleAxis(angle, root.forward) * bones[i].rotation;
            }
        }

        protected override float MainDamage(int rank)
        {
            // Same ladder value that ApplyDamage writes as slash for this rank.
            return Ladder.CropBlunt(rank);
        }

        protected override void DecorateVisual(GameObject visual)
        {
            visual.AddComponent<WhipMotion>();
        }

        protected override void OnFirstIcon(Sprite icon)
        {
            WhipSkill.SetIcon(icon, "Whip_V1", true);
        }

        protected override bool ApplyDamage(ItemDataSD shared, int rank, string name)
        {
            float blunt = Ladder.CropBlunt(rank);
            float bleed = Ladder.CropBleedPerSecond(rank);
            // Assigning a new DamageTypes replaces the whole struct, so slash is the only nonzero
            // damage type afterwards.
            shared.m_damages = new HitData.DamageTypes { m_slash = blunt };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = Ladder.BluntPerLevel };
            SE_WhipItUpBleed bleedEffect = Bleed.Create(name, bleed, Ladder.BleedSeconds);
            shared.m_attackStatusEffect = bleedEffect;
            // A null result from Bleed.Create sets the chance to 0, so hits never try to apply a
            // missing effect.
            shared.m_attackStatusEffectChance = bleedEffect != null ? 1f : 0f;
            shared.m_attack.m_attackRange = ModSettings.WhipReach.Value;
            ModLog.Verbose($"WhipItems: {name} slash {blunt:0.#} + bleed {bleed:0.#}/s, reach {shared.m_attack.m_attackRange}");
            // True only when slash holds the ladder value and a bleed effect was created.
            return Mathf.Approximately(shared.m_damages.m_slash, blunt) && bleedEffect != null;
        }

        protected override void ApplyExtras(ItemDataSD shared, int rank, string name)
        {
            shared.m_skillType = WhipSkill.ForItems;
        }

        // Attack 2 is a clone of the donor's secondary turned into a horizontal melee grab: its projectile is dropped, range, angle and damage
        // come from the settings and its hit shape from attack 1.
        protected override bool ConfigureSecondary(ItemDataSD shared, int rank, float main, string name)
        {
            GameObject donor = KyPrefabs.Get(GrabSource);
            // A null at any step of the lookup makes the template null and sends control to the
            // error branch.
            ItemDrop donorDrop = donor != null ? donor.GetComponent<ItemDrop>() : null;
            Attack template = donorDrop != null ? donorDrop.m_itemData.m_shared.m_secondaryAttack : null;
            // An empty animation name is also rejected, because the grab plays the donor's
            // animation.
            if (template == null || string.IsNullOrEmpty(template.m_attackAnimation))
            {
                ModLog.Error($"WhipItems: '{GrabSource}' secondary not found - {name} has no attack 2");
                return false;
            }
            Attack grab = template.Clone();
            // Horizontal type and no projectile turn the donor's attack into a melee swing.
            grab.m_attackType = Attack.AttackType.Horizontal;
            grab.m_attackProjectile = null;
            grab.m_attackRange = ModSettings.WhipGrabRange.Value;
            grab.m_attackAngle = ModSettings.WhipGrabAngle.Value;
            CopyHitShape(grab, shared.m_attack, name);
            // Stamina is the ladder entry for this rank's index, scaled by the backhand factor
            // setting.
            grab.m_attackStamina = Ladder.Stamina[Ladder.Index(rank)] * ModSettings.BackhandStaminaFactor.Value;
            grab.m_damageMultiplier = ModSettings.WhipGrabDamage.Value;
            // Stagger depends on both rank and the main damage passed in by the caller.
            grab.m_staggerMultiplier = Ladder.StaggerMultiplier(rank, main);
            grab.m_consumeItem = false;
            shared.m_secondaryAttack = grab;
            ModLog.Verbose($"WhipItems: {name} attack 2 = {GrabSource} '{grab.m_attackAnimation}' as melee grab, range {grab.m_attackRange}, angle {grab.m_attackAngle}, damage x{grab.m_damageMultiplier:0.##}, stamina {grab.m_attackStamina:0.#}");
            // Checks the stored attack, not the local, so a true result confirms the assignment
            // took effect.
            return shared.m_secondaryAttack.m_attackType == Attack.AttackType.Horizontal
                   && Mathf.Approximately(shared.m_secondaryAttack.m_damageMultiplier, ModSettings.WhipGrabDamage.Value);
        }

        // The cloned attack keeps its animation and effects but takes attack 1's hit shape.
        private static bool CopyHitShape(Attack a, Attack from, string name)
        {
            if (a == null || from == null)
            {
                ModLog.Error($"WhipItems: {name} attack 2 hit shape not copied (attack {(a == null ? "2" : "1")} missing)");
                return false;
            }
            // Captured before the copy so the log shows the shape both before and after.
            string oldShape = $"height {a.m_attackHeight}, width {a.m_attackRayWidth} (+{a.m_attackRayWidthCharExtra} for characters), char heights {a.m_attackHeightChar1} / {a.m_attackHeightChar2}, offset {a.m_attackOffset}, max pitch {a.m_maxYAngle}";
            a.m_attackHeight = from.m_attackHeight;
            a.m_attackRayWidth = from.m_attackRayWidth;
            a.m_attackRayWidthCharExtra = from.m_attackRayWidthCharExtra;
            a.m_attackHeightChar1 = from.m_attackHeightChar1;
            a.m_attackHeightChar2 = from.m_attackHeightChar2;
            a.m_attackOffset = from.m_attackOffset;
            a.m_maxYAngle = from.m_maxYAngle;
            ModLog.Verbose($"WhipItems: {name} attack 2 hit shape: {oldShape} -> height {a.m_attackHeight}, width {a.m_attackRayWidth} (+{a.m_attackRayWidthCharExtra}), char heights {a.m_attackHeightChar1} / {a.m_attackHeightChar2}, offset {a.m_attackOffset}, max pitch {a.m_maxYAngle} (= attack 1)");
            // Only height and ray width are compared; the other five copied fields are not
            // checked.
            bool aligned = Mathf.Approximately(a.m_attackHeight, from.m_attackHeight) && Mathf.Approximately(a.m_attackRayWidth, from.m_attackRayWidth);
            if (RuleLog.IsOn()) { ModLog.Every("WhipItems.CopyHitShape:103", 2, $"WhipItems.CopyHitShape: returns {aligned} (line 103)"); }
            return aligned;
        }
    }
}
