/*
 * Builds a standalone clone by baking each visible skinned mesh of the owner's model into a static
 * mesh with ghost or copied materials, then animates it in three phases chosen from two phase
 * timers. In the appear phase it fades in and wobbles at the start until the delay passes and
 * SetEnd has given an end point. The rush eases it from start to end, and Cleave then plays
 * effects and, with authority, fires a box overlap attack along the path. The fade lifts, grows
 * and fades it before destruction; CreateFading skips straight to this phase. Baked meshes and
 * materials belong to the component and are destroyed with it.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Audio;
using UnityEngine;

namespace EchoProvidencePlayable;

// The split clone: a baked copy of the owner's mesh that flickers in at the start point, rushes to the end point, cleaves along the path and fades out.
public class EchoAfterimage : MonoBehaviour
{
    internal static EchoAfterimage Create(CharacterBody owner, Vector3 footPos, Vector3 dir, bool authority)
    {
        var src = owner.modelLocator ? owner.modelLocator.modelTransform : null;
        if (!src) return null;

        var go = new GameObject("EchoOfProvidence_Echo");
        go.transform.position = footPos;
        // Facing uses the flattened direction, or the owner's forward when that horizontal length
        // is 0.1 or less.
        go.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z).sqrMagnitude > 0.01f ? new Vector3(dir.x, 0f, dir.z) : owner.transform.forward);

        var echo = go.AddComponent<EchoAfterimage>();
        echo.owner = owner;
        echo.authority = authority;
        echo.start = footPos;
        echo.dir = dir;

        foreach (var smr in src.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            // Disabled, inactive or mesh-less renderers are skipped. A model with none still
            // yields a working clone object, just with no visible parts.
            if (!smr.enabled || !smr.gameObject.activeInHierarchy || !smr.sharedMesh) continue;
            var baked = new Mesh();
            smr.BakeMesh(baked, true);
            echo.meshes.Add(baked);

            var part = new GameObject(smr.name);
            // The part is placed in world space first and then parented keeping world position, so
            // it sits where the source renderer was.
            part.transform.SetPositionAndRotation(smr.transform.position, smr.transform.rotation);
            part.transform.SetParent(go.transform, true);
            part.AddComponent<MeshFilter>().sharedMesh = baked;
            var mr = part.AddComponent<MeshRenderer>();
            // There is one material per submesh, with at least one. With a ghost material each
            // slot gets its own copy. Otherwise the matching source material is copied, falling
            // back to the renderer's main material when the source has fewer slots.
            var mats = new Material[Mathf.Max(1, baked.subMeshCount)];
            var own = smr.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = Fx.ghostMat ? new Material(Fx.ghostMat) : new Material(i < own.Length ? own[i] : smr.sharedMaterial);
                // A _Boost value is raised to at least 1 and then multiplied by 1.6, so 0.5
                // becomes 1.6 and 2 becomes 3.2.
                if (m.HasProperty("_Boost")) m.SetFloat("_Boost", Mathf.Max(1f, m.GetFloat("_Boost")) * 1.6f);
                echo.mats.Add(m);
                mats[i] = m;
            }
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        if (Fx.trailMat)
        {
            var trailGo = new GameObject("trail");
            trailGo.transform.SetParent(go.transform, false);
            trailGo.transform.localPosition = Vector3.up * 1.5f;
            echo.trail = trailGo.AddComponent<TrailRenderer>();
            echo.trail.material = Fx.trailMat;
            echo.trail.time = 0.35f;
            // The trail starts 3.2 wide and eases to zero at its tail. It stays off until
            // BeginRush turns emitting on.
            echo.trail.widthCurve = AnimationCurve.EaseInOut(0f, 3.2f, 1f, 0f);
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Fx.Tint(new Color(0.85f, 1f, 0.9f)), 0f), new GradientColorKey(Fx.Tint(new Color(0.15f, 0.9f, 0.45f)), 0.35f), new GradientColorKey(Fx.Tint(new Color(0f, 0.25f, 0.1f)), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 0.4f), new GradientAlphaKey(0f, 1f) });
            echo.trail.colorGradient = g;
            echo.trail.emitting = false;
        }

        echo.baseScale = go.transform.localScale;
        Util.PlaySound("Play_Boss_Providence_ShadowClone_Spawn", go);
        // The clone starts invisible; the appear phase raises alpha to 1 over 0.10 s.
        echo.SetAlpha(0f);
        return echo;
    }

    /// <summary>
    /// Once set, the rush uses this end point; without it, BeginRush falls back to the dash
    /// distance along dir.
    /// </summary>
    internal void SetEnd(Vector3 footPos) { end = footPos; endSet = true; }

    internal static void CreateFading(CharacterBody owner)
    {
        var echo = Create(owner, owner.footPosition, owner.characterDirection ? owner.characterDirection.forward : owner.transform.forward, false);
        if (!echo) return;
        echo.fadeOnly = true;
        // The first update sees fadeOnly and jumps straight to the fade at the creation point, so
        // this clone never rushes or cleaves. It is also created without authority.
        echo.age = 0.1f;
    }

    void SetAlpha(float a)
    {
        foreach (var m in mats)
        {
            // Alpha goes into _TintColor when present, else into _Color; materials with neither
            // property are left unchanged.
            if (m.HasProperty(TintId)) { var c = m.GetColor(TintId); c.a = a; m.SetColor(TintId, c); }
            else if (m.HasProperty(ColorId)) { var c = m.GetColor(ColorId); c.a = a; m.SetColor(ColorId, c); }
        }
    }

    void Update()
    {
        using (Fx.Use(pal)) UpdateInner();
    }

    void UpdateInner()
    {
        age += Time.deltaTime;

        // A negative fadeT means the fade has not started, and a negative rushT means no rush is
        // running; the phase is chosen from these two values.
        if (fadeOnly && fadeT < 0f)
        {
            if (trail) trail.emitting = false;
            fadeT = 0f;
            end = start;
            return;
        }

        if (rushT < 0f && fadeT < 0f)
        {
            float t = Mathf.Clamp01(age / 0.10f);
            SetAlpha(t);
            float wobble = Mathf.Sin(age * 90f) * 0.04f;
            // Scale starts 6% larger and settles to base over 0.15 s, while the position jitters
            // sideways by up to 0.04 units.
            transform.localScale = baseScale * (1f + 0.06f * Mathf.Clamp01(1f - age / 0.15f));
            transform.position = start + transform.right * wobble;
            // The rush waits for both the delay and an end point. If no end arrives, it starts
            // anyway one second after the delay, using the default distance.
            if (age >= Delay && endSet) BeginRush();
            else if (age > Delay + 1f) BeginRush(); // ability got cancelled, clean up anyway
            return;
        }

        if (rushT >= 0f)
        {
            rushT += Time.deltaTime;
            float u = Mathf.Clamp01(rushT / RushDuration);
            // This is smoothstep easing over the 0.11 s rush: u = 0.5 gives e = 0.5, and u = 0.25
            // gives e ≈ 0.156.
            float e = u * u * (3f - 2f * u);
            transform.position = Vector3.LerpUnclamped(start, end, e);
            // rushT is reset and fadeT set to 0, so the next update enters the fade phase and
            // Cleave runs only once.
            if (u >= 1f) { rushT = -1f; Cleave(); fadeT = 0f; }
            return;
        }

        fadeT += Time.deltaTime;
        float f = Mathf.Clamp01(fadeT / FadeDuration);
        SetAlpha(1f - f);
        transform.localScale = baseScale * (1f + 0.25f * f);
        transform.position = end + Vector3.up * (0.6f * f);
        if (f >= 1f) Destroy(gameObject);
    }

    void BeginRush()
    {
        if (!endSet) end = start + dir * EchoProvidencePlugin.cDashDistance.Value;
        rushT = 0f;
        SetAlpha(1f);
        if (trail) trail.emitting = true;
        Util.PlaySound("Play_Boss_Providence_ShadowClone_Utility_ShadowDash_Start", gameObject);
        Fx.Spawn(Fx.startSplit, start + Vector3.up * 1.4f, Util.QuaternionSafeLookRotation(end - start));
    }

    void Cleave()
    {
        var seg = end - start;
        float len = seg.magnitude;
        // For a path shorter than 0.1 units the original dir sets the orientation, avoiding a
        // near-zero look vector.
        var rot = Util.QuaternionSafeLookRotation(len > 0.1f ? seg : dir);
        var mid = (start + end) * 0.5f + Vector3.up * 1.4f;

        Util.PlaySound("Play_Boss_Providence_ShadowClone_Secondary_ShadowDownwardStrike_SwingAndImpact", gameObject);
        CutLine.Create(start + Vector3.up * 1.4f, end + Vector3.up * 1.4f);
        Fx.Spawn(Fx.dashImpact, end + Vector3.up * 1.2f, rot);
        Fx.Spawn(Fx.dashImpact, mid, rot);
        EchoProvidencePlugin.Shake(mid, 1.1f, 0.3f, 30f);

        if (!authority || !owner) return;

        var box = new GameObject("EchoCleaveBox");
        box.transform.SetPositionAndRotation(mid, rot);
        // The box is centred on the midpoint, with the configured width, a height of 4.5 and a
        // length of the path plus 4, so it reaches 2 units past each end.
        box.transform.localScale = new Vector3(EchoProvidencePlugin.cCleaveWidth.Value, 4.5f, len + 4f);
        var hb = box.AddComponent<HitBox>();
        var hg = box.AddComponent<HitBoxGroup>();
        hg.groupName = "EchoCleave";
        hg.hitBoxes = new[] { hb };

        var atk = new OverlapAttack
        {
            attacker = owner.gameObject,
            inflictor = owner.gameObject,
            teamIndex = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player,
            damage = owner.damage * EchoProvidencePlugin.cCleaveEchoDamage.Value,
            procCoefficient = 1f,
            hitEffectPrefab = EchoProvidencePlugin.slashHitEffect ? EchoProvidencePlugin.slashHitEffect : Fx.contactHit,
            hitBoxGroup = hg,
            isCrit = owner.RollCrit(),
            pushAwayForce = 1500f,
            forceVector = Vector3.up * 600f,
            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility),
            impactSound = EchoProvidencePlugin.swingImpactSound ? EchoProvidencePlugin.swingImpactSound.index : NetworkSoundEventIndex.Invalid
        };
        var results = new List<HurtBox>();
        // The stronger shake plays only when Fire returns true; results collects the hurt boxes
        // that were hit.
        if (atk.Fire(results)) EchoProvidencePlugin.Shake(mid, 1.6f, 0.35f, 30f);
        EchoProvidencePlugin.Log.LogDebug($"Echo cleave: len={len:0.0} hits={results.Count}");

        // The box exists only for this single Fire call.
        Destroy(box);
    }

    void OnDestroy()
    {
        foreach (var m in mats) if (m) Destroy(m);
        foreach (var m in meshes) if (m) Destroy(m);
    }

    readonly Fx.Palette pal = Fx.Cur;

    CharacterBody owner;
    bool authority;
    Vector3 start, end, dir;
    bool endSet;
    float Delay => EchoProvidencePlugin.cCleaveEchoDelay.Value;
    float age;
    float rushT = -1f, fadeT = -1f;
    TrailRenderer trail;
    Vector3 baseScale;
    const float RushDuration = 0.11f;
    const float FadeDuration = 0.45f;
    readonly List<Material> mats = new();
    readonly List<Mesh> meshes = new();
    static readonly int TintId = Shader.PropertyToID("_TintColor"), ColorId = Shader.PropertyToID("_Color");
    bool fadeOnly;
}
