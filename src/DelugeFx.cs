using System.Collections.Generic;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// Visual style of the Deluge of Providence reused from the Monsoon (Bands of Green Alluvion) family
    /// of effects: the green energy sphere of the Vagrant's Tempest Prison and geometric shards.
    /// Every colour variant is built once from the green originals.
    /// </summary>
    internal static class DelugeFx
    {
        internal static UnityEngine.Mesh shardMesh;
        internal static UnityEngine.Material shardMat;    // the pillar's first mesh material, or the trail material
        internal static UnityEngine.Material shardMatBlue;
        internal static UnityEngine.GameObject spherePrefab;
        internal static UnityEngine.GameObject spherePrefabBlue;
        internal static float sphereUnit = 1f;
        // authored scale for the shard (taller than wide)
        internal static UnityEngine.Vector3 shardScale = new Vector3(1.3f, 2.2f, 1.3f);

        // per colour variants; index 0 = green (original). Shared fallback meshes/sphere built lazily.
        static bool init;

        // shards and the Prison sphere are built once in green; the other colours are tinted copies,
        // picked by MakeSphere / MakeShard while a colour scope is open
        static void Init()
        {
            // The flag is set before anything is built, so a failure partway through is never
            // retried and later calls use whatever was built.
            if (init) return;
            init = true;
            using (Fx.Use(Fx.Green))
            {
                InitGreen();
            }
            // Green used the prefabs built just above; the other colours are tinted clones of them
            Fx.Green.shardMat = shardMat;
            Fx.Green.sphere = spherePrefab;
            foreach (var u in Fx.Tinted)
            {
                // With neither a pillar material nor a trail material, shardMat is null, the
                // tinted slots stay empty and MakeShard falls back to the null base.
                if (shardMat) u.shardMat = Recolor.ShiftMaterialTo(shardMat, u.hue);
                if (spherePrefab)
                {
                    // Each hue gets its own clone, and MakeHue makes fresh material copies for it,
                    // so the green prefab's materials are never changed.
                    u.sphere = PrefabAPI.InstantiateClone(spherePrefab, "EchoDelugeSphere" + u.hue, false);
                    Recolor.MakeHue(u.sphere, u.hue);
                }
            }
        }

        static void InitGreen()
        {
            shardMesh = BuildShard();
            // shard material: the pillar's first mesh material; the trail material if there is none
            if (Fx.pillar)
            {
                // Inactive children count too; the first renderer that has a material wins.
                foreach (var r in Fx.pillar.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.sharedMaterial) { shardMat = r.sharedMaterial; break; }
            }
            if (!shardMat) shardMat = Fx.trailMat;
            // the charge sphere is built from the Vagrant's Tempest Prison area indicator
            foreach (var path in new[] {
                "RoR2/Base/Vagrant/VagrantNovaAreaIndicator.prefab",
                "RoR2/Base/Characters/Vagrant/VagrantNovaAreaIndicator.prefab" })
            {
                // The paths are tried in order and the first that loads wins. A failed load is
                // swallowed; if none loads, spherePrefab stays null and MakeSphere builds a
                // primitive instead.
                GameObject asset = null;
                try { asset = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion(); }
                catch { }
                if (asset)
                {
                    spherePrefab = PrefabAPI.InstantiateClone(asset, "EchoDelugeSphere", false);
                    // indicator materials recoloured to the current hue
                    foreach (var r in spherePrefab.GetComponentsInChildren<Renderer>(true))
                    {
                        // The sharedMaterials getter returns a copy of the array, so the edited
                        // array must be assigned back.
                        var mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                            if (mats[i]) mats[i] = Recolor.ShiftMaterial(mats[i]);
                        r.sharedMaterials = mats;
                    }
                    var mf = spherePrefab.GetComponentInChildren<MeshFilter>(true);
                    if (mf && mf.sharedMesh)
                    {
                        float scale = 1f;
                        // The product of localScale.x from the mesh up to, but not including, the
                        // root. The root is left out because callers set the root scale
                        // themselves. Example: bounds 2 under a child scale of 0.25 gives a world
                        // size of 0.5, so unit = 2.
                        for (var t = mf.transform; t && t != spherePrefab.transform; t = t.parent) scale *= t.localScale.x;
                        sphereUnit = 1f / Mathf.Max(0.01f, mf.sharedMesh.bounds.size.x * scale);
                    }
                    EchoProvidencePlugin.Log.LogInfo($"[deluge] sphere from {path}, unit={sphereUnit:0.###}");
                    break;
                }
            }
        }

        /// <summary>a sphere ready to be scaled to a chord radius</summary>
        internal static GameObject MakeSphere(Vector3 pos)
        {
            Init();
            var src = Fx.Cur.sphere ? Fx.Cur.sphere : spherePrefab;      // per colour under a scope
            if (src)
            {
                var go = Object.Instantiate(src, pos, Quaternion.identity);
                // Matched by type-name substring, so any behaviour whose name contains these words
                // is removed. This stops the indicator from animating its own scale or destroying
                // itself.
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))   // indicator animation/destroy behaviours
                {
                    string n = mb.GetType().Name;
                    if (n.Contains("Scale") || n.Contains("Destroy") || n.Contains("Timer"))
                        Object.Destroy(mb);
                }
                foreach (var a in go.GetComponentsInChildren<Animator>(true)) a.enabled = false;
                foreach (var a in go.GetComponentsInChildren<Animation>(true)) a.enabled = false;
                return go;
            }
            // No prefab loaded: a Unity primitive sphere is 1 m across, which is why sphereUnit is
            // reset to 1.
            var fb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Without its collider the primitive is purely visual.
            Object.Destroy(fb.GetComponent<Collider>());
            fb.transform.position = pos;
            if (Fx.ghostMat) fb.GetComponent<Renderer>().sharedMaterial = Fx.ghostMat;
            sphereUnit = 1f;
            return fb;
        }

        /// <summary>the mesh's world size is back-solved from its hierarchy and the object scaled to
        /// 2*radius (radius is world meters)</summary>
        internal static void SetRadius(GameObject s, float radius)
        {
            if (!s) return;
            // Its own MeshFilter comes first, otherwise the first one among the active children.
            var mf = s.GetComponent<MeshFilter>() ?? s.GetComponentInChildren<MeshFilter>();    // the visible mesh decides
            float worldSize = 0f;
            if (mf && mf.sharedMesh)
            {
                worldSize = mf.sharedMesh.bounds.size.x;
                // The root's own scale is left out, so calling this repeatedly gives the same
                // result instead of compounding.
                for (var t = mf.transform; t && t != s.transform; t = t.parent) worldSize *= t.localScale.x;
            }
            // NaN fails every comparison, so the `<` test alone would let it through; the prefab's
            // measured unit is used instead.
            if (worldSize < 1e-3f || float.IsNaN(worldSize)) worldSize = 1f / Mathf.Max(1e-3f, sphereUnit);
            // Example: worldSize 1 and radius 3 give a root scale of 6.
            s.transform.localScale = Vector3.one * (radius * 2f / worldSize);
        }

        /// <summary>a shard (mesh + shard material + shardScale). The animator
        /// (scale in, rise, fade, destroy) is added by the caller once the target is known.</summary>
        internal static GameObject MakeShard()
        {
            Init();
            var go = new GameObject("EchoShard");
            go.AddComponent<MeshFilter>().sharedMesh = shardMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Fx.Cur.shardMat ? Fx.Cur.shardMat : shardMat;   // per colour under a scope
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The mesh spans 1.6 × 0.44, so with this scale the shard is about 3.52 m tall and
            // 0.57 m wide.
            go.transform.localScale = shardScale;
            return go;
        }

        // hexagonal BIPYRAMID: ring of 6 vertices at the centre with radius 0.22, tips 0.6 up and
        // 1.0 down, with FLAT normals
        static Mesh BuildShard()
        {
            // Index 0 is the lower tip and 1 the upper tip; 2..7 are the ring.
            var verts = new List<Vector3> { new Vector3(0f, -1.0f, 0f), new Vector3(0f, 0.6f, 0f) };
            for (int k = 0; k < 6; k++)
            {
                float a = k * Mathf.PI / 3f;
                verts.Add(new Vector3(Mathf.Cos(a) * 0.22f, 0f, Mathf.Sin(a) * 0.22f));
            }
            var corners = new List<int>();
            for (int k = 0; k < 6; k++)
            {
                // The `% 6` wraps the last edge from vertex 7 back to 2, closing the ring.
                int a = 2 + k, b = 2 + (k + 1) % 6;
                corners.AddRange(new[] { 0, a, b });
                // The winding is reversed from the lower cone so both halves face outward.
                corners.AddRange(new[] { 1, b, a });
            }
            var nv = new List<Vector3>();   // expanded per triangle: shared vertices would smooth the body
            var tris = new List<int>();
            // 12 triangles give 36 vertices with none shared, so RecalculateNormals produces one
            // normal per face.
            foreach (var i in corners) { tris.Add(nv.Count); nv.Add(verts[i]); }
            var mesh = new Mesh { name = "EchoShardMesh" };
            mesh.SetVertices(nv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();            // flat
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
