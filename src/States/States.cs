/*
 * Defines the four skill states the character's skill slots activate: a cone sweep, a forward
 * wave, and two radial blasts centred on the body. Each state plays its animation and sound on
 * entry. In FixedUpdate it fires its effect once, when fixedAge passes a set fraction of its
 * duration, and a _fired flag stops it from firing again. Visual effects run on every instance,
 * but damage is dealt only where NetworkServer.active is true, using sizes and coefficients read
 * from TidehunterPlugin.Cfg at that moment. Only the authority instance ends the state, by
 * returning the machine to its main state.
 */
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using TidehunterMod.States;

namespace TidehunterMod.States
{
    /// <summary>
    /// Primary attack. Its duration shrinks with attack speed, and because its minimum interrupt
    /// priority is Any, any other state can cut it short.
    /// </summary>
    public sealed class TidehunterSweep : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is floored at 0.4 so that low values cannot stretch the swing without
            // bound. At attack speed 2.0 the duration is 0.62 / 2 = 0.31 s; at 0.2 it is 0.62 /
            // 0.4 = 1.55 s.
            _duration = 0.62f / Mathf.Max(0.4f, attackSpeedStat);
            TidehunterModelAnimator.PlaySkill(base.characterBody, "attack1", _duration);
            TidehunterAudio.Play(TidehunterFx.NextPrimarySound(), base.transform.position, 1f,
                TidehunterAudio.Channel.Primary);
            // Keeps the body turned toward the aim direction for 2 seconds while the swing plays.
            StartAimMode(base.GetAimRay(), 2f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The hit lands once, at 34% of the duration: with 0.31 s that is about 0.105 s in.
            // This check runs before the exit check below, so a tick that reaches both thresholds
            // still fires the hit first.
            if (!_fired && base.fixedAge >= _duration * 0.34f)
            {
                _fired = true;
                var aim = GetAimRay();
                TidehunterFx.Arc(base.characterBody, aim.direction);
                // Only the server applies damage; every other instance shows just the arc effect.
                if (NetworkServer.active)
                {
                    var cfg = TidehunterPlugin.Cfg;
                    float range = cfg.PrimaryRange.Value;
                    // When enabled, the configured range goes through TidehunterScaling.Radius,
                    // which floors it at 0.5 and adds the max-health bonus.
                    if (cfg.HealthRadiusAppliesToPrimary.Value)
                        range = TidehunterScaling.Radius(base.characterBody, range);
                    TidehunterCombat.Cone(base.characterBody, aim.direction, range,
                        cfg.PrimaryAngle.Value, cfg.PrimaryCoefficient.Value,
                        DamageSource.Primary);
                }
            }
            // Only the authority instance returns the machine to its main state once the full
            // duration has passed.
            if (base.fixedAge >= _duration && base.isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        /// <summary>
        /// Set in OnEnter from attack speed; both the hit time and the exit time are derived from
        /// it.
        /// </summary>
        private float _duration;
        /// <summary>
        /// Limits the hit to one per activation, since FixedUpdate keeps running after the
        /// threshold is passed.
        /// </summary>
        private bool _fired;
    }

    /// <summary>
    /// Secondary attack: a wave along the aim direction that also hands a debuff duration to
    /// TidehunterCombat.Wave.
    /// </summary>
    public sealed class TidehunterGush : BaseSkillState
    {
        private const float BaseDuration = 0.50f;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is floored at 0.35 here. At attack speed 1 the state lasts 0.5 s and
            // the wave fires at 0.5 × 0.32 = 0.16 s.
            _duration = BaseDuration / Mathf.Max(0.35f, attackSpeedStat);
            TidehunterModelAnimator.PlaySkill(base.characterBody, "gush", _duration);
            TidehunterAudio.Play(TidehunterFx.GushSound, base.transform.position, 1f, TidehunterAudio.Channel.Skill);
            StartAimMode(base.GetAimRay(), 3f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!_fired && base.fixedAge >= _duration * 0.32f)
            {
                _fired = true;
                var aim = GetAimRay();
                var cfg = TidehunterPlugin.Cfg;
                TidehunterFx.GushWave(base.characterBody, aim.direction);
                if (NetworkServer.active)
                {
                    // Width and length are floored at 3 and 6 before any bonus is added. With
                    // width 5, length 20 and a bonus of 1.5, the wave becomes 6.5 wide and 23
                    // long, because length takes twice the bonus.
                    float width = Mathf.Max(3f, cfg.GushWidth.Value);
                    float length = Mathf.Max(6f, cfg.GushLength.Value);
                    if (cfg.HealthRadiusAppliesToGush.Value)
                    {
                        float bonus = TidehunterScaling.BonusRadius(base.characterBody);
                        width += bonus;
                        length += bonus * 2f;
                    }
                    TidehunterCombat.Wave(base.characterBody, aim.direction,
                        width, length,
                        cfg.GushCoefficient.Value, DamageSource.Secondary,
                        cfg.GushDebuffDuration.Value);
                }
            }
            if (base.fixedAge >= _duration && base.isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }

        private float _duration;
        private bool _fired;
    }

    /// <summary>
    /// Utility radial blast. Its timing uses the fixed BaseDuration, so attack speed does not
    /// change it: the hit lands at 0.58 × 0.42 ≈ 0.24 s and the state ends at 0.58 s.
    /// </summary>
    public sealed class TidehunterAnchorSmash : BaseSkillState
    {
        private const float BaseDuration = 0.58f;

        public override void OnEnter()
        {
            base.OnEnter();
            TidehunterModelAnimator.PlaySkill(base.characterBody, "anchor", BaseDuration);
            TidehunterAudio.Play(TidehunterFx.AnchorSound, base.transform.position, 1f, TidehunterAudio.Channel.Skill);
            StartAimMode(base.GetAimRay(), 2f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!_fired && base.fixedAge >= BaseDuration * 0.42f)
            {
                _fired = true;
                var cfg = TidehunterPlugin.Cfg;
                TidehunterFx.AnchorRing(base.characterBody);
                if (NetworkServer.active)
                {
                    float radius = cfg.AnchorRadius.Value;
                    if (cfg.HealthRadiusAppliesToAnchor.Value)
                        radius = TidehunterScaling.Radius(base.characterBody, radius);
                    // Passes 0 as the last argument, where Ravage passes its stun time.
                    TidehunterCombat.Radial(base.characterBody,
                        radius,
                        cfg.AnchorCoefficient.Value, DamageSource.Utility, 0f);
                }
            }
            if (base.fixedAge >= BaseDuration && base.isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }

        private bool _fired;
    }

    /// <summary>
    /// Special radial blast. Like Anchor Smash it has fixed timing, but it lasts longer, hits at
    /// 0.95 × 0.38 ≈ 0.36 s, and adds a stun.
    /// </summary>
    public sealed class TidehunterRavage : BaseSkillState
    {
        private const float BaseDuration = 0.95f;

        public override void OnEnter()
        {
            base.OnEnter();
            TidehunterModelAnimator.PlaySkill(base.characterBody, "ravage", BaseDuration);
            TidehunterAudio.Play(TidehunterFx.RavageSound, base.transform.position, 1f, TidehunterAudio.Channel.Skill);
            StartAimMode(base.GetAimRay(), 3f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!_fired && base.fixedAge >= BaseDuration * 0.38f)
            {
                _fired = true;
                var cfg = TidehunterPlugin.Cfg;
                TidehunterFx.Ravage(base.characterBody);
                if (NetworkServer.active)
                {
                    float radius = cfg.RavageRadius.Value;
                    if (cfg.HealthRadiusAppliesToRavage.Value)
                        radius = TidehunterScaling.Radius(base.characterBody, radius);
                    // The stun length is the same RavageStun config value that the description
                    // tokens print.
                    TidehunterCombat.Radial(base.characterBody,
                        radius,
                        cfg.RavageCoefficient.Value, DamageSource.Special, cfg.RavageStun.Value);
                }
            }
            if (base.fixedAge >= BaseDuration && base.isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }

        private bool _fired;
    }
}
