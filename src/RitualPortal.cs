/*
 * Builds a visual-only copy of a portal prefab loaded through Addressables, caching it after the
 * first attempt. Each spawn places a copy under a new root at a foot point and turns its thinnest
 * axis up so it lies flat. It also scales the root so the longest side becomes 4.4 units. The
 * sizes come from the prefab's mesh bounds, measured once in root space, with built-in defaults if
 * none are found.
 */
using System;
using System.Linq;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using RoR2;

namespace EchoProvidencePlayable
{
    internal static class RitualPortal
    {
        /// <summary>
        /// tried makes loading happen at most once, even when it fails; logged limits the spawn log
        /// to the first spawn.
        /// </summary>
        static GameObject prefab; static bool tried, logged;

        static GameObject Prefab()
        {
            if (tried) return prefab; tried = true;
            try
            {
                GameObject src = null;
                // Keys are tried in order and load errors are swallowed, so the first one that
                // yields an object wins.
                foreach (var key in new[] { "RoR2/DLC4/ChampRushPortal.prefab",
                    "RoR2/DLC4/Interactables/Portals/ChampRushPortal/ChampRushPortal.prefab",
                    "ChampRushPortal" })
                {
                    try { src = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion(); } catch { }
                    if (src) { EchoProvidencePlugin.Log.LogInfo("[portal] loaded " + key); break; }
                }
                if (!src) { EchoProvidencePlugin.Log.LogWarning("[portal] ChampRushPortal not found"); return null; }

                // Clone it and strip it to a pure effect: keep only renderers, meshes,
                // particles, lights, animators and simple visual behaviours.
                prefab = PrefabAPI.InstantiateClone(src, "EchoRitualPortalFx", false);
                Strip.Components(prefab, c =>
                    c is Renderer || c is MeshFilter || c is ParticleSystem || c is Light ||
                    c is Animator ||
                    (c is MonoBehaviour && Keep(c.GetType().Name)));
                // Logs each kept component type once, across all children including inactive ones.
                var kept = string.Join(",", prefab.GetComponentsInChildren<Component>(true)
                    .Select(c => c.GetType().Name).Distinct());
                EchoProvidencePlugin.Log.LogInfo("[portal] kept: " + kept);
            }
            catch (Exception e) { EchoProvidencePlugin.Log.LogWarning("[portal] " + e); prefab = null; }
            return prefab;
        }
        static bool Keep(string n)
        {
            // Matches by substring of the type name, so any MonoBehaviour whose name contains one
            // of these words is kept.
            return n.Contains("Curve") || n.Contains("Rotate") || n.Contains("Shader") ||
                   n.Contains("Billboard") || n.Contains("Scroll") || n.Contains("Flicker");
        }

        /// <summary>
        /// Fallback size and center used when measurement finds no usable mesh; the center is half
        /// the height, 11.4 / 2 = 5.7.
        /// </summary>
        static Vector3 mSize = new Vector3(8f, 11.4f, 0.5f);
        static Vector3 mCenter = new Vector3(0f, 5.7f, 0f);
        static bool measured;
        const float PortalScale = 4.4f;

        /// <summary>
        /// Returns null when the prefab could not be built; callers get a parentless root they must
        /// destroy.
        /// </summary>
        internal static GameObject Spawn(Vector3 foot)
        {
            var pre = Prefab();
            if (!pre) return null;
            if (!measured) Measure(pre);
            Vector3 size = mSize, center = mCenter;

            var root = new GameObject("EchoRitualPortal");
            // Lifted 0.08 units so the flat portal sits just above the ground point.
            root.transform.position = foot + Vector3.up * 0.08f;

            var sizeGo = UnityEngine.Object.Instantiate(pre);
            sizeGo.SetActive(true);
            sizeGo.transform.SetParent(root.transform, false);
            // Picks the smallest axis; for the default size (8, 11.4, 0.5) that is z, so forward
            // is rotated to up.
            var slim = size.x <= size.y && size.x <= size.z ? Vector3.right
                     : size.z <= size.y ? Vector3.forward : Vector3.up;
            var rot = Quaternion.FromToRotation(slim, Vector3.up);
            float h = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            sizeGo.transform.localRotation = rot;
            // Offsets by the rotated center so the mesh's measured center lands on the root's
            // origin.
            sizeGo.transform.localPosition = -(rot * center);
            // The longest side maps to 4.4 units; the default 11.4 gives a scale of about 0.386.
            // The 0.01 floor avoids dividing by zero.
            root.transform.localScale = Vector3.one * (PortalScale / Mathf.Max(0.01f, h));
            if (!logged)
            {
                logged = true;
                EchoProvidencePlugin.Log.LogInfo(string.Format("[portal] size={0} center={1} rot={2} scale={3:0.###}",
                    size, center, rot.eulerAngles, root.transform.localScale.x));
            }
            return root;
        }

        /// <summary>
        /// Takes the 8 corners of each mesh's local bounds through the mesh transform and back into
        /// prefab root space, growing one box around them all.
        /// </summary>
        static void Measure(GameObject p)
        {
            measured = true;
            Bounds all = new Bounds();
            bool any = false;
            Transform rootT = p.transform;
            foreach (var mf in p.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = mf.sharedMesh;
                if (!mesh) continue;
                Bounds b = mesh.bounds;
                // Bits 0, 1 and 2 of i choose the minus or plus side on x, y and z, visiting each
                // corner once.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 local = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 world = mf.transform.TransformPoint(local);
                    Vector3 inRoot = rootT.InverseTransformPoint(world);
                    // The first corner seeds the box, so the origin of a default Bounds is not
                    // swallowed into the result.
                    if (!any) { all = new Bounds(inRoot, Vector3.zero); any = true; }
                    else all.Encapsulate(inRoot);
                }
                EchoProvidencePlugin.Log.LogInfo(string.Format("[portal] mesh {0}: local={1} lossy={2} rot={3}",
                    mf.name, b.size, mf.transform.lossyScale, mf.transform.rotation.eulerAngles));
            }
            // Keeps the defaults when no mesh was found or the measured box is nearly zero in
            // size.
            if (any && all.size.sqrMagnitude > 0.0001f) { mSize = all.size; mCenter = all.center; }
        }
    }
}
