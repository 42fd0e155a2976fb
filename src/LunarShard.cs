/*
 * Loads the game's lunar shard ghost prefab from Addressables, clones it and strips every
 * component except transforms, mesh filters and mesh renderers, leaving only geometry. It then
 * measures the mesh's extent in the prefab's root space to find its longest axis. It publishes
 * that length and a rotation that maps the axis onto Z. The result is cached, including failure,
 * after the first call.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EchoProvidencePlayable
{
    // Prefab limpio del fragmento lunar (LunarShardGhost): da la geometría
    // cristalina sin los scripts.
    internal static class LunarShard
    {
        private static GameObject prefab;
        private static bool tried;

        internal static GameObject Prefab()
        {
            // After one attempt, later calls return the cached prefab, or null if loading failed.
            if (tried) return prefab;
            tried = true;
            GameObject raw = null;
            foreach (string p in new[] { "RoR2/Base/Brother/LunarShardGhost.prefab",
                                         "RoR2/Base/Characters/Brother/BrotherHurt/Skills/LunarShardGhost.prefab" })
            {
                // Load errors are swallowed so the next address can be tried.
                try { raw = Addressables.LoadAssetAsync<GameObject>(p).WaitForCompletion(); } catch { }
                if (raw) break;
            }
            if (!raw) { EchoProvidencePlugin.Log.LogWarning("[skin] lunar shard not found"); return null; }
            prefab = PrefabAPI.InstantiateClone(raw, "EchoLunarShardDeco", false);
            // solo malla puro
            for (int k = 0; k < 3; k++)
                foreach (var c in prefab.GetComponentsInChildren<Component>(true))
                    if (c && !(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer))
                        try { Object.DestroyImmediate(c); } catch { }
            prefab.transform.localScale = Vector3.one;

            // tamaño y eje mayor reales de la malla (base 1 unidad → factor de largo)
            var b = new Bounds();
            bool first = false;
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh) continue;
                var mb = mf.sharedMesh.bounds; // local del objeto, antes de escalar
                for (int c = 0; c < 8; c++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    // Each mesh corner is taken to world space and then into the prefab root's
                    // space, so child transforms are included in the measurement.
                    var w = prefab.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!first) { b = new Bounds(w, Vector3.zero); first = true; } else b.Encapsulate(w);
                }
            }
            if (first)
            {
                var s = b.size;
                // Ties favour Z, then Y. Align rotates the longest axis onto Z.
                if (s.z >= s.x && s.z >= s.y) { Length = s.z; Align = Quaternion.identity; }
                else if (s.y >= s.x) { Length = s.y; Align = Quaternion.Euler(90f, 0f, 0f); } // eje Y → Z
                else { Length = s.x; Align = Quaternion.Euler(0f, -90f, 0f); }                // eje X → Z
                // A floor of 0.01 stops callers that divide by Length from blowing up.
                Length = Mathf.Max(0.01f, Length);
                EchoProvidencePlugin.Log.LogInfo($"[skin] lunar shard size={s}");
            }
            return prefab;
        }

        /// <summary>
        /// Length stays 1 and Align stays identity until Prefab() finds at least one mesh.
        /// </summary>
        internal static float Length = 1f;
        internal static Quaternion Align = Quaternion.identity;
    }
}
