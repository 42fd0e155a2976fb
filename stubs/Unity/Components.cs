// Stand-in for Unity's rendering, animation, particle, light and physics components (UnityEngine):
// plain holders of the values the plug-in sets and reads. No rendering, audio or real physics:
// colliders are spheres, boxes and capsules that Physics queries against.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        public static Action<string> sink = Console.WriteLine;
        public static void Log(object o) => sink?.Invoke("[Unity] " + o);
        public static void LogException(Exception e) => sink?.Invoke("[Unity:Exception] " + e);
    }

    public static class Application
    {
        public static bool quitting { get; private set; }
        public static event Action onQuit;
        public static void Quit() { quitting = true; onQuit?.Invoke(); }
    }

    public static class ScreenCapture
    {
        /// Writes a blank placeholder PNG (1x1) where a screenshot would go: there is no renderer.
        public static void CaptureScreenshot(string path)
        {
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            System.IO.Directory.CreateDirectory(dir);
            // Writes the file at once, while Unity writes it at the end of the frame.
            System.IO.File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGNgYGD4DwABBAEAwS2OUAAAAABJRU5ErkJggg=="));
        }
    }


    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// The shader's properties (name and type), as the placeholder materials declare them.
        public readonly List<(string name, Rendering.ShaderPropertyType type)> properties = new List<(string, Rendering.ShaderPropertyType)>();
        public string GetPropertyName(int i) => properties[i].name;
        public Rendering.ShaderPropertyType GetPropertyType(int i) => properties[i].type;
        /// <summary>
        /// IDs are handed out as 1, 2, 3… in order of first request, and NameOf turns them back
        /// into names.
        /// </summary>
        public static int PropertyToID(string n) { if (!ids.TryGetValue(n, out var i)) ids[n] = i = ids.Count + 1; return i; }
        internal static string NameOf(int id) => ids.FirstOrDefault(k => k.Value == id).Key;
        public int GetPropertyCount() => properties.Count;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>();
        internal HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader s) { shader = s; name = s ? s.name : ""; }
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var kv in m.props) props[kv.Key] = kv.Value; keywords = new HashSet<string>(m.keywords); }
        /// <summary>
        /// Looks only at values set on this material, not at the shader's declared properties as
        /// Unity does.
        /// </summary>
        public bool HasProperty(string n) => props.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id) ?? "");
        public void SetColor(string n, Color c) => props[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id) ?? "");
        public void SetFloat(string n, float f) => props[n] = f;
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void DisableKeyword(string k) => keywords.Remove(k);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { }
    public enum TextureFormat { RGBA32 = 4 }
    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mips) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Always clamps out-of-range coordinates; Unity clamps or repeats them according to
        /// wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] c) { pixels = (Color[])c.Clone(); }
        public void ReadPixels(Rect r, int x, int y)
        {
            if (RenderTexture.active && RenderTexture.active.source is Texture2D t)
                for (int j = 0; j < (int)r.height; j++) for (int i = 0; i < (int)r.width; i++) SetPixel(x + i, y + j, t.GetPixel((int)r.x + i, (int)r.y + j));
        }
        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool mips, bool noLonger) { }
    }
    public class RenderTexture : Texture
    {
        public RenderTexture(int w, int h, int depth) { width = w; height = h; }
        public static RenderTexture active { get; set; }
        internal Texture source;
        /// <summary>
        /// Always makes a new texture, and ReleaseTemporary does nothing; Unity pools these
        /// textures.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int d, RenderTextureFormat f, RenderTextureReadWrite rw) => new RenderTexture(w, h, d);
        public static void ReleaseTemporary(RenderTexture t) { }
    }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Linear }
    public static class Graphics
    {
        /// Copies a texture into a render texture, so ReadPixels can read it back.
        public static void Blit(Texture src, RenderTexture dst) { if (dst) dst.source = src; }
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; }
    }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t, rect = r, name = t ? t.name : "" };
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The submesh index is ignored.
        /// </summary>
        public void SetTriangles(List<int> t, int sub) => triangles = t.ToArray();
        /// <summary>
        /// Uses each vertex's direction from the mesh origin, not normals from the triangles as
        /// Unity does.
        /// </summary>
        public void RecalculateNormals() => normals = vertices.Select(v => v.normalized).ToArray();
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public abstract class Renderer : Component
    {
        Material[] mats = new Material[1];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        /// <summary>
        /// Returns the shared material itself; Unity's material getter makes a per-renderer copy
        /// first.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        /// <summary>
        /// A box at the position, sized by the absolute lossy scale, not bounds taken from a mesh
        /// as in Unity.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, lossySize);
        Vector3 lossySize { get { var s = transform.lossyScale; return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
    }
    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public void BakeMesh(Mesh m, bool useScale)
        {
            var src = sharedMesh;
            if (!src) return;
            // Copies the unposed mesh, ignoring bones and useScale, and copies no normals.
            m.vertices = (Vector3[])src.vertices.Clone(); m.triangles = (int[])src.triangles.Clone(); m.bounds = src.bounds;
        }
    }
    public class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[2];
        public int positionCount { get => pts.Length; set => Array.Resize(ref pts, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public void SetPosition(int i, Vector3 p) => pts[i] = p;
    }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public enum LightType { Point }
    public enum LightShadows { None }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float t, float v) { time = t; value = v; inTangent = outTangent = 0; }
    }
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? Array.Empty<Keyframe>(); }
        /// <summary>
        /// Only curves built here are smoothed; all other curves interpolate linearly and ignore
        /// tangents, unlike Unity's Hermite curves.
        /// </summary>
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1)) { ease = true };
        bool ease;
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                {
                    var a = keys[i - 1]; var b = keys[i];
                    float u = (t - a.time) / Mathf.Max(1e-6f, b.time - a.time);
                    if (ease) u = u * u * (3f - 2f * u);
                    return Mathf.LerpUnclamped(a.value, b.value, u);
                }
            return keys[keys.Length - 1].value;
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public enum GradientMode { }
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        public Color Evaluate(float t)
        {
            Color c = colorKeys.Length > 0 ? colorKeys[0].color : Color.white;
            for (int i = 1; i < colorKeys.Length; i++)
                if (t >= colorKeys[i - 1].time) c = Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, t));
            float a = alphaKeys.Length > 0 ? alphaKeys[0].alpha : 1f;
            for (int i = 1; i < alphaKeys.Length; i++)
                if (t >= alphaKeys[i - 1].time) a = Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, t));
            c.a = a;
            return c;
        }
    }

    // ---- physics ----
    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
    }
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual float WorldRadius => 0.5f * Mathf.Abs(transform.lossyScale.x);
        internal virtual Vector3 Center => transform.position;
        public virtual Vector3 ClosestPoint(Vector3 p) { var d = p - Center; var r = WorldRadius; return d.magnitude <= r ? p : Center + d.normalized * r; }
    }
    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        /// <summary>
        /// Scales by the x axis only; Unity scales a sphere by the largest absolute axis.
        /// </summary>
        internal override float WorldRadius => radius * Mathf.Abs(transform.lossyScale.x);
        internal override Vector3 Center => transform.TransformPoint(center);
    }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        internal override Vector3 Center => transform.TransformPoint(center);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p) - center; var h = size * 0.5f;
            return transform.TransformPoint(center + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }
    }
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        internal override float WorldRadius => radius * Mathf.Abs(transform.lossyScale.x);
        internal override Vector3 Center => transform.TransformPoint(center);
        /// <summary>
        /// Always assumes a capsule along local y, which Unity lets the collider's direction
        /// change.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 p)
        {
            float half = Mathf.Max(0f, height * 0.5f - radius) * Mathf.Abs(transform.lossyScale.y);
            var c = Center; var up = transform.up;
            var axisPt = c + up * Mathf.Clamp(Vector3.Dot(p - c, up), -half, half);
            var d = p - axisPt; var r = WorldRadius;
            return d.magnitude <= r ? p : axisPt + d.normalized * r;
        }
    }
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    /// Queries against the scene's enabled colliders on the layers asked for. The ground is the
    /// plane y = Physics.groundHeight on the world layer (layer 11, RoR2's "World").
    public static class Physics
    {
        /// <summary>
        /// Unity's default gravity is -9.81 on y.
        /// </summary>
        public static Vector3 gravity { get; set; } = new Vector3(0, -30f, 0);
        public static float groundHeight = 0f;
        public const int WorldLayer = 11;
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q) => SphereCast(o, 0f, d, out hit, max, mask, q);
        public static bool Raycast(Ray r, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(r.origin, r.direction, out hit, max, mask, q);
        public static bool Linecast(Vector3 a, Vector3 b, int mask, QueryTriggerInteraction q) => Raycast(a, b - a, out _, (b - a).magnitude, mask, q);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, out hit, (b - a).magnitude, mask, q);
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCastAll(o, 0f, d, max, mask, q);
        public static RaycastHit[] RaycastAll(Ray r, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(r.origin, r.direction, max, mask, q);

        public static bool SphereCast(Vector3 o, float radius, Vector3 d, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q)
        {
            var all = SphereCastAll(o, radius, d, max, mask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }
        public static RaycastHit[] SphereCastAll(Vector3 o, float radius, Vector3 d, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            d = d.normalized;
            if (float.IsInfinity(max)) max = 10000f;
            var hits = new List<RaycastHit>();
            // The ground is hit only by rays going down with the world layer in the mask, and that
            // hit has no collider, so its transform is null.
            if ((mask & (1 << WorldLayer)) != 0 && d.y < -1e-6f)
            {
                float t = (o.y - radius - groundHeight) / -d.y;
                if (t >= 0 && t <= max) hits.Add(new RaycastHit { point = o + d * t + Vector3.down * radius, normal = Vector3.up, distance = t });
            }
            foreach (var c in Colliders(mask, q))
            {
                // March along the ray; colliders are treated by their closest point.
                float step = 0.25f;
                // With 0.25 steps, distances are rounded up to a step (a face at 1.1 reports
                // 1.25), thin colliders between steps can be missed, and each collider gives at
                // most its first hit.
                for (float t = 0; t <= max; t += step)
                {
                    var p = o + d * t;
                    var cp = c.ClosestPoint(p);
                    if ((cp - p).magnitude <= radius + 0.01f) { hits.Add(new RaycastHit { point = cp, normal = (p - cp).sqrMagnitude > 1e-8f ? (p - cp).normalized : -d, distance = t, collider = c }); break; }
                }
            }
            return hits.ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask, QueryTriggerInteraction q) =>
            Colliders(mask, q).Where(c => (c.ClosestPoint(p) - p).magnitude <= r).ToArray();
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first Camera found, not one tagged MainCamera as in Unity.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ShaderPropertyType { Color, Float, Texture }
}
// Namespaces the plug-in imports but takes nothing from.
namespace UnityEngine.Events { internal class Namespace { } }
namespace UnityEngine.Playables { internal class Namespace { } }
