/*
 * A skill state that holds the body nearly still while it charges, then fires one blast centred on
 * the body and a ring of flare projectiles, and hands back to the main state. OnEnter sets both
 * timings from attack speed and, on the server, adds a short armour buff. FixedUpdate fires the
 * pulse once, when fixedAge passes chargeDuration, and leaves after endDuration more. Animation
 * and sound play on every instance, but Pulse runs only on the authority, so damage and
 * projectiles are spawned once.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EchoProvidencePlayable
{
    // Final Charge: large centered blast plus a full ring of flares.
    public class EchoJudgement : BaseSkillState
    {
        private float chargeDuration;
        private float endDuration;
        private bool pulsed;

        public override void OnEnter()
        {
            base.OnEnter();
            // Both windows shrink with attack speed: at attackSpeedStat 1.5 the charge lasts 0.4
            // s, the end 0.3 s, and the whole state 0.7 s.
            chargeDuration = 0.6f / attackSpeedStat;
            endDuration = 0.45f / attackSpeedStat;
            PlayCrossfade("FullBody, Override", "FinalCharge, Start", 0.1f);
            Util.PlaySound("Play_Boss_Providence_MalachiteMine_WarningGrow", gameObject);

            if (NetworkServer.active && characterBody)
            {
                // The buff lasts 0.2 s past the charge, so it still covers the moment of the
                // pulse; it is added only where NetworkServer.active holds.
                characterBody.AddTimedBuff(RoR2Content.Buffs.ArmorBoost, chargeDuration + 0.2f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // hold position while casting
            if (isAuthority && characterMotor)
            {
                // Downward speed is capped at 2 units per second while upward speed is kept, and
                // movement input is cleared, so the caster sinks slowly at most.
                characterMotor.velocity.y = Mathf.Max(characterMotor.velocity.y, -2f);
                characterMotor.moveDirection = Vector3.zero;
            }
            if (!pulsed && fixedAge >= chargeDuration)
            {
                // The flag makes the pulse fire once, since fixedAge keeps passing chargeDuration
                // on every later tick.
                pulsed = true;
                // The pulse clip is stretched over twice the end window, so it is still playing
                // when the state exits.
                PlayAnimation("FullBody, Override", "FinalCharge, Pulse", "FinalCharge.playbackRate", endDuration * 2f);
                Util.PlaySound("Play_Boss_Providence_MalachiteMine_Explode", gameObject);
                if (isAuthority)
                {
                    Pulse();
                }
            }
            if (isAuthority && fixedAge >= chargeDuration + endDuration)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Pulse()
        {
            float radius = EchoProvidencePlugin.cJudgementRadius.Value;
            Vector3 pos = characterBody.corePosition;
            // One crit roll is shared by the blast and every flare.
            bool crit = RollCrit();

            // With FalloffModel.None every target inside the radius takes full damage, and tagging
            // it DamageSource.Special lets Special-based achievements count it.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = pos,
                radius = radius,
                baseDamage = damageStat * EchoProvidencePlugin.cJudgementDamage.Value,
                baseForce = 1800f,
                bonusForce = Vector3.up * 1200f,
                crit = crit,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special),
                damageColorIndex = DamageColorIndex.Default,
            }.Fire();

            // pulse effect + camera shake
            var prov = GetComponent<ProvidenceController>();
            // The visual effect needs a ProvidenceController with a pulse prefab and is scaled to
            // the blast radius.
            if (prov && prov.pulseEffectPrefab)
                EffectManager.SpawnEffect(prov.pulseEffectPrefab,
                    new EffectData { origin = characterBody.footPosition, scale = radius }, true);
            EchoProvidencePlugin.Shake(pos, 1.2f, .35f, 30f);

            // flare ring: projectiles spread over a full circle
            GameObject flare = prov ? prov.pulseProjectilePrefab : null;
            int n = EchoProvidencePlugin.cJudgementFlares.Value;
            // A flare count of zero or less, or no projectile prefab, skips the ring.
            if (flare && n > 0)
            {
                // Falls back to the transform's forward when there is no characterDirection.
                Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
                for (int i = 0; i < n; i++)
                {
                    // Each flare aims forward tilted 35 degrees upward, then turned about world up
                    // in even steps: with n = 8 the steps are 45 degrees, and each flare spawns
                    // 1.5 units out along its own direction.
                    Vector3 dir = Quaternion.AngleAxis(360f / n * i, Vector3.up)
                        * Vector3.RotateTowards(forward, Vector3.up, 35f * Mathf.Deg2Rad, 0f);
                    ProjectileManager.instance.FireProjectile(flare, pos + dir * 1.5f, Util.QuaternionSafeLookRotation(dir),
                        gameObject, damageStat * EchoProvidencePlugin.cJudgementFlareDamage.Value, 100f, crit);
                }
            }
        }

        public override void OnExit()
        {
            // No crossfade is played while the state machine is being destroyed.
            if (!outer.destroying)
            {
                PlayCrossfade("FullBody, Override", "BufferEmpty", 0.25f);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
