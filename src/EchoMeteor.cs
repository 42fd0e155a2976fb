/*
 * Implements a two-state charged ground-target skill. The charge state re-aims every frame,
 * drawing a sphere and a pulse ring whose radius grows with charge. On the authority it holds the
 * body in the air and turns it toward the aim point. Letting go of the key, or holding 0.6 s past
 * full charge, hands the charge, point and normal to the release state. The release state
 * serializes those values so every copy drops the strike at the same spot; only the authority
 * passes the caster body to the drop.
 */
using System;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace EchoProvidencePlayable
{
    public class EchoMeteorCharge : BaseSkillState
    {
        private GameObject zone;
        private PulseRing edge;
        private CharacterModel model;
        private Vector3 normal = Vector3.up;
        private Vector3 point;
        /// <summary>
        /// Negative means charge has not filled yet; holdCap only counts once this is set to the
        /// fixedAge at which it filled.
        /// </summary>
        private float fullAt = -1f;
        private bool fullFlash;
        /// <summary>
        /// Latches after the first SetNextState so later ticks of this state do not queue the
        /// release again.
        /// </summary>
        private bool released;
        private AirHold air;
        /// <summary>
        /// While set, letting go of the key no longer ends the charge; the 0.6 s hold cap after
        /// full charge still does.
        /// </summary>
        internal static bool TestHold;

        /// <summary>
        /// Floored at 0.3 s so a zero or negative config value cannot divide by zero; with a value
        /// of 2, Charge01 at fixedAge 1 is 0.5.
        /// </summary>
        private static float MaxCharge { get { return Mathf.Max(0.3f, EchoProvidencePlugin.cMeteorMaxCharge.Value); } }
        /// <summary>
        /// Uses fixedAge, the simulation clock, because this value is sent to the release state and
        /// decides the full-charge flash.
        /// </summary>
        private float Charge01 { get { return Mathf.Clamp01(base.fixedAge / MaxCharge); } }
        /// <summary>
        /// Uses age, the per-frame clock, so the zone grows smoothly in Update between fixed ticks.
        /// </summary>
        private float VisCharge { get { return Mathf.Clamp01(base.age / MaxCharge); } }
        /// <summary>
        /// Mathf.Lerp clamps c to 0..1, so radii stay between the configured min and max; c 0.5
        /// with min 4 and max 12 gives 8.
        /// </summary>
        internal static float RadiusFor(float c) { return Mathf.Lerp(EchoProvidencePlugin.cMeteorMinRadius.Value, EchoProvidencePlugin.cMeteorMaxRadius.Value, c); }

        public override void OnEnter()
        {
            base.OnEnter();
            Transform modelTransform = base.GetModelTransform();
            model = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
            base.PlayCrossfade("FullBody, Override", "FinalCharge, Start", 0.1f);
            Util.PlaySound("Play_Boss_Providence_MalachiteMine_WarningGrow", base.gameObject);
            Fx.FlashOverlay(model, 0.35f);
            air.Begin(base.characterMotor);
            // Seeds point directly with the aim instead of easing in from the zero vector, so the
            // first frames of smoothing start at the target.
            point = AimPoint(base.characterBody, out normal, out _);
            zone = DelugeFx.MakeSphere(point);
            edge = PulseRing.Create(point, RadiusFor(0f), RadiusFor(0f), 1f, false);
            // Positions the ring and sphere at once so they do not appear at their creation
            // defaults for a frame.
            UpdateZone();
        }

        /// <summary>Where the caster is aiming: an enemy's core if one is under the
        /// crosshair, otherwise the terrain point along the aim ray.</summary>
        internal static Vector3 AimPoint(CharacterBody b)
        {
            return AimPoint(b, out _, out _);
        }
        /// <summary>The terrain point the caster is aiming at, plus that ground's normal
        /// and, when an enemy core is under the crosshair, which body it is. The nearest
        /// enemy core in front of the terrain wins.</summary>
        internal static Vector3 AimPoint(CharacterBody b, out Vector3 normal, out CharacterBody enemy)
        {
            // Without an input bank the ray starts at the body core and follows its facing.
            Ray ray = b.inputBank ? b.inputBank.GetAimRay()
                      : new Ray(b.corePosition, b.transform.forward);
            float max = EchoProvidencePlugin.cMeteorRange.Value;
            normal = Vector3.up;
            enemy = null;
            Vector3 terrain = ray.GetPoint(max);
            float tDist = max;
            bool tHit = false;
            // A world hit shortens tDist, so the enemy search below stops at the wall and ignores
            // enemies behind it.
            if (Physics.Raycast(ray, out RaycastHit hw, max, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                terrain = hw.point;
                tDist = hw.distance;
                normal = hw.normal;
                tHit = true;
            }
            // Bodies without a team component are treated as players when filtering allies.
            TeamIndex own = b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.Player;
            // RaycastAll returns hits in no fixed order, so the loop keeps only the nearest by
            // shrinking tDist on each closer hit.
            foreach (RaycastHit h in Physics.RaycastAll(ray, tDist, LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Collide))
            {
                HurtBox hb = h.collider.GetComponent<HurtBox>();
                HealthComponent hc = hb ? hb.healthComponent : null;
                if (!hc || !hc.body || hc.body == b || !hc.alive) continue;
                if (hc.body.teamComponent && hc.body.teamComponent.teamIndex == own) continue;
                // An enemy hit aims at its core and faces the normal back toward the caster, since
                // there is no ground surface.
                if (h.distance < tDist) { tDist = h.distance; terrain = hc.body.corePosition; enemy = hc.body; normal = -ray.direction; tHit = true; }
            }
            if (tHit) return terrain;
            // Nothing hit: drop from the end of the aim ray to the ground below.
            Vector3 skyback = terrain + Vector3.up * 3f;
            if (Physics.Raycast(skyback, Vector3.down, out RaycastHit hg, 400f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
                return hg.point;
            return terrain;
        }

        private void UpdateZone()
        {
            Vector3 aim = AimPoint(base.characterBody, out Vector3 n, out _);
            // Frame-rate-independent easing: at 60 fps the factor is 1 - exp(-0.5), about 0.39 of
            // the remaining gap each frame.
            normal = Vector3.Slerp(normal, n, 1f - Mathf.Exp(-30f * Time.deltaTime));
            // A jump of more than 20 units, such as the aim sliding off a ledge onto far ground,
            // snaps instead of gliding across the gap.
            point = (point - aim).sqrMagnitude > 20f * 20f ? aim
                  : Vector3.Lerp(point, aim, 1f - Mathf.Exp(-30f * Time.deltaTime));
            // point and normal are updated before this check, so the release still gets current
            // values after the zone is gone.
            if (!zone) return;
            zone.transform.position = point;
            float r = RadiusFor(VisCharge);
            if (edge)
            {
                // Raised 0.15 units along the surface normal and tilted to match it, so the ring
                // lies on slopes instead of cutting into them.
                edge.transform.position = point + normal * 0.15f;
                edge.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
                edge.Hold(r);
            }
            DelugeFx.SetRadius(zone, r);
        }

        public override void Update()
        {
            base.Update();
            UpdateZone();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            base.StartAimMode(0.2f, false);
            // Only the authority drives the air hold, which moves the body.
            if (base.isAuthority) air.Tick();
            if (base.characterDirection)
            {
                // Flattened so the body only yaws; vectors under 0.1 units long are skipped to
                // avoid normalizing near zero.
                Vector3 face = point - base.transform.position;
                face.y = 0f;
                if (face.sqrMagnitude > 0.01f) base.characterDirection.forward = face.normalized;
            }

            // Runs once on every copy, since it sits before the authority check; fullAt starts the
            // 0.6 s hold cap.
            if (!fullFlash && Charge01 >= 1f)
            {
                fullFlash = true;
                fullAt = base.fixedAge;
                Fx.FlashOverlay(model, 0.5f);
                Util.PlaySound("Play_Boss_Providence_Phase", base.gameObject);
                EchoProvidencePlugin.Shake(base.characterBody.corePosition, 0.6f, 0.25f, 30f);
            }

            // Non-authority copies stop here; the release state reaches them through the network.
            if (!base.isAuthority || released) return;

            // The 0.15 s floor keeps a quick tap from releasing on the first tick. With MaxCharge
            // 2, holding ends in an automatic release at fixedAge 2.6.
            bool forceRelease = !base.IsKeyDownAuthority() && !TestHold && base.fixedAge >= 0.15f;
            bool holdCap = fullAt >= 0f && base.fixedAge - fullAt >= 0.6f;
            if (forceRelease || holdCap)
            {
                released = true;
                // Passes the smoothed point and normal as they stood on this tick, so the strike
                // lands where the zone was drawn.
                outer.SetNextState(new EchoMeteorRelease { charge = Charge01, point = point, normal = normal });
            }
        }

        public override void OnExit()
        {
            // The effect objects are owned by this state and are destroyed on exit on every copy.
            air.End();
            if (zone) UnityEngine.Object.Destroy(zone);
            if (edge) UnityEngine.Object.Destroy(edge.gameObject);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only a death-priority interrupt can break the charge.
            return InterruptPriority.Death;
        }
    }

    public class EchoMeteorRelease : BaseSkillState
    {
        public float charge;
        public Vector3 point;
        public Vector3 normal = Vector3.up;
        private const float Dur = 0.45f;
        private AirHold air;

        /// <summary>
        /// Writes and reads use the same order: charge, point, normal.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(charge); w.Write(point); w.Write(normal); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); charge = r.ReadSingle(); point = r.ReadVector3(); normal = r.ReadVector3(); }

        public override void OnEnter()
        {
            base.OnEnter();
            base.PlayAnimation("FullBody, Override", "FinalCharge, Pulse", "FinalCharge.playbackRate", 0.9f);
            Util.PlaySound("Play_Boss_Providence_Primary_Desperation_Vanish", base.gameObject);
            Fx.Spawn(Fx.blinkIn, base.characterBody.corePosition, Quaternion.identity);
            Transform mt = base.GetModelTransform();
            Fx.FlashOverlay(mt ? mt.GetComponent<CharacterModel>() : null, 0.4f);
            air.Begin(base.characterMotor);
            // The strike starts at the caster core and targets the locked point; non-authority
            // copies pass null instead of the body.
            MalachiteMeteor.Drop(base.isAuthority ? base.characterBody : null, base.characterBody.corePosition, point, normal, charge);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Keeps holding the body aloft for the first 0.27 s, and longer while the air hold
            // still reports floating.
            if (base.isAuthority && (air.Floating || base.fixedAge < 0.27f))
                air.Tick();
            // After 0.45 s the authority returns to the main state.
            if (base.isAuthority && base.fixedAge >= Dur) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            air.End();
            // Skips the crossfade when the state machine is being destroyed.
            if (!outer.destroying)
            {
                base.PlayCrossfade("FullBody, Override", "BufferEmpty", 0.25f);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Half of Dur: after 0.225 s any interrupt is allowed; before that only death.
            return base.fixedAge > 0.225f ? InterruptPriority.Any : InterruptPriority.Death;
        }
    }
}
