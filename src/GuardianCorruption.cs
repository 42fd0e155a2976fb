/*
 * Builds gold corruption pieces (horns, crystal clusters, orbiting rocks and a glowing core) and
 * attaches them to an existing character's bones, leaving the original mesh and bind untouched.
 * Grow(root) finds bones by name through Bone, then calls Put for each piece. Put loads meshes
 * through Part, which parses embedded .obj resources and caches each result by name and mirror
 * flag. Rocks are moved every frame by GuardianOrbit, and the core light is animated by
 * GuardianFlicker. Each placed piece is a child of a live bone, so it follows the animation with
 * no further code.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace EchoProvidencePlayable
{
    // Corrupción del guardián sobre SU propia malla (silueta idéntica,
    // hereda bind y huesos vivos). Piezas: cuernos en la cabeza · racimos de
    // cristal en hombros, brazos, pecho, espalda y muslo · rocas orbitando el
    // pecho · núcleo de luz en el pecho. Todo anclado a un hueso real y
    // parentado a él, así anima solo y el original no se toca.
    internal static class GuardianCorruption
    {
        /// <summary>
        /// Cache keyed by part name plus "_m" when mirrored. A missing resource is stored as null,
        /// so its warning is logged only once.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        // malla guardada como .obj embebido en EchoPart. (pivote = origen)
        // mirror: se invierte X y el orden de los triángulos (Unity no acepta det<0)
        internal static Mesh Part(string name, bool mirror = false)
        {
            // Mirrored and plain versions are different meshes, so they need separate cache keys.
            string key = name + (mirror ? "_m" : "");
            if (meshes.TryGetValue(key, out var m)) return m;
            Mesh mesh = null;
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("EchoPart." + name))
            {
                if (stream == null)
                {
                    EchoProvidencePlugin.Log.LogWarning("[guardian] missing part " + name);
                    // Caching null makes later calls return null at once instead of searching the
                    // resource again.
                    meshes[key] = null; return null;
                }
                var raw = new List<Vector3>();
                var tris = new List<int>();
                var inv = CultureInfo.InvariantCulture;
                // Only "v" and "f" lines with at least four tokens are used. Face tokens must be
                // plain integers, since int.Parse rejects "a/b/c" forms. For quads only the first
                // three indices count.
                foreach (var line in new StreamReader(stream).ReadToEnd().Split('\n'))
                {
                    var tok = line.Trim().Split(' ');
                    if (tok.Length < 4) continue;
                    if (tok[0] == "v")
                        raw.Add(new Vector3(float.Parse(tok[1], inv) * (mirror ? -1f : 1f),
                                            float.Parse(tok[2], inv), float.Parse(tok[3], inv)));
                    else if (tok[0] == "f")
                    {
                        // Face indices are used directly as positions in the raw vertex list.
                        int ai = int.Parse(tok[1]), bi = int.Parse(tok[2]), ci = int.Parse(tok[3]);
                        // Negating X flips handedness, so swapping the last two indices restores
                        // the outward winding.
                        if (mirror) { tris.Add(ai); tris.Add(ci); tris.Add(bi); }
                        else { tris.Add(ai); tris.Add(bi); tris.Add(ci); }
                    }
                }
                var verts = new List<Vector3>(tris.Count);
                var idx = new List<int>(tris.Count);
                // Each triangle corner gets its own vertex, so no vertex is shared.
                // RecalculateNormals therefore gives flat, faceted shading. For example, 12
                // triangles give 36 vertices.
                for (int i = 0; i < tris.Count; i++) { verts.Add(raw[tris[i]]); idx.Add(i); }
                mesh = new Mesh { name = "EchoGuardian_" + key };
                mesh.SetVertices(verts);
                mesh.SetTriangles(idx, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
            }
            meshes[key] = mesh;
            return mesh;
        }

        // busca el transform por nombre exacto
        private static Transform Bone(Transform[] all, params string[] names)
        {
            foreach (var n in names)
            {
                // Exact matches are tried for every candidate name, in order, before any loose
                // match.
                var t = all.FirstOrDefault(x => x.name == n);
                if (t) return t;
            }
            // fallback: comparación normalizada (sin mayúsculas ni _; en el hueso también sin .)
            foreach (var n in names)
            {
                // The candidate loses case and underscores; the bone name also loses dots. So
                // "clavicle_l" becomes "claviclel" and matches a bone named "Clavicle.L".
                string key = n.ToLowerInvariant().Replace("_", "");
                var t = all.FirstOrDefault(x => x.name.ToLowerInvariant().Replace("_", "").Replace(".", "") == key);
                if (t) return t;
            }
            return null;
        }

        // Coloca una corrupción como HIJO del hueso.
        // offset = desplazamiento desde el hueso y charRot = orientación,
        // ambos en el espacio del root girado 180° en Y
        private static GameObject Put(Transform root, Transform bone, string part, bool mirror,
                                      Vector3 offset, Quaternion charRot, float size, Material mat)
        {
            var mesh = Part(part, mirror);
            // Returns null when the bone, mesh or material is missing. Grow's Add skips these
            // nulls.
            if (!bone || !mesh || !mat) return null;
            var go = new GameObject("EchoGuardian_" + part);
            // Parenting happens first. The world position and rotation set below then become a
            // fixed local pose relative to the bone.
            go.transform.SetParent(bone, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // direcciones en el espacio del root (+180 Y)
            var worldRot = root.rotation * Quaternion.Euler(0f, 180f, 0f);
            go.transform.position = bone.position + worldRot * offset;
            go.transform.rotation = worldRot * charRot;
            // Divides by the bone's world scale so the piece ends up near "size" in world units.
            // For example, size 0.5 on a bone scaled 0.01 gives local scale 50. The 0.0001 floor
            // avoids division by zero.
            var bs = bone.lossyScale; // compensa el scale del hueso para tamaño uniforme
            go.transform.localScale = new Vector3(
                size / Mathf.Max(0.0001f, Mathf.Abs(bs.x)),
                size / Mathf.Max(0.0001f, Mathf.Abs(bs.y)),
                size / Mathf.Max(0.0001f, Mathf.Abs(bs.z)));
            return go;
        }

        /// <summary>
        /// Turns the part's +Y axis onto dir. The twist about that local axis is applied first.
        /// </summary>
        private static Quaternion Grow(Vector3 dir, float twist = 0f)
        {
            return Quaternion.FromToRotation(Vector3.up, dir.normalized) * Quaternion.Euler(0f, twist, 0f);
        }

        // ── pipeline: bind intacto, solo add+parent ────────────
        internal static List<GameObject> Grow(Transform root)
        {
            // Only pieces that were actually created are collected, so the returned count can be
            // lower than the number of Put calls.
            var made = new List<GameObject>();
            void Add(GameObject g) { if (g) made.Add(g); }
            var mat = GoldHorn.Mat(); // gold corruption
            // Without the material nothing is built, and an empty list is returned.
            if (!mat) return made;
            // Includes inactive children so bones are found even on disabled objects.
            var all = root.GetComponentsInChildren<Transform>(true);
            var head  = Bone(all, "head", "Head");
            var clavL = Bone(all, "clavicle_l", "ClavicleL");
            var clavR = Bone(all, "clavicle_r", "ClavicleR");
            var upperL = Bone(all, "upperarm_l", "UpperArmL");
            var upperR = Bone(all, "upperarm_r", "UpperArmR");
            // Each bone lookup lists fallback names, tried in order.
            var lowerL = Bone(all, "lowerarm_l", "LowerArmL", "forearm_l");
            var lowerR = Bone(all, "lowerarm_r", "LowerArmR", "forearm_r");
            var spine4 = Bone(all, "spine_04", "spine_03", "Chest");
            var spine2 = Bone(all, "spine_02", "spine_01");
            var thighL = Bone(all, "thigh_l", "ThighL");
            var thighR = Bone(all, "thigh_r", "ThighR");

            // cuernos en la cabeza
            Add(Put(root, head,  "HornSpike",      false, new Vector3(0, .24f, -.05f), Grow(new Vector3(0,1,-.35f)),  0.8f,  mat));
            // Right-side pieces use the plain mesh and left-side pieces the mirrored one, with
            // offsets and directions negated in X.
            Add(Put(root, head,  "HornSpike",      false, new Vector3(.06f, .21f, .04f), Grow(new Vector3(.35f,1,.25f)), 0.5f,  mat));
            Add(Put(root, head,  "HornSpike",      true,  new Vector3(-.06f, .21f, .04f), Grow(new Vector3(-.35f,1,.25f)),0.5f,  mat));
            Add(Put(root, head,  "HornSpike",      false, new Vector3(.12f, .02f, .05f), Grow(new Vector3(1,-.2f,.4f)), 0.4f,  mat));
            Add(Put(root, head,  "HornSpike",      true,  new Vector3(-.12f, .02f, .05f), Grow(new Vector3(-1,-.2f,.4f)),0.4f,  mat));
            
            Add(Put(root, clavR, "CrystalCluster", false, new Vector3(.05f, .08f, -.03f), Grow(new Vector3(.5f,1,-.2f), 20),   0.7f, mat));
            Add(Put(root, clavL, "CrystalCluster", true,  new Vector3(-.05f, .06f, -.03f), Grow(new Vector3(-.6f,.9f,-.1f),140),0.5f, mat));
            Add(Put(root, upperR,"CrystalCluster", false, new Vector3(.06f, 0, 0), Grow(new Vector3(1,.3f,-.2f), 60),    0.4f, mat));
            Add(Put(root, lowerL,"CrystalCluster", true,  new Vector3(-.04f, 0, 0), Grow(new Vector3(-1,.1f,.2f), 200),  0.35f,mat));
            Add(Put(root, spine4,"CrystalCluster", false, new Vector3(0, .05f, -.15f), Grow(new Vector3(.1f,.7f,-1),0),  0.8f, mat));
            Add(Put(root, spine4,"CrystalCluster", true,  new Vector3(-.12f,-.05f, -.12f), Grow(new Vector3(-.6f,.4f,-1),90), 0.5f, mat));
            Add(Put(root, spine2,"CrystalCluster", false, new Vector3(.08f, 0, -.12f), Grow(new Vector3(.4f,.2f,-1),30),  0.4f, mat));
            Add(Put(root, thighL,"CrystalCluster", true,  new Vector3(-.06f, 0, .02f), Grow(new Vector3(-1,-.2f,.3f), 10), 0.3f, mat));

            // rocas orbitando el pecho
            if (spine4 && Part("Rock"))
            {
                // The ring is parented to root rather than the chest bone, so it does not inherit
                // bone rotation. GuardianOrbit moves it each frame.
                var ring = new GameObject("EchoGuardianOrbit");
                ring.transform.SetParent(root, false);
                var o = ring.AddComponent<GuardianOrbit>();
                o.anchor = spine4; o.root = root;
                for (int i = 0; i < 6; i++)
                {
                    var rk = new GameObject("EchoGuardianRock");
                    rk.transform.SetParent(ring.transform, false);
                    // Odd-numbered rocks use the mirrored mesh for variety. Each rock gets a
                    // random size between 0.45 and 1.
                    rk.AddComponent<MeshFilter>().sharedMesh = Part("Rock", i % 2 == 1);
                    rk.AddComponent<MeshRenderer>().sharedMaterial = mat;
                    o.Add(rk.transform, i, UnityEngine.Random.Range(0.45f, 1f));
                }
                made.Add(ring);
            }
            // núcleo solar en el pecho + luz cálida que pulsa
            if (spine4)
            {
                var core = new GameObject("EchoGuardianCore");
                core.transform.SetParent(spine4, false);
                // Unlike Put, this offset uses the root's own axes without the 180° turn.
                core.transform.position = spine4.position + root.TransformDirection(new Vector3(0f, 0.05f, 0.18f));
                var l = core.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(1f, 0.55f, 0.15f);
                l.range = 2.5f;
                l.intensity = 2.2f;
                l.shadows = LightShadows.None;
                core.AddComponent<GuardianFlicker>();
                made.Add(core);
            }
            // A "-" in the log marks a bone that was not found.
            EchoProvidencePlugin.Log.LogInfo($"[guardian] grew {made.Count} pieces " +
                $"(head={(head?head.name:"-")} chest={(spine4?spine4.name:"-")} " +
                $"fore={(lowerL?lowerL.name:"-")} thigh={(thighL?thighL.name:"-")})");
            return made;
        }
    }

    // Las rocas orbitan lentamente alrededor del pecho
    public class GuardianOrbit : MonoBehaviour
    {
        /// <summary>
        /// Both must be set before the first LateUpdate, or the component does nothing.
        /// </summary>
        internal Transform anchor, root;
        /// <summary>
        /// Each rock stores its base angle in radians, its world size and a spin vector in degrees
        /// per second.
        /// </summary>
        private readonly List<(Transform t, float a, float size, Vector3 spin)> rocks = new List<(Transform, float, float, Vector3)>();
        private float age;
        internal void Add(Transform t, int i, float size)
        {
            // Spaces rocks 60° apart with up to 0.4 rad of random jitter. The 6 here matches the
            // count created in Grow. Spin has a random axis and a speed of 30–80.
            rocks.Add((t, i * Mathf.PI * 2f / 6f + UnityEngine.Random.value * 0.4f, size,
                       UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(30f, 80f)));
        }

        // LateUpdate: sigue al pecho de la animación (hueso vivo), no al spawn
        private void LateUpdate()
        {
            // Runs after animation, so the chest position already reflects the current pose.
            if (!anchor || !root) return;
            age += Time.deltaTime;
            // The orbit centre sits 0.25 above and 0.1 in front of the chest bone, along root
            // axes.
            var center = anchor.position + root.up * 0.25f + root.forward * 0.1f;
            foreach (var (t, angle, size, spin) in rocks)
            {
                if (!t) continue;
                // anillo aplanado que vibra y se eleva; ángulo creciente = giro
                float a = angle + age * 0.6f;
                // Radius wobbles between 0.67 and 0.83.
                float r = 0.75f + 0.08f * Mathf.Sin(age * 1.3f + angle * 2f);
                // The forward axis is scaled by 0.6 to flatten the ring into an ellipse. The up
                // term bobs by ±0.25.
                var pos = root.right * Mathf.Cos(a) * r
                        + root.forward * Mathf.Sin(a) * r * 0.6f
                        + root.up * (0.25f * Mathf.Sin(age * 1.7f + angle * 3f));
                t.position = center + pos;
                // The rotation is absolute, computed from total age, so it does not accumulate
                // error.
                t.rotation = Quaternion.Euler(spin * age);
                // compensa la escala del anillo para un tamaño uniforme en el mundo
                t.localScale = Vector3.one * size / Mathf.Max(0.0001f, transform.lossyScale.x);
            }
        }
    }

    // pulso irregular de la luz del núcleo
    public class GuardianFlicker : MonoBehaviour
    {
        private Light l;
        private float baseI;
        /// <summary>
        /// Captures the intensity set in Grow, 2.2, as the base for the pulse.
        /// </summary>
        private void Start() { l = GetComponent<Light>(); baseI = l ? l.intensity : 0f; }
        private void Update()
        {
            // Perlin noise roughly in 0–1 keeps intensity between 85% and 100% of base, so 2.2
            // varies between about 1.87 and 2.2.
            if (l) l.intensity = baseI * (0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 3f, 0.3f));
        }
    }
}
