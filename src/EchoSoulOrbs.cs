/*
 * Builds a small flame prefab once and keeps a ring of copies orbiting each marked playable body,
 * one flame per soul buff stack. Init picks and trims a source prefab, sizes and recolors it into
 * three variants, records where marked bodies score kills, and attaches this component to marked
 * bodies when they start. Each frame, LateUpdate compares the live orb count with the buff count.
 * New orbs arc in from a recorded kill position, and surplus orbs shoot off along the aim
 * direction and shrink away. The kill list is static and shared by every instance, and each
 * recorded kill feeds at most one orb.
 */
using R2API;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EchoProvidencePlayable
{
    /// <summary>Orbiting flames = Souls. The prefab comes from the Hallowing shrine's flame, else the compulsion
    /// flame, else the Seeker soul spiral. It is stripped down to meshes, renderers, particle systems and lights,
    /// and its measured size (particle start size included) is scaled to the configured orb size.</summary>
    public class EchoSoulOrbs : MonoBehaviour
    {
        /// <summary>
        /// Prefab variants made by Init; they stay null until Init gets that far, and Prefab falls
        /// back to green when blue or lunar is missing.
        /// </summary>
        internal static GameObject green, blue, lunar;
        /// <summary>
        /// Size multiplies the prefab scale (1 keeps it), Radius is the ring radius in world units,
        /// Spin is degrees per second, and FlyTime is the seconds an orb takes to arc into its
        /// slot.
        /// </summary>
        const float Size = 1f, Radius = 1.65f, Spin = 140f, FlyTime = 0.45f;
        readonly List<Orb> orbs = new List<Orb>();
        /// <summary>
        /// Orbs already taken out of the ring but still animating out, each with its start
        /// position, flight direction and removal time.
        /// </summary>
        readonly List<(Orb o, Vector3 from, Vector3 dir, float t)> leaving = new List<(Orb, Vector3, Vector3, float)>();
        CharacterBody body;
        /// <summary>
        /// Kill positions with their times, newest last and capped at 16 entries by Init's death
        /// handler; SourceFor removes entries as it uses them.
        /// </summary>
        static readonly List<(Vector3 pos, float t)> recentDeaths = new List<(Vector3 pos, float t)>();

        /// <summary>
        /// from and born drive the fly-in arc; trailW keeps each trail's width from before Spawn
        /// multiplied it by Size.
        /// </summary>
        class Orb { public GameObject go; public Vector3 from; public float born; public float scale; public TrailRenderer[] trails; public float[] trailW; }
        static bool logged;

        static GameObject Load(string key)
        {
            // Blocks until the addressable is loaded; any exception, such as an unknown key,
            // yields null so the fallback chain can continue.
            try { return Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion(); }
            catch { return null; }
        }

        /// <summary>Prefer a flame inside the Hallowing shrine, with the compulsion flame and the spiral as
        /// fallback. The clone keeps meshes, renderers, particle systems and lights; components still required
        /// by another one stay.</summary>
        internal static void Init()
        {
            GameObject best = null;
            /// the shrine prefab itself (searched recursively for names of moving flame inside it)
            GameObject shrine = Load("RoR2/DLC4/HallowingShrineBase.prefab");
            if (shrine)
            {
                var dump = new System.Text.StringBuilder();
                // Inactive children are included. Only transforms with a Renderer count: every
                // such name goes into the log dump, and the first whose lowercase name holds one
                // of the flame words becomes the source.
                foreach (Transform t in shrine.GetComponentsInChildren<Transform>(true))
                {
                    if (!t.GetComponent<Renderer>()) continue;
                    dump.Append(t.name).Append(t.GetComponent<ParticleSystem>() ? "(ps) " : " ");
                    string low = t.name.ToLowerInvariant();
                    if (!best && (low.Contains("flame") || low.Contains("fire") || low.Contains("wisp") || low.Contains("soul") || low.Contains("candle")))
                        best = t.gameObject;
                }
                EchoProvidencePlugin.Log.LogInfo("[souls] hallowing shrine parts: " + dump);
            }
            if (!best) best = Load("RoR2/DLC4/ShrineCompulsion/ShrineCompulsionFlameIdle.prefab");
            if (!best) best = Load("RoR2/DLC2/Seeker/SoulSpiralGhost.prefab");
            if (!best) { EchoProvidencePlugin.Log.LogWarning("[souls] orb source missing"); return; }
            EchoProvidencePlugin.Log.LogInfo("[souls] orb from " + best.name);

            // Cloned without network registration; the clone is what gets stripped, scaled and
            // recolored below.
            green = PrefabAPI.InstantiateClone(best, "EchoSoulOrb", false);
            // Resets the root's local offset and rotation, because a part picked from inside the
            // shrine can carry its placement there and Spawn positions orbs by the root.
            green.transform.localPosition = Vector3.zero;
            green.transform.localRotation = Quaternion.identity;
            /// keep only what reads as a flame: mesh, renderers, particles, light
            Strip.Components(green, c => c is MeshFilter || c is Renderer && !(c is TrailRenderer) && !(c is LineRenderer) || c is ParticleSystem || c is Light);
            /// ribbon renderers (e.g. the shrine's "stream" mode) draw world-space strokes from the
            /// moving emitter -> stray lines across the screen. Keep the emission, drop the trail.
            foreach (var ps in green.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Hierarchy scaling lets the root scale set below shrink the particles too, and
                // local simulation keeps emitted particles moving with the orb instead of trailing
                // behind.
                var m = ps.main; m.scalingMode = ParticleSystemScalingMode.Hierarchy; m.simulationSpace = ParticleSystemSimulationSpace.Local;
                var em = ps.emission; em.rateOverDistanceMultiplier = 0f;    // no extra particles from the orbit movement
                var trails = ps.trails; trails.enabled = false;
                // Looping keeps the flame alive as long as the orb exists; a duration under 0.5 s
                // is raised to 1 s.
                m.loop = true; if (m.duration < 0.5f) m.duration = 1f;
            }
            /// size is measured, never guessed: particle systems by start size, meshes by bounds
            float meas = 0f;
            foreach (var ps in green.GetComponentsInChildren<ParticleSystem>(true))
                meas = Mathf.Max(meas, ps.main.startSize.constantMax * ps.transform.lossyScale.x);
            foreach (var mf in green.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh) meas = Mathf.Max(meas, mf.sharedMesh.bounds.size.magnitude * 0.577f * mf.transform.lossyScale.x);
            // Example: a measured size of 2 with a configured orb size of 0.5 multiplies the scale
            // by 0.25; a measurement of 0.001 or less leaves the scale as is.
            if (meas > 0.001f) green.transform.localScale *= EchoProvidencePlugin.cSoulOrbSize.Value / meas;
            EchoProvidencePlugin.Log.LogInfo($"[souls] orb measured {meas:0.###}, scaled to {green.transform.localScale}");
            Recolor.MakeGreen(green);
            // The twins are made from green after it has been scaled and recolored.
            blue = Fx.Twin(green, "EchoSoulOrbBlue", Recolor.Cyan, false);
            lunar = Fx.Twin(green, "EchoSoulOrbLunar", Recolor.Lunar, false);

            /// new orbs fly in from the monster that just died
            GlobalEventManager.onCharacterDeathGlobal += report =>
            {
                // Kills are recorded only when both bodies exist and the attacker carries the
                // player marker.
                if (report == null || !report.victimBody || !report.attackerBody || !report.attackerBody.GetComponent<EchoProvPlayerMarker>()) return;
                recentDeaths.Add((report.victimBody.corePosition, Time.time));
                // Drops the oldest entry so the list stays at 16.
                if (recentDeaths.Count > 16) recentDeaths.RemoveAt(0);
            };

            /// every playable body gets its orb ring once it starts
            CharacterBody.onBodyStartGlobal += b =>
            {
                // The component check keeps one ring per body even if the start event fires again
                // for it.
                if (b && b.GetComponent<EchoProvPlayerMarker>() && !b.GetComponent<EchoSoulOrbs>()) b.gameObject.AddComponent<EchoSoulOrbs>();
            };
        }

        void Awake() { body = GetComponent<CharacterBody>(); }

        GameObject Prefab()
        {
            var pal = Fx.For(body);
            // The body's palette chooses the variant; a missing blue or lunar prefab falls back to
            // green.
            return pal == Fx.Blue && blue ? blue : pal == Fx.Lunar && lunar ? lunar : green;
        }

        Vector3 SourceFor()
        {
            // Searches newest first. A kill under 1.5 s old and within 150 units is removed and
            // returned, so two orbs never start from the same kill. With no match, the orb appears
            // 6 units ahead of the body and 1.5 up.
            for (int i = recentDeaths.Count - 1; i >= 0; i--)
                if (Time.time - recentDeaths[i].t < 1.5f && (recentDeaths[i].pos - body.corePosition).sqrMagnitude < 150f * 150f)
                { Vector3 p = recentDeaths[i].pos; recentDeaths.RemoveAt(i); return p; }
            return body.corePosition + body.transform.forward * 6f + Vector3.up * 1.5f;
        }

        Orb Spawn(Vector3 at)
        {
            GameObject prefab = Prefab();
            // Without a prefab this returns null, and LateUpdate stops spawning.
            if (!prefab) return null;
            var go = Instantiate(prefab, at, Quaternion.identity);
            // Size is 1, so orbs keep the measured prefab scale.
            go.transform.localScale = prefab.transform.localScale * Size;
            var o = new Orb { go = go, from = at, born = Time.time, trails = go.GetComponentsInChildren<TrailRenderer>(true) };
            // The flag is static, so renderer parts are logged once per session, from the first
            // orb spawned by any instance.
            if (!logged)
            {
                logged = true;
                foreach (var r in go.GetComponentsInChildren<Renderer>())
                    EchoProvidencePlugin.Log.LogInfo($"[souls] orb part {r.GetType().Name} {r.name} bounds {r.bounds.size}");
            }
            o.trailW = new float[o.trails.Length];
            for (int i = 0; i < o.trails.Length; i++) { o.trailW[i] = o.trails[i].widthMultiplier; o.trails[i].widthMultiplier *= Size; }
            return o;
        }

        Vector3 Slot(int i, int n)
        {
            // Orbs are spread evenly and all turn with the shared spin angle: with 3 orbs the
            // offsets are 0, 120 and 240 degrees. Max(1, n) avoids dividing by zero.
            float a = (spin + 360f * i / Mathf.Max(1, n)) * Mathf.Deg2Rad;
            // Each orb bobs up to 0.25 units, with a phase offset of 1.7 rad per index so they
            // don't rise together.
            float bob = Mathf.Sin(Time.time * 2.3f + i * 1.7f) * 0.25f;
            return body.corePosition + new Vector3(Mathf.Cos(a) * Radius, 0.2f + bob, Mathf.Sin(a) * Radius);
        }

        float spin;
        void LateUpdate()
        {
            // Nothing runs until the soul buff exists.
            if (!body || !Souls.buff) return;
            // A dead body, or one without a health component, wants no orbs, so all of them leave.
            int want = body.healthComponent && body.healthComponent.alive ? body.GetBuffCount(Souls.buff) : 0;
            // Breaks when Spawn returns null; without that the loop would never end when no prefab
            // exists.
            while (orbs.Count < want) { var o = Spawn(SourceFor()); if (o == null) break; orbs.Add(o); }
            while (orbs.Count > want)
            {
                // Removes from the end so the remaining orbs keep their indices and slots.
                var o = orbs[orbs.Count - 1]; orbs.RemoveAt(orbs.Count - 1);
                /// fly into the cast direction
                var aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
                leaving.Add((o, o.go ? o.go.transform.position : body.corePosition, aim, Time.time));
            }
            spin += Spin * Time.deltaTime;
            for (int i = 0; i < orbs.Count; i++)
            {
                var o = orbs[i]; if (!o.go) continue;
                Vector3 to = Slot(i, orbs.Count);
                // f runs from 0 to 1 over FlyTime after spawn.
                float f = Mathf.Clamp01((Time.time - o.born) / FlyTime);
                if (f < 1f)
                {
                    // Smoothstep eases the fly-in at both ends, and the sine lift peaks at 2 units
                    // halfway, making an arc.
                    float e = f * f * (3f - 2f * f);
                    Vector3 p = Vector3.Lerp(o.from, to, e) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 2f;
                    o.go.transform.position = p;
                }
                else
                    o.go.transform.position = Vector3.Lerp(o.go.transform.position, to, 1f - Mathf.Exp(-20f * Time.deltaTime));
            }
            // Iterates backwards so RemoveAt doesn't skip entries.
            for (int i = leaving.Count - 1; i >= 0; i--)
            {
                var (o, from, dir, t0) = leaving[i];
                // A leaving orb travels 12 units along the captured direction in 0.3 s and shrinks
                // linearly to zero, then is destroyed.
                float p = (Time.time - t0) / 0.3f;
                if (!o.go || p >= 1f) { if (o.go) Destroy(o.go); leaving.RemoveAt(i); continue; }
                o.go.transform.position = from + dir * (p * 12f);
                // Scale is rebuilt from the current variant's prefab scale, or from 1 when there
                // is no prefab.
                o.go.transform.localScale = Vector3.one * Size * (1f - p) * (Prefab() ? Prefab().transform.localScale.x : 1f);
            }
        }

        void OnDisable()
        {
            // Orbs are created without a parent, so they have to be destroyed here or they would
            // stay in the scene.
            foreach (var o in orbs) if (o.go) Destroy(o.go);
            foreach (var (o, _, _, _) in leaving) if (o.go) Destroy(o.go);
            orbs.Clear(); leaving.Clear();
        }
    }
}
