using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// Colour palettes and the borrowed effects. Every effect is built once in green and once per
    /// tinted palette; the members below hand out the copy of the palette current (Cur).
    /// </summary>
    internal static class Fx
    {
        internal class Palette
        {
            internal string name;
            internal float hue;   // negative: untinted green
            internal Material shardMat;
            internal GameObject sphere, slashProjectile, soulProjectile, slashHitEffect;
            internal readonly Dictionary<string, Object> fx = new Dictionary<string, Object>();
        }

        internal static readonly Palette Green = new Palette { name = "Green", hue = -1f };
        internal static readonly Palette Blue = new Palette { name = "Blue", hue = Recolor.Cyan };
        internal static readonly Palette Lunar = new Palette { name = "Lunar", hue = Recolor.Lunar };
        internal static readonly Palette[] Tinted = { Blue, Lunar };
        internal static Palette Cur { get; private set; } = Green;

        /// <summary>makes p current until disposed, then restores the one before (scopes nest)</summary>
        internal readonly struct Scope : System.IDisposable
        {
            readonly Palette prev;
            internal Scope(Palette p) { prev = Cur; Cur = p; }
            public void Dispose() { Cur = prev; }
        }
        internal static Scope Use(Palette p) => new Scope(p);

        /// <summary>the palette of the body's skin: 1 Bulwark (blue), 2 Brother (lunar), else green</summary>
        internal static Palette For(CharacterBody body)
        {
            int i = body ? (int)body.skinIndex : 0;
            return i == 1 ? Blue : i == 2 ? Lunar : Green;
        }

        // borrowed effects and materials, by member name
        static readonly (string key, string path)[] assets = {
            ("blinkIn", "RoR2/DLC4/ProvidenceBlinkIn.prefab"),
            ("blinkOut", "RoR2/DLC4/ProvidenceBlinkOut.prefab"),
            ("contactHit", "RoR2/Base/Merc/OmniImpactVFXSlashMerc.prefab"),
            ("dashImpact", "RoR2/DLC4/ProvidenceDashImpact.prefab"),
            ("downSwing", "RoR2/DLC4/ProvidenceDownSwing.prefab"),
            ("startSplit", "RoR2/DLC4/ProvidenceSplitStart.prefab"),
            ("endSplit", "RoR2/DLC4/ProvidenceSplitEnd.prefab"),
            ("smashExplosion", "RoR2/DLC4/ProvidenceSmashExplosion.prefab"),
            ("meteorImpact", "RoR2/DLC4/ProvidenceMeteorImpact.prefab"),
            ("pillar", "RoR2/DLC4/ProvidencePillar.prefab"),
            ("trailMat", "RoR2/DLC4/matProvidenceTrail.mat"),
            ("ghostMat", "RoR2/DLC4/matProvidenceGhost.mat"),
            ("overlayMat", "RoR2/DLC4/matProvidenceOverlay.mat") };

        static T Get<T>(string key) where T : Object => Cur.fx.TryGetValue(key, out var o) ? (T)o : null;
        internal static GameObject blinkIn => Get<GameObject>("blinkIn");
        internal static GameObject blinkOut => Get<GameObject>("blinkOut");
        internal static GameObject contactHit => Get<GameObject>("contactHit");
        internal static GameObject dashImpact => Get<GameObject>("dashImpact");
        internal static GameObject downSwing => Get<GameObject>("downSwing");
        internal static GameObject startSplit => Get<GameObject>("startSplit");
        internal static GameObject endSplit => Get<GameObject>("endSplit");
        internal static GameObject smashExplosion => Get<GameObject>("smashExplosion");
        internal static GameObject meteorImpact => Get<GameObject>("meteorImpact");
        internal static GameObject pillar => Get<GameObject>("pillar");
        internal static Material trailMat => Get<Material>("trailMat");
        internal static Material ghostMat => Get<Material>("ghostMat");
        internal static Material overlayMat => Get<Material>("overlayMat");

        static bool init;
        /// <summary>loads every asset once: a green copy scaled to the body, and a tinted twin per palette.
        /// A missing asset (Load logs it) leaves its member null, which every caller allows.</summary>
        internal static void Init(float sizeScale)
        {
            if (init) return;
            init = true;
            foreach (var (key, path) in assets)
            {
                if (path.EndsWith(".mat"))
                {
                    var m = EchoProvidencePlugin.Load<Material>(path);
                    if (!m) continue;
                    Green.fx[key] = Recolor.ShiftMaterial(m);
                    foreach (var p in Tinted) p.fx[key] = Recolor.ShiftMaterialTo(m, p.hue);
                    continue;
                }
                var raw = EchoProvidencePlugin.Load<GameObject>(path);
                if (!raw) continue;
                var g = PrefabAPI.InstantiateClone(raw, "Echo_" + key, false);
                g.transform.localScale *= sizeScale;
                Recolor.MakeGreen(g);
                if (g.GetComponent<EffectComponent>()) ContentAddition.AddEffect(g);
                Green.fx[key] = g;
                foreach (var p in Tinted) p.fx[key] = Twin(g, "Echo_" + key + p.name, p.hue, false);
            }
        }

        /// <summary>a copy recoloured to hue; effects are registered so EffectManager can spawn them</summary>
        internal static GameObject Twin(GameObject prefab, string name, float hue, bool network)
        {
            if (!prefab) return null;
            var c = PrefabAPI.InstantiateClone(prefab, name, network);
            Recolor.MakeHue(c, hue);
            if (c.GetComponent<EffectComponent>()) ContentAddition.AddEffect(c);
            return c;
        }

        /// <summary>spawns an effect (the members above already give Cur's copy); null does nothing</summary>
        internal static void Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (!prefab) return;
            if (prefab.GetComponent<EffectComponent>())
                EffectManager.SpawnEffect(prefab, new EffectData { origin = position, rotation = rotation }, false);
            else Object.Destroy(Object.Instantiate(prefab, position, rotation), 5f);
        }

        /// <summary>a green-authored colour moved to Cur's hue, alpha kept</summary>
        internal static Color Tint(Color c) => Cur.hue < 0f ? c : Recolor.ShiftColorTo(c, Cur.hue);

        /// <summary>a short overlay flash on the model, fading out</summary>
        internal static void FlashOverlay(CharacterModel model, float seconds)
        {
            if (!model || !overlayMat) return;
            var o = TemporaryOverlayManager.AddOverlay(model.gameObject);
            o.duration = seconds;
            o.animateShaderAlpha = true;
            o.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
            o.destroyComponentOnEnd = true;
            o.originalMaterial = overlayMat;
            o.AddToCharacterModel(model);
        }
    }
}
