using System.Collections.Generic;
using UnityEngine;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// Recolours borrowed FX to a target hue: coloured values get the hue, at least 0.55 saturation
    /// and keep their brightness and alpha; near-neutral colours are left alone.
    /// </summary>
    internal static class Recolor
    {
        const float Green = 0.38f;  // original / green colours
        internal const float Cyan = 0.52f;
        internal const float Lunar = 0.63f;
        internal const float Gold = 0.12f;
        /// <summary>
        /// This field is shared by every Shift. Each *To method sets it and resets it in finally,
        /// so an exception still leaves it green.
        /// </summary>
        static float Hue = Green;   // current colour: set by the *To / MakeHue calls, back to green after

        // ramp texture per colour: a hue's ramp is built once and reused by every material
        static readonly Dictionary<float, Texture2D> ramps = new Dictionary<float, Texture2D>();

        static Color Shift(Color c)
        {
            // alpha stays: carriers lerp their target alpha to 0 to fade out - shoving it into RGB
            // turned faded-out bolts white
            Color.RGBToHSV(c, out float h, out float s, out float v);
            if (s < 0.08f) return c; // neutral stays neutral
            // The hdr flag keeps brightness above 1 rather than clamping it. Example: s 0.3 is
            // raised to 0.55, while s 0.9 stays.
            var shifted = Color.HSVToRGB(Hue, Mathf.Max(s, 0.55f), v, true);
            shifted.a = c.a;
            return shifted;
        }

        static Gradient Shift(Gradient g)
        {
            if (g == null) return null;
            var keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Shift(keys[i].color);
            // A new Gradient is built, so the source's gradient is left as it was; the alpha keys
            // are reused unchanged.
            var ng = new Gradient { mode = g.mode };
            ng.SetKeys(keys, g.alphaKeys);
            return ng;
        }

        static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient m)
        {
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shift(m.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shift(m.colorMin), Shift(m.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradientMin), Shift(m.gradientMax));
                default:
                    return m; // other modes: keep as is
            }
        }

        // colour properties recoloured on a plain material
        static readonly string[] colorProps = { "_TintColor", "_Color", "_EmissionColor", "_EmColor", "_RimColor", "_MainColor", "_TintColor2" };

        /// <summary>a ramp for remap-driven materials that maps black / deep hue / strong hue /
        /// pale tint of the current colour</summary>
        static Texture2D GreenRamp()
        {
            // A cached ramp that has since been destroyed is rebuilt. Keys are exact float hues.
            if (ramps.TryGetValue(Hue, out var cached) && cached) return cached;
            var tex = new Texture2D(256, 8, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "texEchoRamp" + Hue };
            ramps[Hue] = tex;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(0f, 0f, 0f), 0f),
                        new GradientColorKey(Color.HSVToRGB(Hue, 0.95f, 0.35f), 0.3f),
                        new GradientColorKey(Color.HSVToRGB(Hue, 0.82f, 0.88f), 0.65f),
                        new GradientColorKey(Color.HSVToRGB(Hue, 0.25f, 1.00f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.6f, 0.3f), new GradientAlphaKey(1f, 0.65f), new GradientAlphaKey(1f, 1f) });
            for (int x = 0; x < 256; x++)
            {
                var c = grad.Evaluate(x / 255f);
                for (int y = 0; y < 8; y++) tex.SetPixel(x, y, c);
            }
            // No mipmaps, and the CPU copy is dropped, so this ramp's pixels cannot be read back
            // afterwards.
            tex.Apply(false, true);
            return tex;
        }

        static Material Shift(Material m)
        {
            if (!m) return m;
            // Always a new material; the source is never modified.
            var cm = new Material(m) { name = m.name + "_EchoGreen" };
            foreach (var p in colorProps)
                if (cm.HasProperty(p)) cm.SetColor(p, Shift(cm.GetColor(p)));
            // remap-driven materials (inferno blob etc.): ColorRamp -> ramp of the current colour
            if (cm.HasProperty("_RemapTex")) cm.SetTexture("_RemapTex", GreenRamp());
            return cm;
        }

        /// <summary>
        /// Uses the current Hue, which is green outside the *To calls.
        /// </summary>
        internal static Material ShiftMaterial(Material m) { return Shift(m); }

        /// <summary>recolour a material to the given hue (the blobs)</summary>
        internal static Material ShiftMaterialTo(Material m, float hue)
        {
            Hue = hue;
            try
            {
                var r = Shift(m);
                if (r) r.name = m.name + "_Hue" + hue;
                return r;
            }
            finally { Hue = Green; }
        }

        /// <summary>recolour EVERY colour property the shader has and hue-shift its ramp textures,
        /// in a copy of the material; optionally logs what was changed.</summary>
        internal static Material ShiftAllTo(Material m, float hue, bool log = false)
        {
            // Without a shader, the input itself is returned rather than a copy.
            if (!m || !m.shader) return m;
            Hue = hue;
            try
            {
                var cm = new Material(m) { name = m.name + "_All" + hue };
                var sh = cm.shader;
                var changes = new List<string>();
                // This walks every shader property, not only the ones the plain-material list
                // names.
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    string pn = sh.GetPropertyName(i);
                    var ptype = sh.GetPropertyType(i);
                    if (ptype == UnityEngine.Rendering.ShaderPropertyType.Color)
                    {
                        var before = cm.GetColor(pn);
                        var after = Shift(before);
                        cm.SetColor(pn, after);
                        if (log) changes.Add($"{pn}={before}->{after}");
                    }
                    else if (ptype == UnityEngine.Rendering.ShaderPropertyType.Texture
                          && pn.IndexOf("Ramp", System.StringComparison.OrdinalIgnoreCase) >= 0
                          && cm.GetTexture(pn))
                    {
                        // colour-ramp textures carry their own gradient; a hue-shifted copy replaces them
                        var nt = ShiftTexture(cm.GetTexture(pn), hue);
                        if (nt) cm.SetTexture(pn, nt);
                        if (log) changes.Add(pn + "=" + (nt ? "shifted" : "kept"));
                    }
                }
                if (log)
                    EchoProvidencePlugin.Log.LogInfo("[wurm] recolour " + m.name + " (" + sh.name + "): " + string.Join(" ", changes));
                return cm;
            }
            finally { Hue = Green; }
        }

        // shifted ramp textures, cached per (source texture, hue)
        static readonly Dictionary<(Texture, float), Texture2D> shiftedTex = new Dictionary<(Texture, float), Texture2D>();

        /// <summary>a copy of a (ramp) texture with every pixel hue-shifted; cached. Null on failure
        /// (then the ramp is kept).</summary>
        internal static Texture2D ShiftTexture(Texture src, float hue)
        {
            if (!src) return null;
            // Failures are cached as null too, so a texture that failed is not retried for that
            // hue.
            if (shiftedTex.TryGetValue((src, hue), out var cached))
                return cached;
            Texture2D result = null;
            // non-readable textures: blit through a temporary render texture and read that instead
            var prev = RenderTexture.active;
            // The blit makes non-readable sources readable. Linear read/write copies the values
            // without sRGB conversion.
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            try
            {
                Graphics.Blit(src, rt);
                // ReadPixels reads from the active render texture, so it must be set first; the
                // previous one is restored in finally.
                RenderTexture.active = rt;
                var dst = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
                {
                    wrapMode = src.wrapMode,
                    filterMode = src.filterMode,
                    name = src.name + "_Hue" + hue,
                };
                result = dst;
                dst.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                var px = dst.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    Color.RGBToHSV(px[i], out float hh, out float ss, out float vv);
                    if (ss < 0.08f) continue;   // neutral stays neutral
                    // Unlike Shift, saturation is kept as it is, with no 0.55 floor.
                    var c = Color.HSVToRGB(hue, ss, vv);
                    c.a = px[i].a;
                    px[i] = c;
                }
                dst.SetPixels(px);
                // This copy stays readable.
                dst.Apply(false, false);
            }
            catch (System.Exception e)
            {
                EchoProvidencePlugin.Log.LogWarning("[recolour] texture " + src.name + ": " + e.Message);
                result = null;  // unreadable source: keep the ramp
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            shiftedTex[(src, hue)] = result;
            return result;
        }

        /// <summary>hue of one colour</summary>
        internal static Color ShiftColorTo(Color c, float hue)
        {
            Hue = hue;
            try { return Shift(c); }
            finally { Hue = Green; }
        }

        /// <summary>hue of a particle-system colour behaviour</summary>
        internal static ParticleSystem.MinMaxGradient ShiftTo(ParticleSystem.MinMaxGradient g, float hue)
        {
            Hue = hue;
            try { return Shift(g); }
            finally { Hue = Green; }
        }

        internal static void MakeHue(GameObject root, float hue)
        {
            Hue = hue;
            try { MakeGreen(root); }
            finally { Hue = Green; }
        }

        /// <summary>recolour a whole cloned FX prefab on the current colour (MakeGreen's work, any hue)</summary>
        internal static void MakeGreen(GameObject root)
        {
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The module structs write through to their particle system, so assigning via the
                // local copy takes effect.
                var main = ps.main;
                main.startColor = Shift(main.startColor);

                var col = ps.colorOverLifetime;
                // Disabled modules are left untouched.
                if (col.enabled) col.color = Shift(col.color);

                var bySpeed = ps.colorBySpeed;
                if (bySpeed.enabled) bySpeed.color = Shift(bySpeed.color);

                var trails = ps.trails;
                if (trails.enabled) trails.colorOverLifetime = Shift(trails.colorOverLifetime);
            }
            foreach (var tr in root.GetComponentsInChildren<TrailRenderer>(true))
                tr.colorGradient = Shift(tr.colorGradient);
            foreach (var lr in root.GetComponentsInChildren<LineRenderer>(true))
                lr.colorGradient = Shift(lr.colorGradient);
            foreach (var l in root.GetComponentsInChildren<Light>(true))
                l.color = Shift(l.color);
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                // Every slot gets a new material copy, even where renderers shared one; empty
                // slots stay null.
                for (int i = 0; i < mats.Length; i++) mats[i] = Shift(mats[i]);
                r.sharedMaterials = mats;
                if (r is ParticleSystemRenderer psr && psr.trailMaterial)
                    psr.trailMaterial = Shift(psr.trailMaterial);
            }
        }
    }
}
