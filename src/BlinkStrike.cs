/*
 * Runs a targeted blink-and-slash secondary skill and the kill-based cooldown cut tied to it.
 * EchoBlinkStrike takes the tracker's target, vanishes, teleports beside and above it, hangs
 * briefly, then drives the body down to the ground below the target and fires two blasts there;
 * with no living target at entry it returns the stock and ends at once. Only the slash blast
 * carries the SlashType modded damage type. BlinkRefund watches deaths on the server for that type
 * and messages clients so the owning client shortens the secondary's recharge.
 * BlinkRefundTracker's cast counter, raised once per targeted cast, limits that cut to one per
 * cast.
 */
using System;
using EntityStates;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace EchoProvidencePlayable
{
    public class EchoBlinkStrike : BaseSkillState
    {
        /// <summary>
        /// Phases advance Vanish, Hang, Slash, Recover through Next, which also resets phaseAge to
        /// zero.
        /// </summary>
        private enum Phase { Vanish, Hang, Slash, Recover }

        /// <summary>
        /// Phase lengths in seconds, measured against phaseAge, which does not advance during
        /// hitstop.
        /// </summary>
        private const float VanishDur = 0.14f, HangDur = 0.17f,
                            SlashMaxDur = 0.20f, RecoverDur = 0.30f, NoTargetRecover = 0.12f;

        private Phase phase;
        /// <summary>
        /// Seconds since the last Next call; frozen while hitstop is above zero.
        /// </summary>
        private float phaseAge;

        private CharacterBody target;
        private HurtBox targetHb;
        /// <summary>
        /// hidden mirrors whether Hide has added to the invisibility and hurtbox counters, so those
        /// counters only change in matched pairs; impacted keeps Impact to a single call per cast.
        /// </summary>
        private bool hasTarget, hidden, impacted;
        /// <summary>
        /// Set when Slash begins; the Slash phase eases the body from slashStart to slashEnd.
        /// </summary>
        private Vector3 slashStart, slashEnd;
        private CharacterModel model;
        private HurtBoxGroup hurtBoxes;
        /// <summary>
        /// Seconds of freeze left after impact; while positive, no phase logic runs.
        /// </summary>
        private float hitstop;

        // ---------------- networking ----------------
        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            // Sends the chosen target's hurtbox so other instances of this state act on the same
            // target as the authority.
            w.Write(HurtBoxReference.FromHurtBox(targetHb));
        }
        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            // May resolve to nothing if the hurtbox no longer exists here; OnEnter then falls back
            // to the local tracker.
            targetHb = r.ReadHurtBoxReference().ResolveHurtBox();
        }

        // ---------------- entry ----------------
        public override void OnEnter()
        {
            base.OnEnter();

            HuntressTracker tracker = GetComponent<HuntressTracker>();
            // The authority always reads its own tracker; other instances only do so when no
            // hurtbox arrived through deserialization.
            if (isAuthority || !targetHb)
                if (tracker) targetHb = tracker.GetTrackingTarget();

            HurtBox hb = targetHb;
            // A target counts only while its health component is alive; a dead or missing one
            // makes the cast a whiff.
            target = hb && hb.healthComponent && hb.healthComponent.alive ? hb.healthComponent.body : null;
            hasTarget = target;
            if (isAuthority && hasTarget)
            {
                BlinkRefundTracker bt = GetComponent<BlinkRefundTracker>()
                                        ?? gameObject.AddComponent<BlinkRefundTracker>();
                // Only the authority raises castId, and the refund message is acted on only where
                // the body has effective authority, so both sides of the castId check live on the
                // same machine.
                bt.castId++;
            }

            if (!hasTarget)
            {
                // whiff: hand the cast back
                if (isAuthority && skillLocator && skillLocator.secondary)
                    skillLocator.secondary.AddOneStock();
                // Non-authority instances just return and wait for the authority's state change.
                if (isAuthority)
                    outer.SetNextStateToMain();
                return;
            }

            Transform mt = GetModelTransform();
            if (mt)
            {
                model = mt.GetComponent<CharacterModel>();
                hurtBoxes = mt.GetComponent<HurtBoxGroup>();
            }

            PlayCrossfade("FullBody, Override", "Teleport Out", "Teleport.playbackRate", 0.196f, 0.04f);
            Util.PlaySound("Play_Boss_Providence_Primary_Desperation_Vanish", gameObject);
            Fx.Spawn(Fx.blinkOut, characterBody.corePosition, transform.rotation);
            EchoAfterimage.CreateFading(characterBody);
            // 0.61 s is just over the 0.60 s sum of Vanish 0.14, Hang 0.17, Slash 0.20 and the
            // 0.09 impact hitstop; buffs are only added on the server.
            if (NetworkServer.active)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.61f);

            // Clears carried momentum before the blink; FixedUpdate keeps velocity at zero until
            // Recover.
            if (isAuthority && characterMotor)
                characterMotor.velocity = Vector3.zero;
        }

        private void Hide(bool h)
        {
            // The early return keeps the counters balanced: a second Hide(true), or Hide(false)
            // while visible, changes nothing, so OnExit can call it unconditionally.
            if (h == hidden) return;
            hidden = h;
            int d = h ? 1 : -1;
            if (model) model.invisibilityCount += d;
            if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter += d;
        }

        private void Next(Phase p) { phase = p; phaseAge = 0f; Trace("phase " + p); }

        private static void Trace(string m) => EchoProvidencePlugin.Log.LogDebug("[blinktrace] " + m);

        // ---------------- update ----------------
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasTarget) return;   // whiff already queued main

            float dt = GetDeltaTime();

            // Hitstop freezes the whole state, phaseAge included, so the 0.09 s after impact does
            // not count toward Recover's 0.30 s.
            if (hitstop > 0f)
            {
                hitstop -= dt;
                if (characterMotor && isAuthority) characterMotor.velocity = Vector3.zero;
                return;
            }

            phaseAge += dt;
            // Holds the body still in every phase but Recover; Slash moves it by setting position
            // directly rather than through velocity.
            if (isAuthority && characterMotor && phase != Phase.Recover)
                characterMotor.velocity = Vector3.zero;

            switch (phase)
            {
                case Phase.Vanish:
                    // The body turns invisible and loses its hurtboxes partway through Vanish, at
                    // 0.077 s of its 0.14 s.
                    if (phaseAge >= 0.077f) Hide(true);
                    if (phaseAge >= VanishDur)
                    {
                        // Only the authority moves the body; Appear runs on every instance so
                        // visibility and effects match everywhere.
                        if (isAuthority) Teleport();
                        Appear();
                        Next(hasTarget ? Phase.Hang : Phase.Recover);
                    }
                    break;

                case Phase.Hang:
                    FaceTarget();
                    if (phaseAge >= HangDur)
                    {
                        Next(Phase.Slash);
                        PlayAnimation("FullBody, Override", "Down Slam, Slash", "DownSlam.playbackRate", 0.44f, 0f);
                        Util.PlaySound("Play_Boss_Providence_Primary_SwordLunge_SwordSwingRight", gameObject);
                        Fx.Spawn(Fx.downSwing, characterBody.corePosition,
                                 Quaternion.LookRotation(characterDirection ? characterDirection.forward : transform.forward));
                        slashStart = transform.position;
                        Vector3 footOff = transform.position - characterBody.footPosition;
                        // slashEnd is the ground under the target's feet, or a probe 4 units below
                        // the caster's feet if the target died, shifted by footOff so the feet
                        // rather than the transform land on the ground, plus 0.05 up.
                        slashEnd = GroundBelow(target && target.healthComponent.alive
                            ? target.footPosition : characterBody.footPosition + Vector3.down * 4f) + footOff + Vector3.up * 0.05f;
                    }
                    break;

                case Phase.Slash:
                    if (isAuthority && characterMotor)
                    {
                        float f = Mathf.Clamp01(phaseAge / SlashMaxDur);
                        // Squaring f gives an ease-in: at 0.10 s f is 0.5 and e is 0.25, so the
                        // body has covered a quarter of the path and speeds up toward the end.
                        float e = f * f;
                        Vector3 p = Vector3.Lerp(slashStart, slashEnd, e);
                        characterMotor.Motor.SetPosition(p);
                    }
                    // Impact lands exactly at SlashMaxDur whatever the distance to slashEnd, and
                    // the 0.09 s hitstop is set before Recover's timer starts.
                    if (!impacted && (phaseAge >= SlashMaxDur))
                    {
                        impacted = true;
                        Impact();
                        hitstop = 0.09f;
                        Next(Phase.Recover);
                        PlayCrossfade("FullBody, Override", "Down Slam, Exit", "DownSlam.playbackRate", 0.39f, 0.05f);
                    }
                    break;

                case Phase.Recover:
                    // Recover's timer only starts after hitstop ends, so a targeted cast finishes
                    // about 0.39 s after impact.
                    if (isAuthority && phaseAge >= (hasTarget ? RecoverDur : NoTargetRecover))
                        outer.SetNextStateToMain();
                    break;
            }
        }

        private void FaceTarget()
        {
            if (!characterDirection || !target) return;
            Vector3 d = target.corePosition - transform.position; d.y = 0f;
            // Facing is horizontal only; below 0.1 units of horizontal separation the direction is
            // left unchanged rather than normalizing a near-zero vector.
            if (d.sqrMagnitude > 0.01f) characterDirection.forward = d.normalized;
        }

        private static Vector3 GroundBelow(Vector3 p)
        {
            // Casts from 2 units above p down 12 units, so ground between 2 above and 10 below p
            // is found; with no world hit, p itself is returned.
            Vector3 from = p + Vector3.up * 2f;
            if (Physics.Raycast(from, Vector3.down, out RaycastHit h, 12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return h.point;
            return p;
        }

        private void Teleport()
        {
            Trace("teleport");
            // dest is worked out as a foot position; adding footOff turns it back into a transform
            // position when the body is placed.
            Vector3 footOff = transform.position - characterBody.footPosition;
            Vector3 dest;

            if (target && target.healthComponent.alive)
            {
                // dir points horizontally from caster to target, so the destination lies past the
                // target, on the side away from where the caster stood.
                Vector3 dir = target.corePosition - characterBody.corePosition; dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
                dir.Normalize();
                float tRadius = Mathf.Max(1f, target.radius);

                bool targetAirborne = !target.characterMotor || !target.characterMotor.isGrounded;
                float standOff = 2.2f + tRadius;
                // Example: a grounded target of radius 1 gives a standoff of 3.2 and a height of
                // 4.5 above its feet; an airborne target is measured from its core with a fixed
                // 2.5 lift. Radii below 1 count as 1.
                dest = (targetAirborne ? target.corePosition : target.footPosition)
                       + dir * standOff + Vector3.up * (targetAirborne ? 2.5f : 4f + tRadius * 0.5f);

                Vector3 aimP = target.corePosition;
                Vector3 from = dest - aimP;
                // Sweeps from the target's core out to dest; if world geometry is in the way, dest
                // is pulled back to 0.5 short of the hit so the body does not end up inside it.
                if (Physics.SphereCast(aimP, 0.6f, from.normalized, out RaycastHit wh,
                                       from.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    dest = aimP + from.normalized * Mathf.Max(0f, wh.distance - 0.5f);
            }
            else
            {
                // Reached when the target died during Vanish: blinks along the aim ray up to the
                // configured range, stopping 0.8 short of any world hit, then subtracts the
                // core-to-foot offset so dest is again a foot position.
                Ray ray = GetAimRay();
                float dist = EchoProvidencePlugin.cBlinkRange.Value;
                if (Physics.SphereCast(ray.origin, 0.6f, ray.direction, out RaycastHit wh,
                                       dist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    dist = Mathf.Max(0f, wh.distance - 0.8f);
                dest = ray.origin + ray.direction * dist - (characterBody.corePosition - characterBody.footPosition);
            }

            characterMotor.Motor.SetPositionAndRotation(dest + footOff, Quaternion.identity);
            // Rotation is placed as identity, so facing comes from characterDirection through
            // FaceTarget afterwards.
            FaceTarget();
        }

        private void Appear()
        {
            Trace("appear");
            // Restores the visibility and hurtboxes that Vanish removed before playing the arrival
            // effects.
            Hide(false);
            Util.PlaySound("Play_Boss_Providence_Primary_Desperation_Appearance", gameObject);
            Fx.Spawn(Fx.blinkIn, characterBody.corePosition, transform.rotation);
            Fx.FlashOverlay(model, 0.35f);
            if (hasTarget)
                PlayCrossfade("FullBody, Override", "Teleport In", "Teleport.playbackRate", 0.306f, 0.03f);
            else
                PlayCrossfade("FullBody, Override", "BufferEmpty", 0.15f);
        }

        private void Impact()
        {
            Trace("impact");
            Vector3 gp = transform.position;
            Util.PlaySound("Play_Boss_Providence_Primary_Desperation_SwordGroundImpact", gameObject);
            Fx.Spawn(Fx.smashExplosion, gp, Quaternion.identity);
            EchoProvidencePlugin.Shake(gp, 1.8f, 0.35f, 30f);
            // Sound, effects and shake play on every instance; damage is only fired by the
            // authority.
            if (!isAuthority) return;

            bool crit = RollCrit();
            // If the target died, the slash centres 2 units ahead of the caster's core instead.
            Vector3 aim = (target && target.healthComponent.alive) ? target.corePosition
                                                                   : characterBody.corePosition + characterDirection.forward * 2f;

            // The slash centres on the target's core, widens with half its radius, and is the only
            // blast tagged with SlashType, so only kills from it lead to the cooldown cut.
            BlastAttack slash = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = aim,
                radius = 2.5f + (target ? target.radius * 0.5f : 0f),
                baseDamage = damageStat * EchoProvidencePlugin.cBlinkSlashDamage.Value,
                baseForce = 600f,
                bonusForce = Vector3.down * 800f,
                crit = crit,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary),
                impactEffect = EffectCatalog.FindEffectIndexFromPrefab(EchoProvidencePlugin.slashHitEffect)
            };
            DamageAPI.AddModdedDamageType(slash, BlinkRefund.SlashType);
            slash.Fire();

            // Ground explosion at the landing point with configured radius and damage; it shares
            // the crit roll with the slash but carries no refund tag.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = gp + Vector3.up * 0.5f,
                radius = EchoProvidencePlugin.cBlinkExplosionRadius.Value,
                baseDamage = damageStat * EchoProvidencePlugin.cBlinkExplosionDamage.Value,
                baseForce = 1400f,
                bonusForce = Vector3.up * 900f,
                crit = crit,
                procCoefficient = 0.8f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary)
            }.Fire();
        }

        // ---------------- exit ----------------
        public override void OnExit()
        {
            // Undoes any hide left over when the state is cut short during Vanish; Hide's guard
            // makes the call harmless otherwise.
            Hide(false);
            // Recover already crossfaded into the slam exit, so only an earlier exit needs the
            // reset to BufferEmpty.
            if (!outer.destroying && phase != Phase.Recover)
                PlayCrossfade("FullBody, Override", "BufferEmpty", 0.15f);
            base.OnExit();
        }

        /// <summary>
        /// Only Death can interrupt until 0.135 s into Recover; after that Skill priority may
        /// cancel the rest of the recovery.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => (phase == Phase.Recover && phaseAge > 0.135f) ? InterruptPriority.Skill : InterruptPriority.Death;
    }

    // per-body: castId increments on every cast, refundedCastId records which one already paid out
    public class BlinkRefundTracker : MonoBehaviour
    {
        public int castId;
        /// <summary>
        /// Starting at -1 while castId starts at 0 means the first targeted cast, which raises
        /// castId to 1, is eligible.
        /// </summary>
        public int refundedCastId = -1;
    }

    // the kill is judged on the server; only the player's own client acts on it
    internal static class BlinkRefund
    {
        internal static DamageAPI.ModdedDamageType SlashType;

        internal static void Init()
        {
            // Must run before any cast so SlashType is reserved when Impact tags the slash and the
            // message type is registered for sending.
            SlashType = DamageAPI.ReserveDamageType();
            NetworkingAPI.RegisterMessageType<RefundMessage>();
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }

        private static void OnDeath(DamageReport r)
        {
            // Only the server judges deaths; reports without damage info or an attacker body are
            // ignored.
            if (!NetworkServer.active || r?.damageInfo == null || !r.attackerBody) return;
            if (!r.attackerBody.GetComponent<EchoProvPlayerMarker>()) return;  // the player triggers it, no one else

            bool refundType = DamageAPI.HasModdedDamageType(r.damageInfo, SlashType);
            EchoProvidencePlugin.Log.LogDebug($"[blink] kill {r.victimBody?.name} src={r.damageInfo.damageType.damageSource} slashType={refundType}");
            if (!refundType) return;

            // Every kill by the slash sends one message to clients carrying the attacker's network
            // id; the receiver drops repeats for the same cast.
            new RefundMessage { bodyNetId = r.attackerBody.networkIdentity.netId }.Send(NetworkDestination.Clients);
        }

        internal class RefundMessage : INetMessage
        {
            public NetworkInstanceId bodyNetId;
            public void Serialize(NetworkWriter w) => w.Write(bodyNetId);
            public void Deserialize(NetworkReader r) => bodyNetId = r.ReadNetworkId();

            public void OnReceived()
            {
                GameObject go = Util.FindNetworkObject(bodyNetId);
                CharacterBody body = go ? go.GetComponent<CharacterBody>() : null;
                EchoProvidencePlugin.Log.LogDebug($"[blink] refund msg body={(body ? body.name : "null")} auth={(body ? body.hasEffectiveAuthority : false)}");
                // Only the client controlling the body acts; on others the body lacks effective
                // authority and handling stops here.
                if (!body || !body.hasEffectiveAuthority || !body.skillLocator) return;

                GenericSkill sec = body.skillLocator.secondary;
                EchoProvidencePlugin.Log.LogDebug($"[blink] stock {sec?.stock}/{sec?.maxStock}");
                // Nothing to shorten when the secondary already holds full stock.
                if (!sec || sec.stock >= sec.maxStock) return;

                BlinkRefundTracker bt = body.GetComponent<BlinkRefundTracker>() ?? body.gameObject.AddComponent<BlinkRefundTracker>();
                // One cut per cast: a slash killing several enemies sends several messages, but
                // after the first, refundedCastId already equals castId.
                if (bt.castId == bt.refundedCastId) return;
                bt.refundedCastId = bt.castId;
                float remaining = Mathf.Max(0f, sec.cooldownRemaining);  // read before touching rechargeStopwatch
                // Adds a fraction of the remaining time to the recharge stopwatch: with 6 s left
                // and a cut value of 0.5, the stopwatch advances 3 s.
                sec.rechargeStopwatch += remaining * EchoProvidencePlugin.cBlinkKillCooldownCut.Value;
                EchoProvidencePlugin.Log.LogDebug($"[blink] cooldown cut: {remaining:0.0}s -> {sec.cooldownRemaining:0.0}s");

                Util.PlaySound("Play_Boss_Providence_ShadowClone_Spawn", body.gameObject);
                Transform mt = body.modelLocator ? body.modelLocator.modelTransform : null;
                using (Fx.Use(Fx.For(body))) Fx.FlashOverlay(mt ? mt.GetComponent<CharacterModel>() : null, 0.5f);
                EchoProvidencePlugin.Log.LogDebug("Blink Strike refunded");
            }
        }
    }
}
