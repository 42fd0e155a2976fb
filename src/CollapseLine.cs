/*
 * Builds a list of ground points stepping out from an origin along a direction, then raises a
 * pillar at each point in turn and later explodes them in the same order. Create does all
 * placement up front, and Update drives the timing from the component's own age. Damage blasts
 * fire only when the creator passed authority and the owner body still exists; visuals and sounds
 * play either way. The object destroys itself shortly after the last explosion, and OnDestroy
 * removes any pillar visuals left over.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable;

// Pillars rise one after another along the aim line, each hitting what stands on it; after a short hold they explode in the same order.
public class CollapseLine : MonoBehaviour
{
    internal static void Create(CharacterBody owner, Vector3 origin, Vector3 dir, bool authority)
    {
        var go = new GameObject("EchoCollapseLine");
        var line = go.AddComponent<CollapseLine>();
        line.owner = owner;
        line.authority = authority;

        Vector3 at = origin;
        int want = EchoProvidencePlugin.cCollapsePillars.Value;
        for (int i = 0; i < want; i++)
        {
            // The first step is a short 1.5 units from the origin, and later steps use the
            // configured spacing. Each step is measured from the previous ground hit, so the row
            // follows the terrain height.
            Vector3 next = at + dir * (i == 0 ? 1.5f : Spacing);
            // Stop when a steep wall blocks the way to the next point.
            var from = at + Vector3.up * 2.5f;
            var to = next + Vector3.up * 2.5f;
            // Both ends of the wall check are raised 2.5 units above the points. A hit whose
            // normal has y below 0.45 counts as a wall and ends the line, while gentler slopes let
            // it continue.
            if (Physics.Raycast(from, to - from, out var wallHit, Vector3.Distance(from, to), LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                wallHit.normal.y < 0.45f)
            { EchoProvidencePlugin.Log.LogDebug($"[collapse] stopped at wall after {line.points.Count}"); break; }

            // Cast down from above to find the ground under the next point; stop if there is none.
            var high = next + Vector3.up * 8f;
            // The ray starts 8 units above the candidate and reaches 18, so ground up to 10 units
            // below the candidate point is found.
            if (!Physics.Raycast(high, Vector3.down, out var hit, 18f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { EchoProvidencePlugin.Log.LogDebug($"[collapse] stopped at drop after {line.points.Count}"); break; }
            at = hit.point;
            line.points.Add(at);
        }
        // For example, 5 pillars give 5 × 0.065 + 0.3 = 0.625 s, so the first explosion comes
        // 0.365 s after the last pillar's 0.26 s rise time.
        line.firstExplodeAt = line.points.Count * RiseInterval + HoldAfterRise;
        EchoProvidencePlugin.Log.LogDebug($"[collapse] dir={dir} pillars={line.points.Count}");
    }

    static float Spacing => EchoProvidencePlugin.cCollapseSpacing.Value;

    void Update()
    {
        using (Fx.Use(pal)) UpdateInner();
    }

    void UpdateInner()
    {
        // The loops below can fire several rises or explosions in one long frame. Pillar i rises
        // at i × 0.065 s and explodes at firstExplodeAt + i × 0.085 s.
        age += Time.deltaTime;

        while (risen < points.Count && age >= risen * RiseInterval) Rise(risen++);

        while (exploded < points.Count && age >= firstExplodeAt + exploded * ExplodeInterval) Explode(exploded++);

        // With no points, this destroys the object on its first update.
        if (exploded >= points.Count) Destroy(gameObject, 0.1f);
    }

    void Rise(int i)
    {
        var p = points[i];
        GameObject obj = null;
        if (Fx.pillar)
        {
            obj = Instantiate(Fx.pillar, p, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            obj.transform.localScale = Fx.pillar.transform.localScale * Random.Range(0.9f, 1.1f);
        }
        // A null entry is still added when there is no pillar prefab, so pillars stay
        // index-aligned with points for Explode.
        pillars.Add(obj);
        Util.PlaySound("Play_Boss_Providence_MalachiteMine_Summon", obj ? obj : gameObject);
        // Only even-indexed pillars shake the camera.
        if (i % 2 == 0) EchoProvidencePlugin.Shake(p, 0.5f, 0.12f, 30f);

        // The rising pillar itself deals damage.
        if (!authority || !owner) return;
        // The rise blast lifts targets with upward bonus force and no base force, at proc
        // coefficient 0.6.
        Blast(p + Vector3.up * 1.5f, EchoProvidencePlugin.cCollapsePillarRadius.Value, EchoProvidencePlugin.cCollapseRiseDamage.Value,
            Vector3.up * 700f, 0.6f, 0f);
    }

    void Explode(int i)
    {
        var p = points[i];
        if (pillars[i]) Destroy(pillars[i]);
        Fx.Spawn(Fx.smashExplosion, p, Quaternion.identity);
        Util.PlaySound("Play_Boss_Providence_MalachiteMine_Explode", gameObject);
        EchoProvidencePlugin.Shake(p, 0.9f, 0.2f, 30f);

        if (!authority || !owner) return;
        // The explosion uses a larger base force and proc coefficient 1.
        Blast(p + Vector3.up * 2f, EchoProvidencePlugin.cCollapseExplosionRadius.Value, EchoProvidencePlugin.cCollapseExplosionDamage.Value,
            Vector3.up * 800f, 1f, 600f);
    }

    void Blast(Vector3 pos, float radius, float coef, Vector3 bonusForce, float proc, float force)
    {
        var atk = new BlastAttack
        {
            attacker = owner.gameObject,
            inflictor = owner.gameObject,
            teamIndex = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player,
            position = pos,
            radius = radius,
            baseDamage = owner.damage * coef,
            baseForce = force,
            bonusForce = bonusForce,
            crit = owner.RollCrit(),
            procCoefficient = proc,
            falloffModel = BlastAttack.FalloffModel.None,
            attackerFiltering = AttackerFiltering.NeverHitSelf,
            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special)
        };
        atk.Fire();
    }

    void OnDestroy()
    {
        foreach (var p in pillars) if (p) Destroy(p);
    }

    const float RiseInterval = 0.065f, HoldAfterRise = 0.3f, ExplodeInterval = 0.085f;
    readonly Fx.Palette pal = Fx.Cur;
    readonly List<Vector3> points = new();
    readonly List<GameObject> pillars = new();
    CharacterBody owner;
    bool authority;
    float age, firstExplodeAt;
    int risen, exploded;
}
