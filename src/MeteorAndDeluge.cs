/*
 * Runs two area skills built on the game's entity-state, blast-attack and effect APIs.
 * MalachiteMeteor.Drop spawns a falling rock that follows the nearest non-player body near the aim
 * point, then lands and fires one blast whose radius and damage scale with charge. For the deluge,
 * EchoDelugeCharge grows a sphere and ground ring while holding the body aloft, then hands its
 * 0..1 charge to EchoDelugeRelease, which is serialized so every copy builds the same ShardRain.
 * Damage is dealt only when a component has an owner body; without one it only shows visuals. The
 * meteor and ShardRain capture Fx.Cur when created and reapply it with Fx.Use around later effect
 * spawns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Brother;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using BepInEx.Logging;
using System.IO;
using On;
using EntityStates.Engi;
using Path = System.IO.Path;
using UnityEngine.Events;
using EntityStates.Captain.Weapon;
using BindingFlags = System.Reflection.BindingFlags;
using RoR2.Networking;
using UnityEngine.Networking;
using UnityEngine.Playables;

namespace EchoProvidencePlayable
{
    // ---------------------------------------------------------------- Meteor
    public class MalachiteMeteor : MonoBehaviour
    {
        /// <summary>
        /// Read once from Fx.Cur when the component is added, so effects spawned in later frames
        /// keep the palette that was current at Drop time.
        /// </summary>
        private readonly Fx.Palette pal = Fx.Cur;
        private CharacterBody owner;
        /// <summary>
        /// from stays fixed after Drop, while target follows the tracked body each frame; normal
        /// defaults to world up.
        /// </summary>
        private Vector3 target, from, normal = Vector3.up;
        private CharacterBody tracked;
        private float charge, radius, age, fall;
        private GameObject rock;
        private PulseRing warn;
        /// <summary>
        /// Set by Land so the landing runs once; it also switches Update from steering the rock to
        /// waiting for self-destruction.
        /// </summary>
        private bool landed;

        /// <summary>
        /// Builds and configures the meteor entirely here; the component never reads these fields
        /// in Awake or Start, so Update begins from this state. A null owner still gives the full
        /// visuals but no damage.
        /// </summary>
        internal static void Drop(CharacterBody authorityOwner, Vector3 casterPos, Vector3 point,
                                  Vector3 normal, float charge)
        {
            EchoProvidencePlugin.Log.LogDebug($"[meteor] charge={charge:0.00} radius={EchoMeteorCharge.RadiusFor(charge):0.0} at {point}");
            var go = new GameObject("EchoMalachiteMeteor");
            go.transform.position = point;
            var m = go.AddComponent<MalachiteMeteor>();
            m.owner = authorityOwner;
            m.target = point;
            m.charge = charge;
            m.radius = EchoMeteorCharge.RadiusFor(charge);
            m.fall = EchoProvidencePlugin.cMeteorFallTime.Value;
            // A normal shorter than 0.1 counts as degenerate and is replaced by world up.
            m.normal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;

            // Track spot: nearest enemy within 3.5 m of the point
            float best = 3.5f * 3.5f;
            // best starts at the squared 3.5 m limit, so a body is kept only if its core lies
            // strictly nearer than any body found before; self, dead bodies and Player-team bodies
            // are skipped.
            foreach (var c in Physics.OverlapSphere(point, 3.5f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurt = c.GetComponent<HurtBox>();
                var hc = hurt ? hurt.healthComponent : null;
                if (!hc || !hc.alive || !hc.body || hc.body == authorityOwner) continue;
                if (hc.body.teamComponent && hc.body.teamComponent.teamIndex == TeamIndex.Player) continue;
                // A hurtbox can overlap the sphere while its core position lies beyond 3.5 m; such
                // bodies fail this check and are not tracked.
                float d = (hc.body.corePosition - point).sqrMagnitude;
                if (d < best) { best = d; m.tracked = hc.body; }
            }

            // The start point lies 46 m back along the caster-to-target direction, tilted down.
            // For example, a caster 10 m due east-level of the point gives dir ≈ (0.74, -0.67, 0),
            // so the rock starts about 34 m toward the caster and 31 m above the point; a caster
            // within 1 m falls back to a straight vertical drop.
            var fromDir = point - casterPos;
            if (fromDir.sqrMagnitude < 1f) fromDir = Vector3.down;
            var dir = (fromDir.normalized + Vector3.down * 0.9f).normalized;
            m.from = point - dir * 46f;

            // Visible descent with a trail and glow
            if (Fx.pillar)
            {
                m.rock = Instantiate(Fx.pillar, m.from, Quaternion.identity);
                // Scale goes from 1.4x the prefab's scale at charge 0 to 2.8x at charge 1.
                m.rock.transform.localScale = Fx.pillar.transform.localScale * Mathf.Lerp(1.4f, 2.8f, charge);
                if (Fx.trailMat)
                {
                    var tr = m.rock.AddComponent<TrailRenderer>();
                    tr.material = Fx.trailMat;
                    tr.time = 0.45f; tr.minVertexDistance = 0.3f;
                    tr.widthCurve = AnimationCurve.EaseInOut(0f, Mathf.Lerp(2.2f, 4.5f, charge), 1f, 0f);
                    var g = new Gradient();
                    g.SetKeys(new[]{new GradientColorKey(Fx.Tint(new Color(0.85f,1f,0.9f)),0f),
                                    new GradientColorKey(Fx.Tint(new Color(0.1f,0.9f,0.45f)),0.4f),
                                    new GradientColorKey(Fx.Tint(new Color(0f,0.3f,0.12f)),1f)},
                              new[]{new GradientAlphaKey(1f,0f),new GradientAlphaKey(0.7f,0.5f),new GradientAlphaKey(0f,1f)});
                    tr.colorGradient = g; tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                var gl = new GameObject("EchoMeteorGlow");
                gl.transform.SetParent(m.rock.transform, false);
                var pl = gl.AddComponent<Light>();
                pl.type = LightType.Point; pl.range = 18f; pl.intensity = 4f; pl.shadows = LightShadows.None;
                // A negative palette hue falls back to a fixed green; otherwise the hue is used at
                // 0.6 saturation.
                pl.color = (Fx.Cur.hue >= 0f) ? Color.HSVToRGB(Fx.Cur.hue, 0.6f, 1f) : new Color(0.4f, 1f, 0.7f);
            }

            if (authorityOwner) Util.PlaySound("Play_Boss_Providence_MalachiteMine_WarningGrow", authorityOwner.gameObject);
            // The warning ring lasts 0.1 s past the fall time, so it is still there at impact; it
            // is lifted 0.15 m along the surface normal and turned to lie flat on that surface.
            m.warn = PulseRing.Create(point, m.radius, m.radius, m.fall + 0.1f, false);
            if (m.warn) { m.warn.transform.position = point + m.normal * 0.15f; m.warn.transform.rotation = Quaternion.FromToRotation(Vector3.up, m.normal); }
            Util.PlaySound("Play_Boss_Providence_MalachiteMine_Summon", go);
        }

        /// <summary>
        /// Progress t is age over fall time, clamped to 1. With a fall time of 0 the division gives
        /// infinity, which clamps to 1, so the meteor lands on its first frame.
        /// </summary>
        private void Update()
        {
            using (Fx.Use(pal))
            {
                age += Time.deltaTime;
                float t = Mathf.Clamp01(age / fall);
                // While the tracked body lives, the target follows it, so the rock, the warning
                // ring and the landing point all move with it; after it dies, the last position is
                // kept.
                if (tracked && tracked.healthComponent && tracked.healthComponent.alive)
                    target = tracked.corePosition;
                transform.position = target;
                if (warn) warn.transform.position = target + normal * 0.15f;
                if (rock && !landed)
                {
                    // Squaring t makes the fall accelerate: halfway through the fall time the rock
                    // has covered a quarter of the path.
                    var p = Vector3.Lerp(from, target, t * t);
                    var dir = (target - from).normalized;
                    rock.transform.position = p;
                    rock.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(90f, 0f, 0f)
                        * Quaternion.Euler(0f, age * 400f, 0f);   // tumble while falling
                }
                if (!landed && t >= 1f) Land();
                // The object lives 1.4 s past landing, longer than the 0.55 s Shatter delay and
                // the Blasts coroutine, both of which run on this component.
                if (landed && age > fall + 1.4f) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Visuals run whether or not there is an owner; the early return below skips only the
        /// damage, so unowned copies look the same.
        /// </summary>
        private void Land()
        {
            landed = true;
            if (rock)
            {   // visible shatter
                // Clearing rock hands it to the Shatter coroutine, so OnDestroy no longer removes
                // it; it is first parked 1.2 m back along its incoming path.
                rock.transform.position = target + (from - target).normalized * 1.2f;
                StartCoroutine(Shatter(rock, 0.55f)); rock = null;
            }
            Util.PlaySound("Play_Boss_Providence_Primary_Desperation_SwordGroundImpact", gameObject);
            Util.PlaySound("Play_Boss_Providence_MalachiteMine_Explode", gameObject);
            Util.PlaySound("Play_Boss_Providence_Primary_Desperation_Appearance", gameObject);
            EchoProvidencePlugin.Shake(target, Mathf.Lerp(2.2f, 4.5f, charge), 0.5f, 140f);
            if (owner)
            {
                Util.PlaySound("Play_Boss_Providence_MalachiteMine_Explode", owner.gameObject);
                Util.PlaySound("Play_Boss_Providence_Primary_Desperation_SwordGroundImpact", owner.gameObject);
            }
            // Malachite multi-ring burst
            if (Fx.meteorImpact && Fx.meteorImpact.GetComponent<EffectComponent>())
                EffectManager.SpawnEffect(Fx.meteorImpact,
                    new EffectData { origin = target, rotation = Quaternion.FromToRotation(Vector3.up, normal),
                                     scale = Mathf.Lerp(1f, 2f, charge) }, false);
            StartCoroutine(Blasts());
            var rot = Quaternion.FromToRotation(Vector3.up, normal);
            // Two rings are spawned, one reaching 1.15x the blast radius; both are lifted along
            // the normal and turned to match the surface.
            var inner = PulseRing.Create(target, 0.5f, radius * 1.15f, 0.28f, true);
            if (inner) { inner.transform.position = target + normal * 0.15f; inner.transform.rotation = rot; }
            var ring = PulseRing.Create(target, 0.5f, radius, 0.38f, true);
            if (ring) { ring.transform.position = target + normal * 1.2f; ring.transform.rotation = rot; }
            Flash(target + normal * 2f, radius);
            // Shard count scales with charge: 8 at 0, 12 at 0.5, 16 at 1.
            DeathShards.Burst(new Bounds(target + normal * 1f, Vector3.one * (radius * 0.5f)), Mathf.RoundToInt(Mathf.Lerp(8f, 16f, charge)));

            if (!owner) return;
            // One blast without falloff, so every target in the radius takes full damage. Damage
            // is the owner's damage times a charge-lerped multiplier; with multipliers of 4 and
            // 12, charge 0.5 gives 8x. The blast sits on the target when a body was tracked,
            // otherwise 1 m up along the normal.
            var hr = new BlastAttack
            {
                attacker = owner.gameObject, inflictor = owner.gameObject,
                teamIndex = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player,
                position = target + normal * (tracked ? 0f : 1f), radius = radius,
                baseDamage = owner.damage * Mathf.Lerp(EchoProvidencePlugin.cMeteorMinDamage.Value, EchoProvidencePlugin.cMeteorMaxDamage.Value, charge),
                baseForce = 1500f, bonusForce = Vector3.up * 1400f, crit = owner.RollCrit(), procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special),
                impactEffect = EffectCatalog.FindEffectIndexFromPrefab(EchoProvidencePlugin.slashHitEffect)
            }.Fire();
            if (hr.hitCount > 0)
            {
                // At most five hit-effect spawns; n only counts hit points that have a hurtbox.
                int n = 0;
                foreach (var hp in hr.hitPoints)
                    if (hp.hurtBox && n++ < 5)
                        Fx.Spawn(Fx.contactHit, hp.hurtBox.transform.position, Quaternion.identity);
                Util.PlaySound("Play_Boss_Providence_Primary_SwordLunge_SwordSwingRight", gameObject);
                // Shake grows by 0.15 per hit, capped at six hits: 3 hits give 1.25, and 10 hits
                // give 1.7.
                EchoProvidencePlugin.Shake(target, 0.8f + 0.15f * Mathf.Min(hr.hitCount, 6), 0.2f, 30f);
                var tr = owner.modelLocator ? owner.modelLocator.modelTransform : null;
                Fx.FlashOverlay(tr ? tr.GetComponent<CharacterModel>() : null, 0.35f);
            }
        }

        /// <summary>
        /// Waits first, then exits if the rock was already destroyed elsewhere.
        /// </summary>
        private IEnumerator Shatter(GameObject r, float after)
        {
            yield return new WaitForSeconds(after);
            if (!r) yield break;
            using (Fx.Use(pal))
            {
                DeathShards.Burst(new Bounds(r.transform.position, Vector3.one * 2.5f), 8);
                Fx.Spawn(Fx.blinkOut, r.transform.position, Quaternion.identity);
            }
            Util.PlaySound("Play_Boss_Providence_MalachiteMine_Explode", gameObject);
            Destroy(r);
        }

        // Visual aftershock: an explosion at the impact, then 3-5 extra bursts
        // on a ring at 70% of the radius; no extra damage.
        private IEnumerator Blasts()
        {
            // Always spawns one explosion at the impact. The ring of extra bursts is skipped for
            // radii under 7.5 m or surfaces tilted more than about 53 degrees (normal.y under
            // 0.6).
            using (Fx.Use(pal))
                Fx.Spawn(Fx.smashExplosion, target, Quaternion.identity);
            if (radius < 7.5f || normal.y < 0.6f) yield break;   // large bursts on the floor only
            yield return new WaitForSeconds(0.07f);
            float r2 = radius * 0.7f;
            // Count is the ring's circumference over 9 m, clamped. Radius 7.5 gives r2 5.25 and
            // about 3.67, so 4 bursts; radius 10 gives r2 7 and about 4.89, so 5.
            int n = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * r2 / 9f), 3, 5);
            float off = UnityEngine.Random.value * 360f;
            using (Fx.Use(pal))
                for (int i = 0; i < n; i++)
                {
                    // Rotating about world up keeps the burst points on a horizontal circle,
                    // whatever the surface normal.
                    var p = target + Quaternion.Euler(0f, off + 360f * i / n, 0f) * Vector3.forward * r2;
                    // The ray starts 6 m above and reaches 8 m below the circle point; on a miss
                    // the unsnapped point is used.
                    if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out var ghit, 14f,
                                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        p = ghit.point;
                    Fx.Spawn(Fx.smashExplosion, p, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f));
                }
        }

        /// <summary>
        /// A point light reaching 1.6x the given radius, faded and removed by FadeLight.
        /// </summary>
        private void Flash(Vector3 at, float r)
        {
            var go = new GameObject("EchoMeteorFlash") { transform = { position = at } };
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = r * 1.6f;
            l.intensity = 5f;
            l.shadows = LightShadows.None;
            l.color = (pal.hue >= 0f) ? Color.HSVToRGB(pal.hue, 0.6f, 1f) : new Color(0.4f, 1f, 0.7f);
            go.AddComponent<FadeLight>();
        }

        /// <summary>
        /// Removes whatever the meteor still owns; a rock already handed to Shatter is no longer
        /// referenced here.
        /// </summary>
        private void OnDestroy()
        {
            if (rock) Destroy(rock);
            if (warn) Destroy(warn.gameObject);
        }
    }

    /// <summary>
    /// Fades the Light on the same object linearly to zero over 0.5 s, then destroys the object at
    /// 0.55 s; at 0.25 s the intensity is half its starting value.
    /// </summary>
    public class FadeLight : MonoBehaviour
    {
        private Light l;
        private float start, t;

        private void Start()
        {
            l = GetComponent<Light>();
            // Start runs after Flash has set the intensity, so the fade starts from 5; with no
            // Light present nothing fades, but the object is still destroyed.
            start = l ? l.intensity : 0f;
        }

        private void Update()
        {
            t += Time.deltaTime;
            if (l) l.intensity = start * Mathf.Clamp01(1f - t / 0.5f);
            if (t > 0.55f) Destroy(gameObject);
        }
    }

    // ----------------------------------------------------- Deluge charge state
    public class EchoDelugeCharge : BaseSkillState
    {
        private GameObject sphere;
        private PulseRing ground;
        private AirHold air;
        private CharacterModel model;
        /// <summary>
        /// -1 means full charge not reached yet; it is set to fixedAge on the first tick at full
        /// charge.
        /// </summary>
        private float fullAt = -1f;
        private bool fullFlash, released;

        /// <summary>
        /// Seconds to full charge, floored at 0.3 s so the division below stays sane for tiny or
        /// zero config values.
        /// </summary>
        private static float MaxCharge => Mathf.Max(0.3f, EchoProvidencePlugin.cDelugeMaxCharge.Value);
        /// <summary>
        /// Gameplay charge uses fixedAge, while VisCharge uses frame age so the sphere grows
        /// smoothly between physics ticks. With MaxCharge 2, 1 s of holding gives 0.5.
        /// </summary>
        private float Charge01 => Mathf.Clamp01(fixedAge / MaxCharge);
        private float VisCharge => Mathf.Clamp01(age / MaxCharge);

        // shared with the release state — one formula, one place
        internal static Vector3 StormCenter(CharacterBody b)
        {
            // Casts down 80 m from 0.5 m above the feet onto world geometry, so a body in the air
            // centers the storm on the ground below; with no hit, the foot position is used.
            var foot = b.footPosition;
            var up = foot + Vector3.up * 0.5f;
            return Physics.Raycast(up, Vector3.down, out var h, 80f, LayerIndex.world.mask,
                       QueryTriggerInteraction.Ignore) ? h.point : foot;
        }

        /// <summary>
        /// Charge 0 gives the configured minimum radius and 1 the maximum; Lerp clamps charge
        /// outside 0..1.
        /// </summary>
        internal static float RadiusFor(float c) =>
            Mathf.Lerp(EchoProvidencePlugin.cDelugeMinRadius.Value, EchoProvidencePlugin.cDelugeMaxRadius.Value, c);

        public override void OnEnter()
        {
            base.OnEnter();
            model = base.GetModelTransform() ? base.GetModelTransform().GetComponent<CharacterModel>() : null;
            base.PlayCrossfade("FullBody, Override", "FinalCharge, Start", 0.1f);
            Util.PlaySound("Play_Boss_Providence_MalachiteMine_WarningGrow", base.gameObject);
            // overlay flash = charge onset cue
            Fx.FlashOverlay(model, 0.35f);
            // The barrier is added only where NetworkServer is active; for example, a 0.2 fraction
            // on 1000 full health adds 200.
            if (NetworkServer.active) base.healthComponent.AddBarrier(base.healthComponent.fullHealth * EchoProvidencePlugin.cDelugeBarrier.Value);
            air.Begin(base.characterMotor);
            sphere = DelugeFx.MakeSphere(base.characterBody.corePosition);
            // The ring is created at the minimum radius, and UpdateSphere right after resizes both
            // visuals to the current charge.
            ground = PulseRing.Create(StormCenter(base.characterBody), RadiusFor(0f), RadiusFor(0f), 1f, false);
            UpdateSphere();
        }

        private void UpdateSphere()
        {
            if (!sphere) return;
            // Called every frame so the sphere and ring stay on a moving body; Hold keeps the ring
            // steady at the live radius.
            sphere.transform.position = base.characterBody.corePosition;   // sphere tracks the body
            float r = RadiusFor(VisCharge);
            DelugeFx.SetRadius(sphere, r);
            if (ground)
            {
                ground.transform.position = StormCenter(base.characterBody) + Vector3.up * 0.15f;
                ground.Hold(r);   // steady ring, live radius
            }
        }

        public override void Update()
        {
            base.Update();
            UpdateSphere();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority drives the air hold; the full-charge cue below runs on every
            // copy.
            if (base.isAuthority) air.Tick();

            // full-charge cue (once)
            if (!fullFlash && Charge01 >= 1f)
            {
                // fullFlash makes the cue fire once, and fullAt starts the 0.6 s auto-release
                // countdown.
                fullFlash = true; fullAt = fixedAge;
                Fx.FlashOverlay(model, 0.5f);
                Util.PlaySound("Play_Boss_Providence_Phase", base.gameObject);
                EchoProvidencePlugin.Shake(base.characterBody.corePosition, 0.6f, 0.25f, 30f);
            }

            if (!base.isAuthority || released) return;
            // released when key up, or after the 0.6 s hold at full charge;
            // 0.15 s minimum so a tap isn't a zero-charge cast.
            bool keyUp = !base.IsKeyDownAuthority() && fixedAge >= 0.15f;
            // With MaxCharge 2, full charge is reached near 2.0 s of fixedAge and the state
            // releases itself by about 2.6 s even while the key is held.
            bool timedOut = fullAt >= 0f && (fixedAge - fullAt) >= 0.6f;
            if (keyUp || timedOut)
            {
                // released stops a second SetNextState on the following ticks before the
                // transition happens.
                released = true;
                // Charge is snapshotted here and carried to the release state, which serializes
                // it.
                outer.SetNextState(new EchoDelugeRelease { charge = Charge01 });
            }
        }

        public override void OnExit()
        {
            // Cleanup runs however the state ends, so the sphere, ring and air hold never outlive
            // the charge.
            air.End();
            if (sphere) Destroy(sphere);
            if (ground) Destroy(ground.gameObject);
            base.OnExit();
        }

        /// <summary>
        /// Death priority means only death-level interrupts can end the charge early.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // ---------------------------------------------------- Deluge release state
    public class EchoDelugeRelease : BaseSkillState
    {
        public float charge;   // 0..1
        private const float Dur = 0.45f;

        private AirHold air;

        /// <summary>
        /// Writing and reading charge in matching order lets non-authority copies rebuild the same
        /// radius and duration.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(charge); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); charge = r.ReadSingle(); }

        public override void OnEnter()
        {
            base.OnEnter();
            air.Begin(base.characterMotor);
            float r = EchoDelugeCharge.RadiusFor(charge);
            // Duration is lerped by charge like the radius; for example, bounds of 3 and 8 s at
            // charge 0.5 give 5.5 s.
            float dur = Mathf.Lerp(EchoProvidencePlugin.cDelugeMinDuration.Value, EchoProvidencePlugin.cDelugeMaxDuration.Value, charge);
            var center = EchoDelugeCharge.StormCenter(base.characterBody);

            base.PlayAnimation("FullBody, Override", "FinalCharge, Pulse", "FinalCharge.playbackRate", 0.9f);
            Util.PlaySound("Play_Boss_Providence_MalachiteMine_Explode", base.gameObject);
            Fx.Spawn(Fx.blinkIn, base.characterBody.corePosition, Quaternion.identity);
            PulseRing.Create(center, 0.5f, r, 0.25f, true);
            EchoProvidencePlugin.Shake(center, 1f, 0.25f, 30f);
            var tr = base.GetModelTransform();
            Fx.FlashOverlay(tr ? tr.GetComponent<CharacterModel>() : null, 0.5f);
            // Only the authority passes its body, so only that copy's ShardRain deals damage;
            // other copies show rain alone.
            ShardRain.Create(center, r, dur, base.isAuthority ? base.characterBody : null);
            EchoProvidencePlugin.Log.LogDebug($"Deluge: charge={charge:0.00} radius={r:0.0} duration={dur:0.0}");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The air hold is ticked for the first 0.27 s, and after that only while it still
            // reports floating.
            if (base.isAuthority && (air.Floating || base.fixedAge < 0.27f)) air.Tick();
            if (base.isAuthority && base.fixedAge >= Dur) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            air.End();
            // Skips the animation reset when the state machine is being torn down.
            if (!outer.destroying)
                base.PlayCrossfade("FullBody, Override", "BufferEmpty", 0.25f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Dur is 0.45 s, so the release becomes cancellable after 0.225 s.
            return base.fixedAge > Dur * 0.5f ? InterruptPriority.Any : InterruptPriority.Death; // after first half: cancellable
        }
    }

    // ------------------------------------------------------ Deluge shard rain
    public class ShardRain : MonoBehaviour
    {
        /// <summary>
        /// age restarts at 0 on landing, so after that it measures time stuck in the ground.
        /// </summary>
        private class Shard { public Transform t; public Vector3 from, to; public float age; public bool landed; }
        private readonly Fx.Palette pal = Fx.Cur;
        private readonly List<Shard> shards = new List<Shard>();
        /// <summary>
        /// A shard lives about 0.22 s falling, 0.45 s stuck and 0.2 s shrinking, roughly 0.87 s in
        /// all; Tick is the damage interval in seconds.
        /// </summary>
        private const float Tick = 0.25f, DropHeight = 16f, FallTime = 0.22f, StuckTime = 0.45f;
        private Vector3 center;
        private float radius, duration, age, tickTimer, spawnAcc;
        private CharacterBody owner;
        private PulseRing ring;
        /// <summary>
        /// Play id of the looping rain sound, used by OnDestroy to stop it.
        /// </summary>
        private uint loop;

        internal static void Create(Vector3 center, float radius, float duration, CharacterBody authorityOwner)
        {
            var go = new GameObject("EchoShardRain");
            go.transform.position = center;
            var s = go.AddComponent<ShardRain>();
            s.center = center;
            s.radius = radius;
            s.duration = duration;
            s.owner = authorityOwner;
            // The ring outlasts the rain by 0.3 s.
            s.ring = PulseRing.Create(center, radius, radius, duration + 0.3f, true);
            s.loop = Util.PlaySound("Play_huntress_R_rain_loop", go);
        }

        private void Update()
        {
            using (Fx.Use(pal)) UpdateInner();
        }

        private void UpdateInner()
        {
            float dt = Time.deltaTime;
            age += dt;

            // spawn: ~density proportional to radius area, capped
            if (age < duration)
            {
                // Spawn rate per second is 0.3 times radius squared, clamped to 30..220: radius 10
                // gives 30, radius 20 gives 120, and radius 30 is capped at 220. The fractional
                // remainder carries over, so at 120 per second and 60 fps about two shards spawn
                // per frame.
                spawnAcc += dt * Mathf.Clamp(radius * radius * 0.3f, 30f, 220f);
                while (spawnAcc >= 1f) { spawnAcc -= 1f; Spawn(); }
            }

            // Iterating backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = shards.Count - 1; i >= 0; i--)
            {
                var s = shards[i];
                s.age += dt;
                // Shards whose objects were destroyed elsewhere are simply dropped from the list.
                if (!s.t) { shards.RemoveAt(i); continue; }
                if (!s.landed)
                {
                    float p = Mathf.Clamp01(s.age / FallTime);
                    s.t.position = Vector3.Lerp(s.from, s.to, p * p);   // quick, accelerating fall
                    if (p >= 1f)
                    {
                        // On landing the age resets so the stuck timer starts; about 18% of
                        // landings spawn a hit effect.
                        s.landed = true; s.age = 0f;
                        if (UnityEngine.Random.value < 0.18f)
                            Fx.Spawn(Fx.contactHit, s.to, Quaternion.identity);
                    }
                }
                else if (s.age > StuckTime)
                {
                    // After 0.45 s stuck, the shard shrinks to zero over 0.2 s and is then
                    // destroyed.
                    float p = Mathf.Clamp01((s.age - StuckTime) / 0.2f);
                    s.t.localScale = DelugeFx.shardScale * (1f - p);
                    if (p >= 1f) { Destroy(s.t.gameObject); shards.RemoveAt(i); }
                }
            }

            // The object stays after the rain ends until every shard has finished shrinking.
            if (age >= duration && shards.Count == 0) Destroy(gameObject);
        }

        private void FixedUpdate()
        {
            using (Fx.Use(pal)) FixedUpdateInner();
        }

        private void FixedUpdateInner()
        {
            // Without an owner, or once the rain is over, no damage is dealt. tickTimer starts at
            // 0, so the first tick fires on the first physics step; adding Tick rather than
            // resetting keeps a steady 0.25 s cadence.
            if (!owner || age >= duration) return;
            tickTimer -= Time.fixedDeltaTime;
            if (tickTimer > 0f) return;
            tickTimer += Tick;
            // Each tick deals a quarter-second share, so per second a target takes owner damage
            // times the configured DPS multiplier: damage 12 with multiplier 2 gives 6 per tick,
            // 24 per second. LoSType.None lets walls not block hits.
            new BlastAttack
            {
                attacker = owner.gameObject, inflictor = gameObject,
                teamIndex = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player,
                position = center + Vector3.up * 1f, radius = radius,
                baseDamage = owner.damage * EchoProvidencePlugin.cDelugeDps.Value * Tick,
                baseForce = 0f, bonusForce = Vector3.down * 150f, crit = owner.RollCrit(), procCoefficient = 0.2f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special),
                losType = BlastAttack.LoSType.None
            }.Fire();
        }

        private void Spawn()
        {
            // Without the shard mesh, no shards spawn; damage ticks run regardless.
            if (!DelugeFx.shardMesh) return;
            // area-weighted random point in base radius
            var p = UnityEngine.Random.insideUnitCircle * radius;
            var to = center + new Vector3(p.x, 0f, p.y);
            var from = to + Vector3.up * DropHeight;

            // snap to ground
            if (Physics.Raycast(from, Vector3.down, out var hit, DropHeight + 12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                to = hit.point;

            // slant the fall like rain
            var drift = new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f));
            var go = DelugeFx.MakeShard();
            go.transform.position = from + drift;
            go.transform.rotation = Quaternion.LookRotation(to - (from + drift)) * Quaternion.Euler(90f, 0f, 0f);
            // The landing point is pushed 0.6 m further along the slanted fall direction, so the
            // shard ends partly sunk into the ground.
            shards.Add(new Shard { t = go.transform, from = from + drift, to = to + (to - from - drift).normalized * 0.6f });
        }

        private void OnDestroy()
        {
            // Stops the loop by its play id and also posts the stop event, then removes the
            // remaining shards and the ring.
            if (loop != 0u) AkSoundEngine.StopPlayingID(loop);
            Util.PlaySound("Stop_huntress_R_rain_loop", gameObject);
            foreach (var s in shards) if (s.t) Destroy(s.t.gameObject);
            if (ring) Destroy(ring.gameObject);
        }
    }
}
