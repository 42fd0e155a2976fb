/*
 * Keeps a player-controlled flying body from staying frozen while its player is steering. Start
 * sets the body's size once and records its collision layers and starting position. FixedUpdate
 * then runs only on the authority side. It adds up time while move input is held in the main
 * movement state and the body barely moves. After a continuous stall it logs diagnostics, at most
 * once every ten seconds, and turns the motor, collision layers, model invisibility and hurtbox
 * counters back to their normal values.
 */
using System.Reflection;
using RoR2;
using UnityEngine;
using KinematicCharacterController;

namespace EchoProvidencePlayable {
    public class EchoMoveWatchdog : MonoBehaviour {
        // Echo is a flying body, so a generic watchdog tuned for ground-walking bodies
        // would misread her as stuck. This variant never teleports her: it restores the
        // motor and collision state and warns occasionally (diagnosis kept).
        private CharacterBody body;
        private EntityStateMachine bodyEsm;
        private LayerMask defaultLayers;
        private bool haveDefault;
        private float lastLog = -99f;
        private Vector3 lastPos;
        private float stuckFor;
        // Body size support, applied in Start.
        private static readonly PropertyInfo pBaseHeight = typeof(CharacterBody).GetProperty("baseHeight", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Both reflection handles are resolved once for all instances; if either is null, Start
        /// skips the size change.
        /// </summary>
        private static readonly MethodInfo mSize = typeof(CharacterBody).GetMethod("UpdateSizeProperties", BindingFlags.Instance | BindingFlags.NonPublic);

        private void Start() {
            // Writes 3.3 into the private baseHeight and recomputes size properties; an exception
            // here is only logged, so the rest of Start still runs.
            try { var cb = GetComponent<CharacterBody>(); if (cb && pBaseHeight != null && mSize != null) { pBaseHeight.SetValue(cb, 3.3f, null); mSize.Invoke(cb, null); } } catch (System.Exception xs) { EchoProvidencePlugin.Log.LogWarning("[size] bubble size: " + xs.Message); }
            body = GetComponent<CharacterBody>();
            bodyEsm = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (body && body.characterMotor && body.characterMotor.Motor) {
                // Recovery restores this snapshot only when haveDefault is true, meaning a motor
                // existed when Start ran.
                defaultLayers = body.characterMotor.Motor.CollidableLayers;
                haveDefault = true;
            }
            // Seeding here makes the first FixedUpdate measure distance from the spawn point
            // rather than from the world origin.
            lastPos = transform.position;
        }

        private void FixedUpdate() {
            // Authority side only.
            if (!body || !body.hasEffectiveAuthority || !body.characterMotor || !body.inputBank ||
                !body.healthComponent || !body.healthComponent.alive) { return; }
            // 0.25 squared means the input must exceed half its full length.
            bool wantsMove = body.inputBank.moveVector.sqrMagnitude > 0.25f;
            // Real grounds only: stiff/root buffs are intentional stuck states (entangle,
            // nullify, lunar root).
            bool rooted = body.HasBuff(RoR2Content.Buffs.Entangle) || body.HasBuff(RoR2Content.Buffs.Nullified) || body.HasBuff(RoR2Content.Buffs.LunarSecondaryRoot);
            bool moveStateOk = bodyEsm && bodyEsm.state is EntityStates.GenericCharacterMain;
            float moved = (transform.position - lastPos).magnitude; // fixed-timestep per-frame
            lastPos = transform.position;
            // All conditions must hold on every step; with a 0.02 s fixed step, about 60
            // consecutive stalled steps reach the 1.2 s limit, and any single moving step resets
            // the count.
            if (wantsMove && moveStateOk && !rooted && body.moveSpeed > 0.5f && moved < 0.01f) {
                stuckFor += Time.fixedDeltaTime;
            } else { stuckFor = 0f; }
            if (stuckFor < 1.2f) { return; }
            // Resetting here means another full 1.2 s stall is needed before the next recovery.
            stuckFor = 0f;

            // lastLog starts at -99, so the first detection always logs.
            bool logIt = Time.time - lastLog > 10.0f;
            var motor = body.characterMotor;
            var kcc = motor.Motor;
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var cm = model ? model.GetComponent<CharacterModel>() : null;
            var hcg = model ? model.GetComponent<HurtBoxGroup>() : null;
            if (logIt) {
                EchoProvidencePlugin.Log.LogWarning(
                    "[watchdog] stuck while moving: kcc.enabled=" + (kcc ? kcc.enabled.ToString() : "-") +
                    " layers=" + (kcc ? kcc.CollidableLayers.value.ToString() : "-") + "/" + defaultLayers.value + " " +
                    "motor.enabled=" + motor.enabled + " grounded=" + motor.isGrounded + " vel=" + motor.velocity +
                    " rootMotion=" + motor.rootMotion + " walkPenalty=" + motor.walkSpeedPenaltyCoefficient + " " +
                    "invis=" + (cm ? cm.invisibilityCount : -1) + " hurtOff=" + (hcg ? hcg.hurtBoxesDeactivatorCounter : -1) +
                    " speed=" + body.moveSpeed + " weapon=" + (EntityStateMachine.FindByCustomName(gameObject, "Weapon")?.state?.GetType().Name));
            }
            if (logIt) { lastLog = Time.time; }

            // Recovery: kinematic body and motor back on, collision layers restored, brief unground.
            if (kcc) { kcc.enabled = true; if (haveDefault) { kcc.CollidableLayers = defaultLayers; } kcc.ForceUnground(0.1f); }
            motor.enabled = true;
            motor.rootMotion = Vector3.zero;
            motor.walkSpeedPenaltyCoefficient = 1f;
            // Both counters are cleared outright, however many effects raised them.
            if (cm && cm.invisibilityCount > 0) { cm.invisibilityCount = 0; }
            if (hcg && hcg.hurtBoxesDeactivatorCounter > 0) { hcg.hurtBoxesDeactivatorCounter = 0; }
        }
    }
}
