/*
 * Deals a fixed number of damage ticks to a character and keeps the effect from restarting or
 * stacking while ticks remain. Bleed.Create builds an instance, runs Configure to turn a
 * per-second rate and a duration into tick damage, tick count and lifetime, then registers it,
 * returning null if registration is refused. Setup zeroes the counters when the effect starts on a
 * character, and UpdateStatusEffect counts a timer down and applies one HitData each time it
 * expires. ResetTime and CanAdd both rely on IsBleeding, which stays true until the last tick has
 * been dealt.
 */
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// A damage-over-time status effect. It deals m_damagePerTick every m_tickInterval seconds,
    /// m_ticksTotal times, and derives from the abstract StatusEffect directly.
    ///   - Same-name rule: while one of this exact effect is still running on a character, a repeat
    ///     application does not reset it, so re-hitting a bleeding target doesn't restart the timer.
    ///   - Cross-effect rule: it is not added to a character that is already bleeding from any
    ///     effect of this kind.
    ///
    /// No graphics: m_icon and m_startEffects are left unassigned, so this works without an asset bundle.
    /// </summary>
    public class SE_WhipItUpBleed : StatusEffect
    {
        /// <summary>
        /// The defaults are 10 damage every second for 5 ticks, and Configure overwrites all three.
        /// </summary>
        public float m_damagePerTick = 10f;
        public float m_tickInterval = 1f;
        public int m_ticksTotal = 5;

        /// <summary>
        /// Holds the seconds left until the next tick; Setup and ResetTime set it back to a full
        /// interval.
        /// </summary>
        private float _tickTimer;
        private int _ticksDone;
        /// <summary>
        /// Kept so that each tick's HitData can name the attacker given through SetAttacker.
        /// </summary>
        private Character _attacker;

        /// <summary>
        /// Stays true until the last tick is dealt. It gates re-application in ResetTime, stacking
        /// in CanAdd and damage in UpdateStatusEffect.
        /// </summary>
        private bool IsBleeding => _ticksDone < m_ticksTotal;

        public void Configure(float damagePerSecond, float seconds)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every(key: "SE_WhipItUpBleed.Configure", seconds: 2.0, message: $"SE_WhipItUpBleed.Configure(damagePerSecond={damagePerSecond}, seconds={seconds})");
            }

            m_tickInterval = 1f;
            m_damagePerTick = damagePerSecond * m_tickInterval;
            // Example: Configure(8, 4.4) gives 8 damage per tick, RoundToInt(4.4) = 4 ticks and an
            // m_ttl of 4.5 s. A duration of 0.2 s rounds to 0 ticks and is raised to 1.
            m_ticksTotal = Mathf.Max(1, Mathf.RoundToInt(seconds / m_tickInterval));
            // Status effect time is ticks * tick interval, plus half an interval of slack.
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
            // Starting the timer at a full interval makes the first damage land one interval after
            // application, not at once.
            _tickTimer = m_tickInterval;
            _ticksDone = 0;
            ModLog.Verbose(message: $"Bleed: '{name}' started on '{(character != null ? character.name : "null")}': {m_damagePerTick:0.#} x {m_ticksTotal}");
        }

        // Same-name rule: re-applying an effect that is still ticking must not restart it, or a
        // repeatedly-hit target would never finish bleeding.
        public override void ResetTime()
        {
            if (IsBleeding)
            {
                ModLog.Verbose(message: $"Bleed: '{name}' hit again while bleeding - ignored");
                return;
            }

            // This is reached only after every tick has been dealt, so a later application
            // restarts the lifetime and the tick count together.
            base.ResetTime();
            _ticksDone = 0;
            _tickTimer = m_tickInterval;
        }

        // Cross-effect rule: refuse to stack on top of ANY bleeding effect on the target, not just a
        // copy of this one, so two bleed sources can't pile two tick streams onto one body.
        public override bool CanAdd(Character character)
        {
            var seMan = character != null ? character.GetSEMan() : null;
            var existing = seMan != null ? seMan.GetStatusEffects() : null;
            SE_WhipItUpBleed bleeding = null;
            if (existing != null)
            {
                foreach (var se in existing)
                {
                    // The extra != null goes through Unity's overloaded equality, so a destroyed
                    // instance is skipped. The first live bleeding effect found is enough to
                    // refuse.
                    if (se is SE_WhipItUpBleed bleed && bleed != null && bleed.IsBleeding)
                    {
                        bleeding = bleed;
                        break;
                    }
                }
            }

            if (bleeding != null)
            {
                ModLog.Verbose(message: $"Bleed: '{name}' not applied to '{character.name}': '{bleeding.name}' is still bleeding");
            }

            // The base check is consulted only when no other bleed is still ticking.
            return bleeding == null && base.CanAdd(character);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null || !IsBleeding)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(message: $"SE_WhipItUpBleed.UpdateStatusEffect: returns (line 67) - inputs (dt={dt})");
                }

                return;
            }

            _tickTimer -= dt;
            // Example with a 1 s interval: a timer of 0.05 and a dt of 0.1 give -0.05. Adding the
            // interval below leaves 0.95, so the overshoot carries into the next tick instead of
            // drifting.
            if (_tickTimer > 0f)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(message: $"SE_WhipItUpBleed.UpdateStatusEffect: returns (line 69) - inputs (dt={dt})");
                }

                return;
            }

            _tickTimer += m_tickInterval;
            // At most one tick is dealt per call, even when dt exceeds the interval.
            _ticksDone++;
            ModLog.Verbose(message: $"Bleed: '{name}' tick {_ticksDone}/{m_ticksTotal} on '{m_character.name}' for {m_damagePerTick:0.#}");

            var hit = new HitData();
            hit.m_point = m_character.GetCenterPoint();
            hit.m_damage.m_damage = m_damagePerTick;
            hit.m_hitType = HitData.HitType.Undefined;
            if (_attacker != null)
            {
                hit.SetAttacker(_attacker);
            }

            m_character.ApplyDamage(hit, showDamageText: true, triggerEffects: false);
        }
    }

    internal static class Bleed
    {
        /// <summary>
        /// Build and register one bleed effect for an item, returning null if registration
        /// refuses - the caller must tolerate that and treat it as "this item has no Bleed".
        /// </summary>
        public static SE_WhipItUpBleed Create(string itemName, float damagePerSecond, float seconds)
        {
            var se = ScriptableObject.CreateInstance<SE_WhipItUpBleed>();
            // For an itemName of "Whip" this yields "SE_Whip_Bleed", which is the name shown in
            // the log lines.
            se.name = "SE_" + itemName + "_Bleed";
            se.Configure(damagePerSecond, seconds);
            se.m_name = "Bleeding";
            // The tooltip shows the raw arguments, while the damage comes from the rounded tick
            // count. For example, seconds = 4.4 displays 4.4 but deals 4 ticks.
            se.m_tooltip = $"Bleeding: {damagePerSecond:0.#} damage per second for {seconds:0.#} seconds.";
            // m_icon and m_startEffects stay unassigned - no graphics, so this works without an asset bundle.

            bool ok = KyStatusEffects.Add(se);
            if (!ok)
            {
                ModLog.Warn(message: $"Bleed: KyStatusEffects did not accept '{se.name}' - {itemName} will not make targets bleed");
                return null;
            }

            ModLog.Verbose(message: $"Bleed: '{se.name}' registered ({damagePerSecond:0.#}/s x {seconds} s)");
            return se;
        }
    }
}
