using Fensaro.Common;
using UnityEngine;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Bleed capable of damaging targets. Bleeding does not stack - hits
    /// landing while a bleed still has ticks left are ignored.
    /// </summary>
    public class SE_WhipItUpBleed : StatusEffect
	{
		public float m_damagePerTick = 10f;
		public float m_tickInterval = 1f;
		public int m_ticksTotal = 5;

		// how far through the bleed we are, in ticks
		private float _tickTimer;
		private int _ticksDone;
		private Character _attacker;

		// true while ticks remain
		private bool IsBleeding { get { return _ticksDone < m_ticksTotal; } }

		/// <summary>fixed tick cadence, damage worked out so the bleed totals <paramref name="damagePerSecond"/> * <paramref name="seconds"/></summary>
		public void Configure(float damagePerSecond, float seconds)
		{
			m_tickInterval = 1f;
			m_damagePerTick = damagePerSecond * m_tickInterval;
			m_ticksTotal = Mathf.Max(1, Mathf.RoundToInt(seconds / m_tickInterval));
			// small margin over the final tick so a frame running slightly late
			// can't expire the bleed before its last tick lands
			m_ttl = m_ticksTotal * m_tickInterval + 0.5f * m_tickInterval;
		}

		public override void SetAttacker(Character attacker)
		{
			base.SetAttacker(attacker);
			_attacker = attacker;
		}

		public override void Setup(Character character)
		{
			base.Setup(character);
			_tickTimer = m_tickInterval;
			_ticksDone = 0;
			ModLog.Verbose("Bleed: '" + name + "' started on '" + (character != null ? character.name : "null")
				+ "': " + m_damagePerTick.ToString("0.#") + " x " + m_ticksTotal.ToString());
		}

		/// <summary>
		/// Already bleeding -> the hit is ignored, entirely: no timer refresh
		/// and no zeroing of accumulated tick time. Only an expired bleed
		/// restarts.
		/// </summary>
		public override void ResetTime()
		{
			if (IsBleeding)
			{
				ModLog.Verbose("Bleed: '" + name + "' hit again while bleeding - ignored");
				return;
			}
			base.ResetTime();
			_ticksDone = 0;
			_tickTimer = m_tickInterval;
		}

		/// <summary>
		/// Refuses a fresh bleed when one of the character's SE_WhipItUpBleed
		/// instances is still running its ticks.
		/// </summary>
		public override bool CanAdd(Character character)
		{
			SEMan sEMan = (character != null) ? character.GetSEMan() : null;
			var statusEffects = (sEMan != null) ? sEMan.GetStatusEffects() : null;
			SE_WhipItUpBleed blocker = null;
			if (statusEffects != null)
			{
				foreach (var item in statusEffects)
				{
					if (item is SE_WhipItUpBleed bleed && bleed.IsBleeding)
					{
						blocker = bleed;
						break;
					}
				}
			}
			if (blocker != null)
			{
				ModLog.Verbose("Bleed: '" + name + "' not applied to '" + character.name
					+ "': '" + blocker.name + "' is still bleeding");
			}
			return blocker == null && base.CanAdd(character);
		}

		public override void UpdateStatusEffect(float dt)
		{
			base.UpdateStatusEffect(dt);
			if (m_character == null || !IsBleeding) return;

			_tickTimer -= dt;
			if (_tickTimer > 0f) return;
			_tickTimer += m_tickInterval;
			_ticksDone++;

			ModLog.Verbose("Bleed: '" + name + "' tick " + _ticksDone.ToString() + "/" + m_ticksTotal.ToString()
				+ " on '" + m_character.name + "' for " + m_damagePerTick.ToString("0.#"));
			var hit = new HitData();
			hit.m_point = m_character.GetCenterPoint();
			hit.m_damage.m_damage = m_damagePerTick;
			hit.m_hitType = HitData.HitType.Undefined;
			if (_attacker != null) hit.SetAttacker(_attacker);
			m_character.ApplyDamage(hit, showDamageText: true, triggerEffects: false);
		}
	}
}
