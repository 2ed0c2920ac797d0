// The flogger family: slash damage off the ladder plus a bleed on every hit,
// trained with the Whips skill.
using FensaroCore.Common;
using System;
using UnityEngine;
using WhipItUp.Sounds;

namespace WhipItUp.Weapons
{
    internal sealed class FloggerItems : WeaponFamily
    {
        /// <summary>
        /// IconRotation and HangForIcon share this angle, which keeps the chains' hang matched to
        /// the icon's turn.
        /// </summary>
        private const float IconHandleAngle = 110f;

        public override string Family
        {
            get { return "Flogger"; }
        }

        protected override Vector3 Rotation
        {
            get { return ModSettings.FloggerRotation; }
        }

        protected override float Grip
        {
            get { return ModSettings.FloggerGrip.Value; }
        }

        protected override float Scale
        {
            get { return ModSettings.FloggerScale.Value; }
        }

        protected override HitSound HitSound
        {
            get { return HitSound.FloggerSlap; }
        }

        protected override Quaternion IconRotation
        {
            get { return Quaternion.Euler(0f, 0f, IconHandleAngle); }
        }

        // For the icon, every fall chain is turned so it hangs straight down
        // from the collar along the handle's axis.
        protected override Action<Transform, Transform[]> PoseForIcon
        {
            get { return HangForIcon; }
        }

        private static void HangForIcon(Transform root, Transform[] bones)
        {
            Quaternion handleToWorld = Quaternion.Euler(
                0f, 0f, IconHandleAngle);
            // Inverting the 110° roll expresses world-down in the handle's frame, so chains aimed
            // along it point straight down once the same roll is applied to the icon.
            Vector3 hang = Quaternion.Inverse(handleToWorld) * Vector3.down;
            int posed = 0;
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                if (!bone.name.EndsWith("_0"))
                {
                    continue; // only a chain's root bone is turned
                }

                // A chain root with no child has no direction to aim, so it is skipped and not
                // counted.
                Transform next = bone.childCount > 0 ? bone.GetChild(0) : null;
                if (next == null)
                {
                    continue;
                }

                // The vector from the root to its first child is the chain's current direction.
                // FromToRotation turns that vector onto target, and multiplying on the left
                // applies the turn in world space on top of the bone's existing rotation.
                Vector3 pull = next.position - bone.position;
                // Each chain hangs a little off the axis, in turn, so the
                // chains do not lie on top of each other.
                Vector3 target = Quaternion.AngleAxis(
                    ((posed % 5) - 2) * 2.5f, root.forward) * hang;
                bone.rotation = Quaternion.FromToRotation(pull, target) *
                    bone.rotation;
                // Only posed chains are counted, so the offsets run -5, -2.5, 0, 2.5 and 5 degrees
                // about root.forward and repeat after five chains.
                posed++;
            }

            ModLog.Verbose("FloggerItems: icon pose - " + posed +
                " fall chain(s) hanging straight down from the collar");
        }

        protected override float MainDamage(int rank)
        {
            return Ladder.CropBlunt(rank);
        }

        protected override bool ApplyDamage(
            ItemDrop.ItemData.SharedData shared, int rank, string name)
        {
            float blunt = Ladder.CropBlunt(rank);
            float bleed = Ladder.CropBleedPerSecond(rank);
            // Replacing the whole struct drops any other damage types the item had. Only slash
            // remains, equal to the crop blunt: 20 at rank 1, plus 6 per quality level.
            shared.m_damages = new HitData.DamageTypes
            {
                m_slash = blunt,
            };
            shared.m_damagesPerLevel = new HitData.DamageTypes
            {
                m_slash = Ladder.BluntPerLevel,
            };
            // The bleed comes straight off the rank's row; it does not grow
            // with quality.
            var bleedEffect = Bleed.Create(name, bleed, Ladder.BleedSeconds);
            // A null result from Bleed.Create drops the chance to 0, so no effect is tried on hit.
            shared.m_attackStatusEffect = bleedEffect;
            shared.m_attackStatusEffectChance = bleedEffect != null
                ? 1f : 0f;
            ModLog.Verbose("FloggerItems: " + name + " slash " +
                blunt.ToString("0.#") + " + bleed " +
                bleed.ToString("0.#") + "/s for " +
                Ladder.BleedSeconds + " s (effect " + (bleedEffect != null
                ? bleedEffect.name : "none") + ")");
            // Returns false when the slash value did not land or no bleed effect was made.
            return Mathf.Approximately(shared.m_damages.m_slash, blunt) &&
                bleedEffect != null;
        }

        protected override void ApplyExtras(
            ItemDrop.ItemData.SharedData shared, int rank, string name)
        {
            // The Whips skill, or Clubs when it could not be registered.
            shared.m_skillType = WhipSkill.ForItems;
            ModLog.Verbose("FloggerItems: " + name + " skill " +
                shared.m_skillType);
        }
    }
}
