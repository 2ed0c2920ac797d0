// The paddle family: blunt damage equal to the ladder's blunt plus its bleed
// tick, with no status effect on hit.
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;

namespace WhipItUp.Weapons
{
    internal sealed class PaddleItems : WeaponFamily
    {
        public override string Family
        {
            get { return "Paddle"; }
        }

        protected override Vector3 Rotation
        {
            get { return ModSettings.PaddleRotation; }
        }

        protected override float Grip
        {
            get { return ModSettings.PaddleGrip.Value; }
        }

        protected override float Scale
        {
            get { return ModSettings.PaddleScale.Value; }
        }

        protected override float MainDamage(int rank)
        {
            return Ladder.PaddleBlunt(rank);
        }

        protected override bool ApplyDamage(
            ItemDrop.ItemData.SharedData shared, int rank, string name)
        {
            // Read before the overwrite, for the log comparison only.
            float was = shared.m_damages.m_blunt;
            float blunt = Ladder.PaddleBlunt(rank);
            // Every other damage type is dropped, leaving only blunt: 30 at rank 1, plus 6 per
            // quality level.
            shared.m_damages = new HitData.DamageTypes
            {
                m_blunt = blunt,
            };
            shared.m_damagesPerLevel = new HitData.DamageTypes
            {
                m_blunt = Ladder.BluntPerLevel,
            };
            // Clears any status effect carried over on the item's shared data, so a paddle hit
            // applies none.
            shared.m_attackStatusEffect = null;
            ModLog.Verbose("PaddleItems: " + name + " blunt " +
                blunt.ToString("0.#") + " (Club " + was.ToString("0.#") +
                ", crop " + Ladder.CropBlunt(rank).ToString("0.#") +
                " + bleed tick " +
                Ladder.CropBleedPerSecond(rank).ToString("0.#") + ")");
            bool ok = Mathf.Approximately(shared.m_damages.m_blunt, blunt);
            if (RuleLog.IsOn())
            {
                ModLog.Every("PaddleItems.ApplyDamage:29", 2d, string.Format("PaddleItems.ApplyDamage: returns {0} (line 29)", ok));
            }
            return ok;
        }

        // The first paddle icon stands in as the Whips skill's icon until
        // another one is set.
        protected override void OnFirstIcon(Sprite icon)
        {
            // Because force is false, this does not replace an icon that is already set, and a
            // later forced call replaces it.
            WhipSkill.SetIcon(icon, "Paddle_V1", false);
        }
    }
}
