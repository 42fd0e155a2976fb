using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// Wurm Glaive. A short throw at the tracked enemy that sends the wurm (WurmGlaive). With no
    /// live target at entry it returns the secondary stock and ends at once.
    /// </summary>
    public class EchoWurmGlaive : BaseSkillState
    {
        const float Dur = 0.35f;
        HurtBox targetHb;

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write(HurtBoxReference.FromHurtBox(targetHb));
        }
        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            targetHb = r.ReadHurtBoxReference().ResolveHurtBox();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            HuntressTracker tracker = GetComponent<HuntressTracker>();
            if (isAuthority || !targetHb)
                if (tracker) targetHb = tracker.GetTrackingTarget();
            HurtBox hb = targetHb;
            CharacterBody target = hb && hb.healthComponent && hb.healthComponent.alive ? hb.healthComponent.body : null;
            if (!target)
            {
                // whiff: hand the cast back
                if (isAuthority && skillLocator && skillLocator.secondary)
                    skillLocator.secondary.AddOneStock();
                if (isAuthority)
                    outer.SetNextStateToMain();
                return;
            }
            Vector3 d = target.corePosition - transform.position; d.y = 0f;
            if (characterDirection && d.sqrMagnitude > 0.01f) characterDirection.forward = d.normalized;
            PlayCrossfade("FullBody, Override", "PrimaryStrikeRight", "SwordSwipe.playbackRate", Dur * 1.6f, 0.05f);
            Util.PlaySound("Play_Boss_Providence_Primary_SwordLunge_SwordSwingRight", gameObject);
            // Created on every instance; only the authority's wurm deals damage.
            WurmGlaive.Create(characterBody, target, isAuthority);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Dur) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (!outer.destroying) PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// The wurm's flight: it arcs from the Echo's feet to its target, homing on it, hits it, then
    /// bounces to the furthest enemy in range not yet hit, until WurmGlaiveTargets hits. Its head
    /// carries the pass attack (one hit per enemy per cast). The visual follows the head.
    /// </summary>
    public class WurmGlaive : MonoBehaviour
    {
        CharacterBody owner, target;
        bool authority, crit;
        TeamIndex team;
        WurmVisual w;
        OverlapAttack pass;
        Vector3 from, to, pos;
        float t;
        readonly HashSet<CharacterBody> hit = new();

        internal static void Create(CharacterBody owner, CharacterBody target, bool authority)
        {
            var g = new GameObject("EchoWurmGlaive").AddComponent<WurmGlaive>();
            g.owner = owner;
            g.target = target;
            g.authority = authority;
            g.team = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player;
            g.from = g.pos = g.to = owner.footPosition;
            g.crit = owner.RollCrit();
            // The tail trails straight down into the ground below the start.
            g.w = WurmVisual.Create(new List<Vector3> { g.pos + Vector3.down * 2f, g.pos }, 2f);
            if (!authority) return;
            // The glaive's own object is the hit box around the head.
            g.transform.localScale = Vector3.one * (2f * EchoProvidencePlugin.cGlaivePassRadius.Value);
            var hg = g.gameObject.AddComponent<HitBoxGroup>();
            hg.groupName = "EchoWurmGlaive";
            hg.hitBoxes = new[] { g.gameObject.AddComponent<HitBox>() };
            g.pass = new OverlapAttack
            {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                teamIndex = g.team,
                damage = owner.damage * EchoProvidencePlugin.cGlaivePassDamage.Value,
                procCoefficient = 0.5f,
                hitEffectPrefab = Fx.contactHit,
                hitBoxGroup = hg,
                isCrit = g.crit,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary)
            };
        }

        void FixedUpdate()
        {
            if (target && target.healthComponent.alive) to = target.corePosition;
            // t runs 0→1 over the leg at WurmGlaiveSpeed; the arc peaks at a fifth of the leg.
            float len = Mathf.Max(1f, Vector3.Distance(from, to));
            t = Mathf.Min(1f, t + EchoProvidencePlugin.cGlaiveSpeed.Value * Time.fixedDeltaTime / len);
            pos = Vector3.Lerp(from, to, t) + Vector3.up * (0.8f * len * t * (1f - t));
            transform.position = pos;
            if (w) { w.Add(pos); w.head = w.PathLength; }
            if (pass != null && owner) pass.Fire();
            if (t < 1f) return;

            if (w) w.burstAt = w.PathLength;
            // Each hit is 10% stronger than the one before.
            if (authority && owner && target && target.healthComponent.alive)
                new BlastAttack
                {
                    attacker = owner.gameObject,
                    inflictor = owner.gameObject,
                    teamIndex = team,
                    position = to,
                    radius = 1f + target.radius,
                    baseDamage = owner.damage * EchoProvidencePlugin.cGlaiveDamage.Value * Mathf.Pow(1.1f, hit.Count),
                    baseForce = 500f,
                    crit = crit,
                    procCoefficient = 1f,
                    falloffModel = BlastAttack.FalloffModel.None,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary)
                }.Fire();
            hit.Add(target);

            // Bounce: the furthest live enemy within range of this hit, not hit yet.
            CharacterBody next = null;
            float best = -1f, range = EchoProvidencePlugin.cGlaiveRange.Value;
            if (hit.Count < EchoProvidencePlugin.cGlaiveTargets.Value)
                foreach (var b in CharacterBody.readOnlyInstancesList)
                {
                    if (!b || hit.Contains(b) || !b.healthComponent || !b.healthComponent.alive) continue;
                    if (b.teamComponent && b.teamComponent.teamIndex == team) continue;
                    float dd = (b.corePosition - to).sqrMagnitude;
                    if (dd <= range * range && dd > best) { best = dd; next = b; }
                }
            if (next) { target = next; from = pos; t = 0f; return; }

            // Done: the wurm swims on past the last hit and is gone once its tail passes it.
            if (w) { w.speed = EchoProvidencePlugin.cGlaiveSpeed.Value; w.dieAfter = w.PathLength; }
            Destroy(gameObject);
        }
    }
}
