/*
 * Builds a render-only copy of a worm body's model once, then bends its spine bones along a
 * polyline so the model appears to move along that path. Prefab loads the body and its skin data
 * synchronously, fills in missing meshes and materials, and caches the result (or null) in static
 * fields. Create instantiates that copy, tints it to the palette hue, finds the spine with Setup,
 * loads the path points and places the bones once. Each LateUpdate then advances head by speed,
 * re-places the bones, plays a one-shot burst, and destroys the object when its tail passes
 * dieAfter or its age passes lifeCap. FixedUpdate fires the optional overlap attack at the head,
 * and Arc builds a ground-following path for callers.
 */
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable;

// Gilded Wurm visual: a copy of the wurm body's model, bent along a path.
public class WurmVisual : MonoBehaviour {
    /// <summary>
    /// Seventeen names, "Head" and then "Neck1" to "Neck16", searched in this order from head to
    /// tail.
    /// </summary>
    private static readonly string[] BoneNames = BuildNames();
    /// <summary>
    /// Captured when the component is added, and the burst later runs under this palette.
    /// </summary>
    private readonly Fx.Palette pal = Fx.Cur;
    private static GameObject prefab;
    /// <summary>
    /// Set before the first load attempt, so a load that fails or throws is never retried: prefab
    /// stays null and Create returns null from then on.
    /// </summary>
    private static bool tried;
    /// <summary>
    /// Shared by all instances and keyed by source material and hue; entries are never removed.
    /// </summary>
    private static readonly Dictionary<(Material mat, float hue), Material> tinted = new();
    // spine bones head→tail (copied prefab instances) and their along-path distance of each bone
    private Transform[] bones;
    /// <summary>
    /// offset[i] is the rest-pose distance from the head bone to bone i, summed link by link, so
    /// offset[0] is 0.
    /// </summary>
    private float[] offset;
    internal float length;
    internal float head;
    private static bool logged;
    /// <summary>
    /// pts and cum are parallel lists, and cum[i] is the distance along the polyline from pts[0] to
    /// pts[i].
    /// </summary>
    private readonly List<Vector3> pts = new();
    private readonly List<float> cum = new();
    /// <summary>
    /// A negative value disables this; otherwise the object is destroyed once head - length, the
    /// tail's distance, exceeds it.
    /// </summary>
    internal float dieAfter = -1;
    /// <summary>
    /// Upper bound on age in seconds, applied whether or not dieAfter is set.
    /// </summary>
    private float lifeCap = 12;
    /// <summary>
    /// Units per second; only a positive value moves the head.
    /// </summary>
    internal float speed;
    private float age;

    // Optional leading attack: it fires at the head until head > attackUntil.
    internal float attackUntil = -1;
    internal OverlapAttack attack;
    internal GameObject hitHolder;

    // Head distance along the path at which the burst plays (-1 = none).
    internal float burstAt = -1;

    // fallback hue when the current palette has none
    private const float GreenHue = 0.38f;

    private static string[] BuildNames() {
        var l = new List<string> { "Head" };
        for (int i = 1; i <= 16; i++)
            l.Add("Neck" + i);
        return l.ToArray();
    }

    // Load the wurm assets during boot. `tried` memoises a failing load.
    internal static void Warm() { try { Prefab(); } catch (System.Exception e) { EchoProvidencePlugin.Log.LogWarning("[wurm] warm: " + e.Message); } }

    private static bool loggedTint;
    private static GameObject Prefab() {
        if (tried) return prefab;
        tried = true;
        try {
            // gilded wurm body, else the magma wurm (its mesh/material are what the gold tints onto)
            GameObject bodyGo = null;
            bool gilded = false;
            // Candidates are tried in order and the first that loads wins; a throwing load is
            // swallowed and the next path is tried.
            foreach (var path in new[] { "RoR2/DLC4/GildedWurmLaserBody.prefab",
                    "RoR2/DLC4/Characters/Providence/GildedWurms/GildedWurmLaser/GildedWurmLaserBody.prefab",
                    "RoR2/DLC4/GildedWurmOrbBody.prefab", "RoR2/Base/MagmaWorm/MagmaWormBody.prefab" }) {
                try { bodyGo = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion(); } catch { }
                if (bodyGo) {
                    // Only the last fallback clears gilded, which later makes the gold material
                    // replace every slot.
                    gilded = !path.Contains("MagmaWorm");
                    EchoProvidencePlugin.Log.LogInfo("[wurm] body " + path); break;
                }
            }
            var model =
                bodyGo ? bodyGo.GetComponent<ModelLocator>() : null;
            // Returns null with tried already set, so no later call retries.
            if (!model || !model.modelTransform) {
                EchoProvidencePlugin.Log.LogWarning("[wurm] MagmaWormBody model not found");
                return null;
            }
            // a copy of the model gets the apparition's mesh and material
            prefab = PrefabAPI.InstantiateClone(model.modelTransform.gameObject, "EchoGildedWurmVisual", false);
            Mesh skinMesh = null;
            Material skinMat = null;
            var rendererMeshes = new Dictionary<string, Mesh>();
            var rendererMats = new Dictionary<string, Material>();
            var activations = new Dictionary<string, bool>();
            try {
                var skinner = model.modelTransform.GetComponent<ModelSkinController>();
                // Only the first skin is used; its params come from skinDefParams, then
                // optimizedSkinDefParams, then an address load.
                var skin = skinner && skinner.skins != null && skinner.skins.Length > 0 ? skinner.skins[0] : null;
                var skinParams = skin ? (skin.skinDefParams ? skin.skinDefParams : skin.optimizedSkinDefParams) : null;
                if (!skinParams && skin && skin.skinDefParamsAddress != null && skin.skinDefParamsAddress.RuntimeKeyIsValid())
                    skinParams = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<SkinDefParams>(skin.skinDefParamsAddress.RuntimeKey).WaitForCompletion();
                if (skinParams) {
                    // The skin data names the original body's renderers, so meshes are keyed by
                    // renderer name to match the clone's renderers. skinMesh ends as the last
                    // replacement's mesh and serves as the fallback for unmatched renderers.
                    foreach (var m in skinParams.meshReplacements) {
                        skinMesh = m.mesh;
                        if (!skinMesh && m.meshAddress != null && m.meshAddress.RuntimeKeyIsValid())
                            skinMesh = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Mesh>(m.meshAddress.RuntimeKey).WaitForCompletion();
                        if (skinMesh && m.renderer) rendererMeshes[m.renderer.name] = skinMesh;
                    }
                    foreach (var a in skinParams.gameObjectActivations)
                        if (a.gameObject) activations[a.gameObject.name] = a.shouldActivate;
                    // Same name-keyed scheme as the meshes; skinMat ends as the last material
                    // found.
                    foreach (var r in skinParams.rendererInfos) {
                        skinMat = r.defaultMaterial;
                        if (!skinMat && r.defaultMaterialAddress != null && r.defaultMaterialAddress.RuntimeKeyIsValid())
                            skinMat = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>(r.defaultMaterialAddress.RuntimeKey).WaitForCompletion();
                        if (skinMat && r.renderer) rendererMats[r.renderer.name] = skinMat;
                    }
                }
                EchoProvidencePlugin.Log.LogInfo("[wurm] skin " + (skin ? skin.name : "none") + ": mesh=" + (skinMesh ? skinMesh.name : "none") + " mat=" + (skinMat ? skinMat.name : "none"));
            } catch (System.Exception e) { EchoProvidencePlugin.Log.LogWarning("[wurm] skin lookup: " + e.Message); }
            foreach (var smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                EchoProvidencePlugin.Log.LogInfo("[wurm] renderer " + smr.name + " mesh before=" + (smr.sharedMesh ? smr.sharedMesh.name : "NONE"));
                // Only renderers with no mesh are filled; meshes already present are kept.
                if (!smr.sharedMesh) smr.sharedMesh = rendererMeshes.TryGetValue(smr.name, out var rendererMesh) ? rendererMesh : skinMesh;
            }
            // the cloned prefab also carries non-renderer components from the original body
            Strip.Components(prefab, c => c is SkinnedMeshRenderer || c is MeshFilter || c is MeshRenderer);
            Material mat = null;
            foreach (var path in new[] { "RoR2/Base/Titan/matTitanGold.mat", "RoR2/DLC4/matWorm1Body.mat" }) {
                try { mat = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>(path).WaitForCompletion(); } catch { }
                if (mat) { EchoProvidencePlugin.Log.LogInfo("[wurm] material " + path); break; }
            }
            // the magma wurm fallback gets the gold material on every slot
            var tint =
                gilded ? null : Visible(mat);
            // When gilded, tint is null and each slot gets its own Visible copy; otherwise one
            // Visible copy of the gold material goes into every slot.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) {
                r.enabled = true;
                r.forceRenderingOff = false;
                if (r is SkinnedMeshRenderer smr)
                    smr.updateWhenOffscreen = true;
                var mats = r.sharedMaterials;
                // If the first slot is empty, the array is replaced by a single slot, so any other
                // slots are dropped.
                if (mats == null || mats.Length == 0 || !mats[0]) mats = new Material[1];
                if (!mats[0] && rendererMats.TryGetValue(r.name, out var rendererMat)) mats[0] = rendererMat;
                // Fallback order for that slot: this renderer's skin material, then the last skin
                // material, then the gold material.
                if (!mats[0]) mats[0] = skinMat ? skinMat : mat;
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = tint ? tint : Visible(mats[i]);
                r.sharedMaterials = mats;
                // keep the skin's saved activation; otherwise hide the "Worm2" parts
                bool keep = activations.TryGetValue(r.gameObject.name, out var shouldKeep) ? shouldKeep : !r.gameObject.name.StartsWith("Worm2");
                r.gameObject.SetActive(keep);
            }
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = RoR2.LayerIndex.defaultLayer.intVal;
            EchoProvidencePlugin.Log.LogInfo($"[wurm] model {model.modelTransform.name}: renderers={prefab.GetComponentsInChildren<Renderer>(true).Length} srcScale={model.modelTransform.lossyScale} activations=" +
                string.Join(",", activations.Select(kv => kv.Key + "=" + kv.Value)));
            // For example, a source lossy scale of 2 and a config value of 0.5 give a local scale
            // of 1.
            prefab.transform.localScale = model.modelTransform.lossyScale * EchoProvidencePlugin.cWurmScale.Value;
            prefab.transform.localRotation = Quaternion.identity;
        } catch (System.Exception e) {
            // Any exception leaves prefab null while tried stays true.
            EchoProvidencePlugin.Log.LogWarning("[wurm] " + e);
            prefab = null;
        }
        return prefab;

        // copy with full fade and the dither keyword off
        static Material Visible(Material src) {
            // Null passes through. Each call makes a new Material, so the loaded asset itself is
            // never changed.
            if (!src) return src;
            var m = new Material(src) { name = src.name + "_EchoWurm" };
            if (m.HasProperty("_Fade")) m.SetFloat("_Fade", 1f);
            m.DisableKeyword("DITHER");
            return m;
        }
    }

    // startHead is the head's distance along the path
    internal static WurmVisual Create(List<Vector3> path, float startHead) {
        // path[0] is read below, so an empty path throws rather than returning null.
        var pf = Prefab();
        if (!pf) return null;
        var go = Object.Instantiate(pf, path[0], Quaternion.identity);
        // A negative palette hue means the palette has none.
        Tint(go, Fx.Cur.hue >= 0 ? Fx.Cur.hue : GreenHue);
        var w = go.AddComponent<WurmVisual>();
        // When no spine is found, the fresh instance is destroyed before it is returned.
        if (!w.Setup()) { Object.Destroy(go); return null; }
        foreach (var p in path) w.Add(p);
        // head is set after the points are added because Place samples the path, and it does
        // nothing until the de-duplicated path has two points.
        w.head = startHead;
        w.Place();
        return w;
    }

    // Per-renderer material swap, cached so the recolour runs once per material and colour.
    private static void Tint(GameObject go, float hue) {
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
                if (mats[i]) {
                    // Only the first Tint call passes true as the last argument, because
                    // loggedTint is set at the end of that call.
                    if (!tinted.TryGetValue((mats[i], hue), out var m))
                        tinted[(mats[i], hue)] = m = Recolor.ShiftAllTo(mats[i], hue, !loggedTint);
                    mats[i] = m;
                }
            // Unity's sharedMaterials getter returns a copy, so the edited array must be assigned
            // back.
            r.sharedMaterials = mats;
        }
        loggedTint = true;
    }

    private bool Setup() {
        // The clone can retain the source skeleton. Remap that first before
        // building the spine chain, so segments stay attached to the copy.
        var skinBones = GetComponentsInChildren<SkinnedMeshRenderer>(true).OrderByDescending(r => r.name == "WormMesh" ? 1000 : r.bones?.Length ?? 0).FirstOrDefault();
        if (skinBones && skinBones.bones != null) {
            var clones = GetComponentsInChildren<Transform>(true);
            var mapped = skinBones.bones;
            bool changed = false;
            for (int i = 0; i < mapped.Length; i++) {
                if (!mapped[i]) continue;
                // Bones already inside this object are kept, and only bones that point outside it
                // are re-pointed to the first clone transform with the same name.
                if (mapped[i].IsChildOf(transform)) continue;
                var match = clones.FirstOrDefault(t => t.name == mapped[i].name);
                if (match) { mapped[i] = match; changed = true; }
            }
            if (changed) {
                skinBones.bones = mapped;
                // If no clone matches the name, the root bone becomes null.
                if (skinBones.rootBone && !skinBones.rootBone.IsChildOf(transform))
                    skinBones.rootBone = clones.FirstOrDefault(t => t.name == skinBones.rootBone.name);
                if (!logged) EchoProvidencePlugin.Log.LogInfo("[wurm] re-pointed skinned bones to the copy");
            }
        }
        // The search covers the non-null skinned bones, or every child transform when there are
        // none.
        Transform[] tr = skinBones && skinBones.bones != null && skinBones.bones.Length > 0
            ? skinBones.bones.Where(b => b).ToArray()
            : GetComponentsInChildren<Transform>(true);
        bones = new Transform[BoneNames.Length];
        for (int i = 0; i < BoneNames.Length; i++)
            foreach (var t in tr)
                if (t.name == BoneNames[i]) { bones[i] = t; break; }
        // when named bones are missing, follow the deepest child chain from the head
        if (System.Array.Exists(bones, b => !b)) {
            // Example: if Head has children A (a chain of 3) and B (a chain of 5), the walk goes
            // Head, B, then B's longest child, and so on to a leaf.
            var set = new HashSet<Transform>(tr);
            // ChainLength counts the longest chain of child transforms within the set, including t itself.
            int ChainLength(Transform t) { int m = 0; foreach (Transform c in t) if (set.Contains(c)) m = System.Math.Max(m, ChainLength(c)); return m + 1; }
            // The walk starts at a transform named "Head", or else at the transform with the
            // longest chain.
            Transform head = tr.FirstOrDefault(t => t.name == "Head") ?? tr.OrderByDescending(ChainLength).FirstOrDefault();
            var chain = new List<Transform>();
            for (Transform walk = head; walk; ) {
                chain.Add(walk);
                Transform next = null;
                int best = 0;
                // Ties keep the first child found, because the comparison is strict.
                foreach (Transform c in walk) if (set.Contains(c) && ChainLength(c) > best) { best = ChainLength(c); next = c; }
                walk = next;
            }
            EchoProvidencePlugin.Log.LogInfo("[wurm] spine chain: " + string.Join(",", chain.Select(t => t.name)));
            // A chain shorter than four keeps the gapped named result, so the check below fails.
            if (chain.Count >= 4) bones = chain.ToArray();
        }
        if (!logged) EchoProvidencePlugin.Log.LogInfo("[wurm] skinned bones: " + (skinBones ? string.Join(",", skinBones.bones.Select(b => b ? b.name + (b.IsChildOf(transform) ? "" : "(OUTSIDE)") : "null")) : "no smr"));
        if (System.Array.Exists(bones, b => !b)) { EchoProvidencePlugin.Log.LogWarning("[wurm] missing spine bones"); return false; }
        offset = new float[bones.Length];
        // Example: links of 1 and 2 units give offsets 0, 1 and 3, and length 3. Positions are
        // measured after scaling, so the offsets are in world units.
        for (int i = 1; i < bones.Length; i++) offset[i] = offset[i - 1] + Vector3.Distance(bones[i - 1].position, bones[i].position);
        length = offset[offset.Length - 1];
        if (!logged) {
            logged = true;
            var r = GetComponentInChildren<Renderer>(true);
            EchoProvidencePlugin.Log.LogInfo($"[wurm] spawned: length={length:0.0}m scale={transform.lossyScale.x:0.###} renderer={(r ? r.name + " enabled=" + r.enabled + " active=" + r.gameObject.activeInHierarchy + " mat=" + (r.sharedMaterial ? r.sharedMaterial.shader.name : "none") : "none")}");
        }
        return true;
    }

    internal void Add(Vector3 p) { // drops points too close to the previous one
        // A squared distance of 0.0004 means points closer than 0.02 units are dropped, which
        // keeps path spans non-zero.
        if (pts.Count > 0 && (p - pts[pts.Count - 1]).sqrMagnitude < 0.0004f) return;
        cum.Add(pts.Count == 0 ? 0 : cum[cum.Count - 1] + Vector3.Distance(pts[pts.Count - 1], p));
        pts.Add(p);
    }

    internal float PathLength => cum.Count > 0 ? cum[cum.Count - 1] : 0;

    private Vector3 Sample(float s) {
        int n = pts.Count;
        if (n == 1) return pts[0];
        // Before the start, the first segment is extended backwards; s = -2 gives a point 2 units
        // past pts[0], away from pts[1].
        if (s <= 0) return pts[0] + (pts[0] - pts[1]).normalized * -s;
        // Past the end, the last segment is extended forwards in the same way.
        if (s >= cum[n - 1]) return pts[n - 1] + (pts[n - 1] - pts[n - 2]).normalized * (s - cum[n - 1]);
        int lo = 0, hi = n - 1;
        // Binary search that keeps cum[lo] <= s < cum[hi] until the two indices are neighbours.
        while (hi - lo > 1) { int m = (lo + hi) / 2; if (cum[m] <= s) lo = m; else hi = m; }
        float span = cum[hi] - cum[lo];
        return Vector3.Lerp(pts[lo], pts[hi], span > 1e-5f ? (s - cum[lo]) / span : 0);
    }

    // bones are placed and oriented along the path, each trailing the head by its offset.
    private void Place() {
        if (pts.Count < 2) return;
        transform.position = Sample(head);
        for (int i = 0; i < bones.Length; i++) {
            float s = head - offset[i];
            // d points 0.6 units back along the path, towards the tail.
            Vector3 p = Sample(s), d = Sample(s - 0.6f) - p;
            // Falls back to pointing straight down when the two samples coincide.
            if (d.sqrMagnitude < 1e-6f) d = Vector3.down;
            d.Normalize();
            // When d is within about 14 degrees of vertical, forward is used as the up hint so
            // LookRotation has a usable basis.
            Vector3 up = Mathf.Abs(Vector3.Dot(d, Vector3.up)) > 0.97f ? Vector3.forward : Vector3.up;
            // LookRotation puts local z along d, and the 90-degree turn about x then maps local y
            // onto d, so each bone's y axis points towards the tail.
            bones[i].SetPositionAndRotation(p, Quaternion.LookRotation(d, up) * Quaternion.Euler(90f, 0, 0));
        }
    }

    internal Vector3 HeadPos => Sample(head);

    // Fire the optional leading attack at the head until it passes attackUntil.
    private void FixedUpdate() {
        if (attack == null || !hitHolder) return;
        // With the default attackUntil of -1, any head beyond -1 ends the attack on the first
        // tick.
        if (head > attackUntil) { Object.Destroy(hitHolder); attack = null; return; }
        hitHolder.transform.position = HeadPos;
        attack.Fire();
    }

    /// <summary>
    /// The hit holder is a separate object, so it is destroyed here when the wurm goes away.
    /// </summary>
    private void OnDestroy() { if (hitHolder) Object.Destroy(hitHolder); }

    private void LateUpdate() {
        age += Time.deltaTime;
        if (speed > 0) head += speed * Time.deltaTime;
        Place();
        if (burstAt >= 0 && head >= burstAt) {
            // Resetting burstAt makes the burst play only once.
            burstAt = -1;
            using (Fx.Use(pal)) { var hp = HeadPos; Fx.Spawn(Fx.smashExplosion, hp, Quaternion.identity); RoR2.Util.PlaySound("Play_Boss_Providence_MalachiteMine_Explode", base.gameObject); EchoProvidencePlugin.Shake(hp, 1.2f, 0.30f, 30f); }
        }
        // Example: with length 10 and dieAfter 30, the object is destroyed once head exceeds 40.
        if ((dieAfter >= 0 && head - length > dieAfter) || age > lifeCap)
            Object.Destroy(gameObject);
    }

    private static float Ground(Vector3 p) {
        // Casts from 6 units above p, down up to 40 units, against world geometry; a miss keeps
        // p.y.
        return Physics.Raycast(p + Vector3.up * 6, Vector3.down, out var h, 40f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.point.y : p.y;
    }

    // Arc path over the ground between start and end, extended past both ends by `under`.
    internal static List<Vector3> Arc(Vector3 from, Vector3 dir, float span, float height, float under) {
        var l = new List<Vector3>();
        var to = from + dir * span;
        float gStart = Ground(from), gEnd = Ground(to);
        // Samples are 0.4 units apart, from 1.2 times under before the start to 1.2 times under
        // past the end.
        for (float s = -under * 1.2f; s <= span + under * 1.2f; s += 0.4f) {
            float t = s / span, floor = Mathf.Lerp(gStart, gEnd, Mathf.Clamp01(t));
            // The bump 4·height·t·(1−t) equals height at t = 0.5 and is negative outside [0,1]; at
            // t = -0.1 it is -0.44·height, so the ends dip below the clamped floor.
            l.Add(new Vector3(from.x, 0, from.z) + dir * s + Vector3.up * (floor + 4f * height * t * (1 - t)));
        }
        return l;
    }
}
