/*
 * Player primary attack: a melee swing that alternates right and left per press and, partway
 * through, fires a slash projectile along the camera's line of sight. OnEnter fills the melee
 * fields before the base state starts, then decides whether this press is a soul swing (full soul
 * stacks and a soul projectile prefab). FireSlash checks that again, because the stacks may have
 * been spent meanwhile. The hitbox is live from 18% to 60% of the duration, and the slash fires at
 * 22% on the authority.
 */
using EntityStates;
using EntityStates.Providence;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EchoProvidencePlayable
{
    /// <summary>Providence's opening swing (SwordSwipe2Melee), dragged forward, and it alternates per press.</summary>
    public class EchoSwing : BasicMeleeAttack, SteppedSkillDef.IStepSetter
    {
        /// <summary>
        /// The stepped skill passes the step count for each press; even steps swing right.
        /// </summary>
        void SteppedSkillDef.IStepSetter.SetStep(int i) => step = i;
        public int step;                            // set by the stepped skill per press
        bool Right => step % 2 == 0;

        /// the step is what differs per press, so it travels with the state
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Written after the base data, and OnDeserialize reads it back in the same order.
            writer.Write(step);
        }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadInt32();
        }
        static SwordSwipe2Melee template;

        bool dumped;
        static int dumps;
        float lastRoll;

        bool moving, soul, firedSlash;

        public override void OnEnter()
        {
            // Created once and kept static; it is used only for its hit effect and impact sound
            // when the plugin provides none.
            if (template == null) template = new SwordSwipe2Melee();
            // These fields are set before base.OnEnter, which builds the swing from them.
            hitBoxGroupName = "EchoSwing";
            hitEffectPrefab = EchoProvidencePlugin.swingHitEffect ? EchoProvidencePlugin.swingHitEffect : template.hitEffectPrefab;
            impactSound = EchoProvidencePlugin.swingImpactSound ? EchoProvidencePlugin.swingImpactSound : template.impactSound;
            swingEffectPrefab = null;                // the ring vanilla spawns off the blade sticks around
            beginSwingSoundString = Right ? "Play_Boss_Providence_Primary_SwordLunge_SwordSwingRight"
                                          : "Play_Boss_Providence_Primary_SwordLunge_SwordSwingLeft";
            beginStateSoundString = "";
            mecanimHitboxActiveParameter = null;     // our hitbox isn't driven by the animator; GetShouldFire times it
            baseDuration = EchoProvidencePlugin.cSwingDuration.Value;
            damageCoefficient = EchoProvidencePlugin.cSwingDamage.Value;
            procCoefficient = 1f;
            pushAwayForce = 600f;
            forceVector = Vector3.zero;
            hitPauseDuration = 0.11f;
            shorthopVelocityFromHit = 6f;
            // With ignoreAttackSpeed false, attack speed shortens the swing; the flag above scales
            // the hit pause and hop with it too.
            scaleHitPauseDurationAndVelocityWithAttackSpeed = true;
            ignoreAttackSpeed = false;
            forceForwardVelocity = false;
            pauseSpeed = 0f;
            damageType = new DamageTypeCombo(DamageType.Generic, default, DamageSource.Primary);
            // Move input above 0.2 in magnitude (0.04 squared) counts as moving and selects the
            // upper-body animation.
            moving = inputBank && inputBank.moveVector.sqrMagnitude > 0.04f;
            // Decided once for the whole state.
            soul = Souls.Full(characterBody) && EchoProvidencePlugin.soulProjectile;
            /// in soul mode the swing always sounds like the right-hand strike
            if (soul) beginSwingSoundString = "Play_Boss_Providence_Primary_SwordLunge_SwordSwingRight";
            base.OnEnter();
            // Keeps the body facing the aim for a quarter second past the swing.
            StartAimMode(duration + 0.25f, false);
        }

        protected override void PlayAnimation()
        {
            if (soul)
            {
                var mdl = GetModelTransform();
                // The swing plane component is added on first use and reused afterwards.
                var plane = mdl ? mdl.GetComponent<EchoSwingPlane>() ?? mdl.gameObject.AddComponent<EchoSwingPlane>() : null;
                if (plane) plane.Play(duration * 0.75f, EchoProvidencePlugin.cSoulArmTilt.Value, 0f);
                /// while moving the upper body plays the strike over the run
                var b = moving && mdl ? mdl.GetComponent<EchoUpperBodyOverlay>() : null;
                if (b) { b.Play("dash_strike_right", duration * 1.3f, 1f); }
                else PlayCrossfade("FullBody, Override", "PrimaryStrikeRight", "SwordSwipe.playbackRate", duration * 1.6f, 0.05f);
                return;
            }
            else if (moving) { var o = GetModelTransform() ? GetModelTransform().GetComponent<EchoUpperBodyOverlay>() : null;
                    if (o) { o.Play(Right ? "dash_strike_right" : "dash_strike_left", duration * 1.3f, Right ? 1f : 0.45f); return; } }
            // Standing swings play on the full-body layer, stretched to 1.6 times the state
            // duration with a 0.05 s crossfade.
            PlayCrossfade("FullBody, Override", Right ? "PrimaryStrikeRight" : "PrimaryStrikeLeft", "SwordSwipe.playbackRate", duration * 1.6f, 0.05f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Authority only, and once per state because of firedSlash. Example: a 0.5 s swing
            // fires at 0.11 s.
            if (isAuthority && !firedSlash && fixedAge >= duration * 0.22f) FireSlash();
        }

        /// debug: logs what the live slash ghosts carry, at most four times
        void DumpGhost()
        {
            // The static counter caps the dump at four runs across all swings.
            if (dumps >= 4) return;
            dumps++;
            var cam = Camera.main;
            int mine = 0;
            // Only projectiles owned by this body are listed; for each, the ghost's renderers,
            // particle settings and mesh bounds are logged.
            foreach (var pc in Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>())
            {
                if (!pc || pc.owner != gameObject) continue;
                mine++;
                var ghost = pc.ghost;
                EchoProvidencePlugin.Log.LogInfo($"[slashdbg] projectile {pc.name} rot {pc.transform.eulerAngles} ghost={(ghost ? ghost.name : "none")}");
                if (!ghost) continue;
                var sb = new System.Text.StringBuilder($"[slashdbg] {(Right ? "R" : "L")} roll {lastRoll:F0} ghost rot {ghost.transform.eulerAngles} scale {ghost.transform.lossyScale}");
                if (cam) sb.Append($" camRot {cam.transform.eulerAngles}");
                foreach (var r in ghost.GetComponentsInChildren<Renderer>(true))
                {
                    sb.Append($"\n   {r.GetType().Name} '{r.name}' on={r.enabled && r.gameObject.activeInHierarchy} rot {r.transform.eulerAngles} lscale {r.transform.lossyScale}");
                    if (r is ParticleSystemRenderer psr)
                    {
                        var ps = r.GetComponent<ParticleSystem>();
                        sb.Append($" mode {psr.renderMode} align {psr.alignment}");
                        if (ps)
                        {
                            var m = ps.main;
                            sb.Append($" sim {m.simulationSpace} scaleMode {m.scalingMode} rot3D {m.startRotation3D} rotZ {m.startRotationZ.constant*Mathf.Rad2Deg:F0}/{m.startRotationZ.constantMin*Mathf.Rad2Deg:F0}..{m.startRotationZ.constantMax*Mathf.Rad2Deg:F0} rot {m.startRotation.constant*Mathf.Rad2Deg:F0}");
                        }
                    }
                    if (r is MeshRenderer)
                    {
                        var mf = r.GetComponent<MeshFilter>();
                        if (mf && mf.sharedMesh) sb.Append($" mesh {mf.sharedMesh.name} bounds {mf.sharedMesh.bounds.size}");
                    }
                }
                EchoProvidencePlugin.Log.LogInfo(sb.ToString());
            }
            EchoProvidencePlugin.Log.LogInfo($"[slashdbg] {mine} of my projectiles alive");
        }

        void FireSlash()
        {
            // Set first, so a missing prefab still counts as fired and isn't retried every tick.
            firedSlash = true;
            soul = soul && Souls.Full(characterBody);          // the stacks may have been spent since OnEnter
            var prefab = soul ? EchoProvidencePlugin.soulProjectile : EchoProvidencePlugin.slashProjectile;
            if (!prefab) return;
            var aim = GetAimRay();
            // Default start: 1.5 units out along the aim ray.
            Vector3 origin = aim.origin + aim.direction * 1.5f, dir = aim.direction;
            /// FireProjectile flies the ray direction straight (no convergence). Aim toward wherever a camera
            /// is already looking, so clicking at something sends the slash there.
            foreach (var rig in RoR2.CameraRigController.readOnlyInstancesList)
            {
                if (!rig || rig.targetBody != characterBody || !rig.sceneCam) continue;
                var cam = rig.sceneCam.transform;
                // Projects the aim origin onto the camera's forward axis and goes 2.5 units
                // further, at least 1 from the camera, giving a point on the camera's centre line
                // just ahead of the body.
                float along = Vector3.Dot(aim.origin - cam.position, cam.forward) + 2.5f;
                var at = cam.position + cam.forward * Mathf.Max(along, 1f);
                if (Physics.Linecast(aim.origin, at, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) break;     // something in the way: keep the look direction
                // With a clear path, the slash starts there and flies along the camera's forward;
                // only the first rig that follows this body is used.
                origin = at; dir = cam.forward;
                break;
            }

            // Roll about the flight axis: right swings get 0, left swings -90, soul slashes -45.
            float roll = soul ? -45f : (Right ? 45f : -45f) - 45f;   // soul slash strikes like the last swing of their combo
            var rot = Quaternion.LookRotation(dir) * Quaternion.Euler(0f, 0f, roll);
            lastRoll = roll;
            // Damage is the damage stat times the slash coefficient, and also times the soul
            // multiplier for soul slashes, which also push with force 600 instead of 200.
            ProjectileManager.instance.FireProjectile(prefab, origin, rot, gameObject,
                damageStat * EchoProvidencePlugin.cSlashDamage.Value * (soul ? EchoProvidencePlugin.cSoulMult.Value : 1f), soul ? 600f : 200f,
                RollCrit(), DamageColorIndex.Default, null, -1f,
                new DamageTypeCombo(DamageType.Generic, default, DamageSource.Primary));
            if (soul)
            {
                Util.PlaySound("Play_Boss_Providence_Primary_SwordLunge_SwordSwingRight", gameObject);
                EchoProvidencePlugin.Shake(characterBody.corePosition, 1.2f, 0.25f, 30f);
            }
        }

        protected override void OnMeleeHitAuthority()
        {
            base.OnMeleeHitAuthority();
            // Uses this object's position when there is no body.
            EchoProvidencePlugin.Shake(characterBody ? characterBody.corePosition : transform.position, 0.6f, 0.18f, 30f);
        }

        protected override bool GetShouldFire()
        {
            // Swing damage of 0 or less disables the melee hit entirely; otherwise the hitbox
            // fires between 18% and 60% of the duration.
            return EchoProvidencePlugin.cSwingDamage.Value > 0f && fixedAge >= duration * 0.18f && fixedAge <= duration * 0.6f;
        }

        public override void OnExit()
        {
            // Skipped while the state machine is being destroyed. Moving swings stop the overlay,
            // and standing ones blend the full-body layer back to empty.
            if (!outer.destroying)
            {
                /// release the body override; the runtime body animator applies its previous state
                if (moving) { var o = GetModelTransform() ? GetModelTransform().GetComponent<EchoUpperBodyOverlay>() : null; if (o) o.Stop(); }
                else PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Until 60% of the duration, only states of Skill priority or higher can interrupt;
            // after that any state can, so follow-up input need not wait for the end.
            return fixedAge < duration * 0.6f ? InterruptPriority.Skill : InterruptPriority.Any;
        }
    }
}
