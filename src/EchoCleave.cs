/*
 * Runs a short dash skill that carries the body along the aim direction for 0.2 s, passing through
 * other characters and hitting what it touches. OnEnter fixes the direction, moves the body onto a
 * fake-actor layer with body layers removed from collisions, starts visuals and sound, and on the
 * authority builds an OverlapAttack from the EchoSwing hitbox group. FixedUpdate moves the body by
 * root motion at a speed scaled by movement speed and fires the contact attack each tick until the
 * duration ends. OnExit restores the layer, gives a small exit push, and hands the afterimage and
 * trail their end points.
 */
using EntityStates;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace EchoProvidencePlayable
{
    public class EchoCleave : BaseSkillState
    {
        /// <summary>
        /// Used both as the dash length in seconds and as the divisor turning the configured
        /// distance into speed.
        /// </summary>
        public const float DashDuration = 0.2f;

        private Vector3 dir;
        private Vector3 startPos;
        private EchoAfterimage echo;
        private OverlapAttack contact;
        private TrailRenderer trail;
        private GameObject trailHolder;
        private uint loopSound;
        /// <summary>
        /// Layer to restore on exit; layersChanged records that OnEnter actually swapped it.
        /// </summary>
        private int oldGoLayer;
        private bool layersChanged;
        /// <summary>
        /// Keeps the loop animation to a single play per dash.
        /// </summary>
        private bool loopPlayed;

        public override void OnEnter()
        {
            base.OnEnter();

            Ray ray = GetAimRay();
            dir = ray.direction;
            if (characterMotor && characterMotor.isGrounded && dir.y < 0f) dir.y = 0f;  // no firing at the ground
            // Falls back to body facing when the aim is degenerate, for example aiming straight
            // down while grounded, which flattens to a zero vector.
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
            dir.Normalize();
            startPos = characterBody.footPosition;  // echo marks the ground, matching the trail

            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            // Facing follows only the horizontal part of the dash direction.
            if (characterDirection && flat.sqrMagnitude > 0.01f)
                characterDirection.forward = flat.normalized;
            if (isAuthority && characterMotor)
                characterMotor.velocity = Vector3.zero;

            // drop onto appropriate fake-actor layer so foes ignore the body mid-dash
            if (characterMotor && characterMotor.Motor)
            {
                oldGoLayer = gameObject.layer;
                gameObject.layer = LayerIndex.GetAppropriateFakeLayerForTeam(teamComponent.teamIndex).intVal;
                characterMotor.Motor.RebuildCollidableLayers();
                var m = characterMotor.Motor;
                // Rebuilding first recomputes the mask from the new layer; enemy, player and
                // fake-actor body layers are then cleared so the dash passes through other
                // characters.
                m.CollidableLayers = (LayerMask)((int)m.CollidableLayers
                    & ~((int)LayerIndex.enemyBody.mask | (int)LayerIndex.playerBody.mask | (int)LayerIndex.fakeActor.mask));
                layersChanged = true;
            }

            PlayCrossfade("FullBody, Override", "Dash Forward, Enter", "GhastlyPursuit.playbackRate", 0.1f, 0.03f);

            echo = EchoAfterimage.Create(characterBody, startPos, dir, isAuthority);

            Util.PlaySound("Play_Boss_Providence_Utility_GhastlyPursuit_Dash_Start", gameObject);
            loopSound = Util.PlaySound("Play_Boss_Providence_Utility_GhastlyPursuit_Dash_Loop", gameObject);
            Fx.Spawn(Fx.startSplit, characterBody.corePosition, Util.QuaternionSafeLookRotation(dir));
            AddRimOverlay(0.55f);
            AttachTrail();

            // 0.3 s of invincibility covers the 0.2 s dash plus 0.1 s; buffs are only added on the
            // server.
            if (NetworkServer.active)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, DashDuration + 0.1f);

            if (isAuthority)
            {
                // Without a hitbox group named EchoSwing, contact stays null and the dash deals no
                // damage.
                HitBoxGroup group = FindHitBoxGroup("EchoSwing");
                if (group)
                {
                    contact = new OverlapAttack
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = GetTeam(),
                        damage = damageStat * EchoProvidencePlugin.cCleaveContactDamage.Value,
                        procCoefficient = 0.7f,
                        hitEffectPrefab = Fx.contactHit,
                        hitBoxGroup = group,
                        isCrit = RollCrit(),
                        pushAwayForce = 900f,
                        forceVector = Vector3.zero,
                        damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility),
                        impactSound = EchoProvidencePlugin.swingImpactSound
                            ? EchoProvidencePlugin.swingImpactSound.index : NetworkSoundEventIndex.Invalid
                    };
                }
                if (contact != null)
                {
                    // Push force ends at zero, with forceVector also zero, and every contact hit
                    // carries CleaveHold.HoldType.
                    contact.pushAwayForce = 0f;
                    R2API.DamageAPI.AddModdedDamageType(contact, CleaveHold.HoldType);
                }
            }
        }

        private void AddRimOverlay(float dur)
        {
            Transform mdl = GetModelTransform();
            if (!mdl || !Fx.overlayMat) return;
            CharacterModel model = mdl.GetComponent<CharacterModel>();
            if (!model) return;

            // Overlay alpha eases from 1 to 0 across dur and the overlay removes itself at the
            // end; nothing is added without the overlay material or a CharacterModel.
            TemporaryOverlayInstance overlay = TemporaryOverlayManager.AddOverlay(mdl.gameObject);
            overlay.duration = dur;
            overlay.animateShaderAlpha = true;
            overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
            overlay.destroyComponentOnEnd = true;
            overlay.originalMaterial = Fx.overlayMat;
            overlay.AddToCharacterModel(model);
        }

        private void AttachTrail()
        {
            if (!Fx.trailMat) return;
            trailHolder = new GameObject("EchoCleaveTrail");
            // Parented to the body so the trail follows the dash; OnExit detaches it so it can
            // fade in place.
            trailHolder.transform.SetParent(transform, false);
            trailHolder.transform.position = characterBody.corePosition;
            trail = trailHolder.AddComponent<TrailRenderer>();
            trail.material = Fx.trailMat;
            trail.time = 0.3f;
            trail.minVertexDistance = 0.2f;
            // Width tapers from 2.2 at the head to 0 at the tail.
            trail.widthCurve = AnimationCurve.EaseInOut(0f, 2.2f, 1f, 0f);
            Gradient grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Fx.Tint(new Color(0.7f, 1f, 0.8f)), 0f),
                                         new GradientColorKey(Fx.Tint(new Color(0.1f, 0.85f, 0.4f)), 0.4f),
                                         new GradientColorKey(Fx.Tint(new Color(0f, 0.3f, 0.1f)), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.5f, 0.5f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = grad;
            trail.emitting = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority)
            {
                if (characterMotor)
                {
                    // Upward dashes from the ground unground the motor briefly so grounding does
                    // not pin the body down.
                    if (characterMotor.isGrounded && dir.y > 0.05f)
                        characterMotor.Motor.ForceUnground(0.1f);
                    // Covers the configured distance in DashDuration at base speed, scaled by move
                    // speed: a distance of 12 gives 60 units per second, or 90 at 1.5 times base
                    // speed. A base below 1 counts as 1.
                    float speed = EchoProvidencePlugin.cDashDistance.Value / DashDuration
                                  * (moveSpeedStat / Mathf.Max(1f, characterBody.baseMoveSpeed));
                    characterMotor.rootMotion += dir * speed * GetDeltaTime();
                    // Velocity is cleared each tick so only root motion moves the body.
                    characterMotor.velocity = Vector3.zero;
                }
                if (characterDirection)
                    characterDirection.moveVector = Vector3.zero;

                // Fire runs every tick; the camera shakes on ticks where it reports a hit.
                if (contact != null && contact.Fire())
                    EchoProvidencePlugin.Shake(characterBody.corePosition, 0.35f, 0.12f, 30f);

                if (fixedAge >= DashDuration)
                    outer.SetNextStateToMain();
            }

            // Runs on every instance, once, 0.08 s into the dash.
            if (fixedAge >= 0.08f && !loopPlayed)
            {
                loopPlayed = true;
                PlayAnimation("FullBody, Override", "Dash Forward, Loop", "GhastlyPursuit.playbackRate", DashDuration, 0f);
            }
        }

        public override void OnExit()
        {
            AkSoundEngine.StopPlayingID(loopSound);
            // Rebuilding from the restored layer replaces the mask edited in OnEnter.
            if (layersChanged)
            {
                gameObject.layer = oldGoLayer;
                if (characterMotor && characterMotor.Motor) characterMotor.Motor.RebuildCollidableLayers();
            }
            Util.PlaySound("Play_Boss_Providence_Utility_GhastlyPursuit_Dash_End", gameObject);

            if (isAuthority && characterMotor)
                characterMotor.velocity = dir * 9f + (dir.y > 0.2f ? Vector3.up * 4f : Vector3.zero);  // small exit hop when dashing upward

            if (characterBody)
                Fx.Spawn(Fx.endSplit, characterBody.corePosition, Util.QuaternionSafeLookRotation(dir));
            if (echo && characterBody)
                echo.SetEnd(characterBody.footPosition);  // lands at ground, whatever the angle
            if (trailHolder)
            {
                trailHolder.transform.SetParent(null, true);
                if (trail) trail.emitting = false;
                // Destroyed after 0.5 s, longer than the 0.3 s trail time, so the trail fades
                // fully first.
                GameObject.Destroy(trailHolder, 0.5f);
            }

            if (!outer.destroying)
                PlayCrossfade("FullBody, Override", "Dash Forward, Exit", "GhastlyPursuit.playbackRate", 0.3f, 0.05f);

            base.OnExit();
        }

        /// <summary>
        /// Nothing below Death priority can cancel the dash.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
