/*
 * Spawns a burst of small shards on a standalone host object and animates them each frame with
 * hand-rolled physics rather than rigidbodies. Burst builds the host and fills its shard list.
 * Update applies gravity, allows one bounce off world geometry, and spins each shard. It shrinks a
 * shard away once the shared age passes that shard's life, and the host destroys itself, plus any
 * surviving shards, when done.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using static EchoProvidencePlayable.EchoProvidencePlugin;
namespace EchoProvidencePlayable
{
    // Ball-death: a shard burst (DelugeFx shards, scaled down, gravity arc + floor bounce +
    // linger-and-shrink). Self-cleaning; freestanding so it survives the ball going away.
    public class DeathShards : MonoBehaviour
    {
        /// <summary>
        /// Velocity is in units per second, spin in degrees per second per axis, and scale is the
        /// random size factor the shrink starts from.
        /// </summary>
        private class Shard { public Transform t; public Vector3 v; public Vector3 spin; public float life; public float scale; public bool bounced; }
        private float age;
        /// <summary>
        /// Captured at creation so every Update runs under the same palette even if Fx.Cur later
        /// changes.
        /// </summary>
        private readonly Fx.Palette pal = Fx.Cur;
        private readonly List<Shard> shards = new List<Shard>();
        internal static void Burst(Bounds b, int count)
        {
            var go = new GameObject("EchoDeathShards"); var me = go.AddComponent<DeathShards>();
            for (int i = 0; i < count; i++)
            {
                var sh = DelugeFx.MakeShard(); if (!sh) continue;
                // inside the burst bounds
                Vector3 spawn = b.center + Vector3.Scale(b.extents * 0.8f,
                    new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)));
                sh.transform.position = spawn;
                sh.transform.rotation = Random.rotation;
                float sc = Random.Range(0.18f, 0.42f);
                sh.transform.localScale = DelugeFx.shardScale * sc;
                // bursting from the orb's core: skewed upward, never straight down through it
                var d = (spawn - b.center); d.y = Mathf.Abs(d.y) * 0.5f;
                if (d.sqrMagnitude < 0.01f) d = Random.onUnitSphere;
                me.shards.Add(new Shard { t = sh.transform, scale = sc,
                    v = d.normalized * Random.Range(4f, 11f) + Vector3.up * Random.Range(3f, 8f),
                    spin = Random.insideUnitSphere * 720f, life = Random.Range(1.2f, 2f) });
            }
        }
        private void Update() { using (Fx.Use(pal)) UpdateInner(); }
        private void UpdateInner()
        {
            float dt = Time.deltaTime; age += dt;
            for (int i = shards.Count - 1; i >= 0; i--)
            {
                var s = shards[i];
                if (!s.t) { shards.RemoveAt(i); continue; }
                s.v += Physics.gravity * dt;
                var p = s.t.position + s.v * dt;
                if (!s.bounced)
                {
                    // Tested only until the first hit; afterwards a shard passes through geometry.
                    if (Physics.Linecast(s.t.position, p, out var hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        s.bounced = true; p = hit.point + hit.normal * 0.05f;
                        s.v = Vector3.Reflect(s.v, hit.normal) * 0.3f; s.spin *= 0.3f;
                    }
                }
                s.t.position = p;
                s.t.rotation = Quaternion.Euler(s.spin * dt) * s.t.rotation;
                if (age > s.life)
                {
                    // With life 1.5 and age 1.675, k is 0.5 and the shard is at half size.
                    float k = Mathf.Clamp01((age - s.life) / 0.35f);
                    s.t.localScale = DelugeFx.shardScale * s.scale * (1f - k);
                    if (k >= 1f) { Destroy(s.t.gameObject); shards.RemoveAt(i); }
                }
            }
            // The age guard keeps an empty host alive for half a second when count was zero or
            // every shard failed to spawn.
            if (shards.Count == 0 && age > 0.5f) Destroy(gameObject);
        }
        private void OnDestroy()
        {
            foreach (var s in shards) if (s.t) Destroy(s.t.gameObject);
        }
    }
}
