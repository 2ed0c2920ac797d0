/*
 * Supplies the Paddle family to the shared weapon-family code, reading placement from mod settings
 * on each access and taking damage from Ladder as a crop's blunt with one bleed tick folded in.
 */
using Fensaro.Common;
using UnityEngine;

namespace WhipItUp.Weapons
{
    internal sealed class PaddleItems : WeaponFamily
    {
        public override string Family { get { return "Paddle"; } }

        protected override Vector3 Rotation { get { return ModSettings.PaddleRotation; } }

        protected override float Grip { get { return ModSettings.PaddleGrip.Value; } }

        protected override float Scale { get { return ModSettings.PaddleScale.Value; } }

        protected override float MainDamage(int rank)
        {
            return Ladder.PaddleBlunt(rank);
        }

        protected override bool ApplyDamage(ItemDrop.ItemData.SharedData shared, int rank, string name)
        {
            float club = shared.m_damages.m_blunt;
            float blunt = Ladder.PaddleBlunt(rank);
            // The new damage set holds only blunt, so every other damage type is left at its
            // default; rank 1 gives 20 + 10 = 30.
            shared.m_damages = new HitData.DamageTypes { m_blunt = blunt };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = Ladder.BluntPerLevel };
            shared.m_attackStatusEffect = null;
            ModLog.Verbose("PaddleItems: " + name + " blunt " + blunt.ToString("0.#") + " (Club " + club.ToString("0.#") + ", crop " + Ladder.CropBlunt(rank).ToString("0.#") + " + bleed tick " + Ladder.CropBleedPerSecond(rank).ToString("0.#") + ")");
            // Reports whether the stored blunt matches the value just computed.
            return Mathf.Approximately(shared.m_damages.m_blunt, blunt);
        }

        protected override void OnFirstIcon(Sprite icon)
        {
            WhipSkill.SetIcon(icon, "Paddle_V1", false);
        }
    }
}
