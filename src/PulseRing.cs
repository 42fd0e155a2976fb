using UnityEngine;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// A flat horizontal ring on the ground (two LineRenderer loops on the trail material): it grows
    /// from one radius to another and fades, or holds still until released.
    /// </summary>
    public class PulseRing : MonoBehaviour
    {
        LineRenderer core;
        LineRenderer glow;
        float from;
        float to;
        float dur;
        float age;
        bool fade;
        const int Segs = 64;

        internal static PulseRing Create(Vector3 pos, float from, float to, float dur, bool fadeOut)
        {
            // Callers must handle the null return.
            if (!Fx.trailMat) return null;   // the billboard material is the whole point of the effect
            var host = new GameObject("EchoPulseRing");
            // The ring sits 0.15 m above the given point.
            host.transform.position = pos + Vector3.up * 0.15f;
            var ring = host.AddComponent<PulseRing>();
            ring.from = from;
            ring.to = to;
            // The floor keeps age / dur from dividing by zero.
            ring.dur = Mathf.Max(0.05f, dur);
            ring.fade = fadeOut;
            ring.core = ring.Make("core", 0.18f, Fx.Tint(new Color(0.85f, 1f, 0.92f, 1f))); // white-green core
            ring.glow = ring.Make("glow", 0.9f, Fx.Tint(new Color(0.1f, 0.95f, 0.45f, 0.55f)));
            // Draws the start radius at once, before the first Update.
            ring.Apply(0f);
            return ring;
        }

        /// <summary>stand there until the swarm comes (re-targeted while a swarm is airborne)</summary>
        internal void Hold(float radius)
        {
            // from == to selects the still-ring intensity branch in Apply. Resetting age restarts
            // the hold on each re-target; with dur 9999 the ring only fades after about 8500 s.
            from = to = radius;
            age = 0f;
            dur = 9999f;
            fade = false;
            Apply(0f);
        }

        LineRenderer Make(string n, float width, Color c)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.material = Fx.trailMat;
            // Local positions let the ring follow the host's transform.
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = Segs;
            lr.widthMultiplier = width;
            lr.startColor = c;
            lr.endColor = c;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        void Apply(float t)
        {
            // Example at t = 0.5: the fading curve gives e = 0.75, the other gives 0.25.
            float e = fade ? 1f - (1f - t) * (1f - t) : t * t; // fading: fast opening; otherwise slow start
            float r = Mathf.Lerp(from, to, e);
            // a still ring stays full and fades out at the end; a fading ring dims; otherwise it brightens from 0.3
            float intensity = from == to ? (t < 0.85f ? 1f : 1f - (t - 0.85f) / 0.15f)
                : fade ? 1f - t : Mathf.Lerp(0.3f, 1f, t);
            foreach (var lr in new[] { core, glow })
            {
                if (!lr) continue;
                for (int k = 0; k < Segs; k++)
                {
                    float a = k * Mathf.PI * 2f / Segs;
                    lr.SetPosition(k, new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                }
                var col = lr.startColor;
                // Alpha is rebuilt from a fixed base each frame (core 1, glow 0.55), so the
                // scaling never compounds.
                col.a = (lr == core ? 1f : 0.55f) * intensity;
                lr.startColor = col;
                lr.endColor = col;
            }
        }

        /// <summary>
        /// The field initializer runs at AddComponent, capturing whatever palette is current at
        /// creation.
        /// </summary>
        readonly Fx.Palette pal = Fx.Cur;   // the ring keeps the colour it was raised in
        void Update()
        {
            using (Fx.Use(pal)) UpdateInner();
        }

        void UpdateInner()
        {
            age += Time.deltaTime;
            float t = Mathf.Clamp01(age / dur);
            Apply(t);
            // A held ring is destroyed only when its 9999 s run out or it is re-targeted and then
            // finishes.
            if (t >= 1f) Destroy(gameObject);
        }
    }
}
