using Jotunn.Managers;
using Fensaro.Common;
using UnityEngine;
using WhipItUp.Sounds;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// The flogger family: slash damage from the crop ladder, a bleed on
    /// every hit, the whip skill, and an icon pose that hangs its fall
    /// chains down from the handle.
    /// </summary>
    internal sealed class FloggerItems : WeaponFamily
	{
		public override string Family { get { return "Flogger"; } }
		protected override Vector3 Rotation { get { return ModSettings.FloggerRotation; } }
		protected override float Grip { get { return ModSettings.FloggerGrip.Value; } }
		protected override float Scale { get { return ModSettings.FloggerScale.Value; } }
		protected override HitSound HitSound { get { return HitSound.FloggerSlap; } }

		// the icon is turned about z by this many degrees
		private const float IconHandleAngle = 110f;
		protected override Quaternion IconRotation { get { return Quaternion.Euler(0f, 0f, IconHandleAngle); } }
		protected override System.Action<Transform, Transform[]> PoseForIcon { get { return HangForIcon; } }

		/// <summary>
		/// Before the icon is taken, each chain root (a bone named "..._0"
		/// with a child) is turned so its first segment points straight down
		/// once the icon rotation is applied. The chains are fanned 2.5
		/// degrees apart about the root's forward axis, in groups of five.
		/// </summary>
		private static void HangForIcon(Transform root, Transform[] bones)
		{
			Vector3 down = Quaternion.Inverse(Quaternion.Euler(0f, 0f, IconHandleAngle)) * Vector3.down;
			int handles = 0;
			for (int i = 0; i < bones.Length; i++)
			{
				Transform bone = bones[i];
				if (!bone.name.EndsWith("_0")) continue;
				Transform tip = bone.childCount > 0 ? bone.GetChild(0) : null;
				if (tip == null) continue;
				Vector3 restDir = tip.position - bone.position;
				// fanned by the chain's place in its group of five
				Vector3 aim = Quaternion.AngleAxis((handles % 5 - 2) * 2.5f, root.forward) * down;
				bone.rotation = Quaternion.FromToRotation(restDir, aim) * bone.rotation;
				handles++;
			}
			ModLog.Verbose("FloggerItems: icon pose - " + handles + " fall chain(s) hanging straight down from the collar");
		}

		protected override float MainDamage(int rank) { return Ladder.CropBlunt(rank); }

		protected override bool ApplyDamage(ItemDrop.ItemData.SharedData shared, int rank, string name)
		{
			float crop = Ladder.CropBlunt(rank);
			float bleed = Ladder.CropBleedPerSecond(rank);
			shared.m_damages = new HitData.DamageTypes { m_slash = crop };
			shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = Ladder.BluntPerLevel };
			var effect = Bleed.Create(name, bleed, 5);
			shared.m_attackStatusEffect = effect;
			shared.m_attackStatusEffectChance = effect != null ? 1f : 0f;
			ModLog.Verbose("FloggerItems: " + name + " slash " + crop.ToString("0.#") + " + bleed " + bleed.ToString("0.#")
				+ "/s for " + 5.ToString() + " s (effect " + (effect != null ? effect.name : "none") + ")");
			return Mathf.Approximately(shared.m_damages.m_slash, crop) && effect != null;
		}

		protected override void ApplyExtras(ItemDrop.ItemData.SharedData shared, int rank, string name)
		{
			shared.m_skillType = WhipSkill.ForItems;
			ModLog.Verbose("FloggerItems: " + name + " skill " + shared.m_skillType.ToString());
		}
	}
}
