// Stand-in for Unity's Animator, animation clips and particle systems (UnityEngine): plain holders of
// the values the plug-in sets and reads. An Animator plays named states by hash, with layers and
// float parameters; clips keep their name and length, and a sample turns the rig's bones by a placeholder pose.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1 }
    public class AnimatorControllerParameter { public string name; public AnimatorControllerParameterType type; public int nameHash => Animator.StringToHash(name); }
    /// The legacy animation component.
    public class Animation : Behaviour { }
    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        /// Poses every skinned bone under go: turned about x by 90 degrees times the sampled fraction of the clip.
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (var b in r.bones) if (b) b.localRotation = Quaternion.AngleAxis(90f * time / length, Vector3.right);
        }
    }
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
        /// Layer names, and per layer the state names it holds (placeholder controller data).
        public string[] layers = { "Base Layer" };
        public Dictionary<int, HashSet<string>> states = new Dictionary<int, HashSet<string>>();
        public string[] floatParameters = Array.Empty<string>();
    }
    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
    }
    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> current = new Dictionary<int, int>();
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Gives values from its own polynomial hash, not Unity's, so hashes computed in Unity will
        /// not match these.
        /// </summary>
        public static int StringToHash(string s) { unchecked { int h = 23; foreach (var ch in s) h = h * 31 + ch; return h; } }
        public int layerCount => runtimeAnimatorController ? runtimeAnimatorController.layers.Length : 0;
        public string GetLayerName(int i) => runtimeAnimatorController.layers[i];
        public int GetLayerIndex(string n) => runtimeAnimatorController ? Array.IndexOf(runtimeAnimatorController.layers, n) : -1;
        public float GetLayerWeight(int i) => weights.TryGetValue(i, out var w) ? w : (i == 0 ? 1f : 0f);
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController
            ? runtimeAnimatorController.floatParameters.Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Float }).ToArray()
            : Array.Empty<AnimatorControllerParameter>();
        public void SetFloat(string n, float v) => floats[StringToHash(n)] = v;
        public void SetFloat(int id, float v) => floats[id] = v;
        public float GetFloat(string n) => GetFloat(StringToHash(n));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public bool HasState(int layer, int hash) => runtimeAnimatorController && runtimeAnimatorController.states.TryGetValue(layer, out var s) && s.Any(n => StringToHash(n) == hash);
        /// <summary>
        /// Any negative layer writes to layer 0, the state is not checked to exist, and t is
        /// ignored; Unity searches the layers for the state when layer is -1 and warns when the
        /// state is missing.
        /// </summary>
        public void Play(string state, int layer = -1, float t = 0f) => current[Math.Max(0, layer)] = StringToHash(state);
        /// <summary>
        /// Does nothing in this stub, so states never advance over time; Unity's Animator.Update
        /// steps the animator by the given time.
        /// </summary>
        public void Update(float dt) { }
        /// <summary>
        /// A layer that was never played reports hash 0 here, while Unity reports the layer's
        /// default state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo { shortNameHash = current.TryGetValue(layer, out var h) ? h : 0 };
        /// <summary>
        /// Transitions never happen in this stub, so the next state is always empty and
        /// IsInTransition is always false.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        public bool IsInTransition(int layer) => false;
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients }
    public enum ParticleSystemCurveMode { Constant }
    public enum ParticleSystemScalingMode { Hierarchy }
    public enum ParticleSystemSimulationSpace { Local }
    public enum ParticleSystemRenderMode { Mesh }
    public enum ParticleSystemRenderSpace { }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }

    public class ParticleSystem : Component
    {
        internal MinMaxCurve startSize = new MinMaxCurve(1f), startRotationZ, startRotation;
        internal MinMaxGradient startColor = new MinMaxGradient(Color.white), lifetimeColor = new MinMaxGradient(Color.white), speedColor = new MinMaxGradient(Color.white), trailColor = new MinMaxGradient(Color.white);
        internal ParticleSystemScalingMode scaling;
        internal ParticleSystemSimulationSpace space;
        internal bool rot3D, lifetimeOn, speedOn, trailsOn, looping = true;
        internal float rateOverDistanceMul = 1f, duration = 1f;

        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { ps = this };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { ps = this };
        public TrailModule trails => new TrailModule { ps = this };

        public struct MainModule
        {
            internal ParticleSystem ps;
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.scaling; set => ps.scaling = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.space; set => ps.space = value; }
            public bool startRotation3D { get => ps.rot3D; set => ps.rot3D = value; }
            public MinMaxCurve startRotationZ { get => ps.startRotationZ; set => ps.startRotationZ = value; }
            public MinMaxCurve startRotation { get => ps.startRotation; set => ps.startRotation = value; }
            public bool loop { get => ps.looping; set => ps.looping = value; }
            public float duration { get => ps.duration; set => ps.duration = value; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public float rateOverDistanceMultiplier { get => ps.rateOverDistanceMul; set => ps.rateOverDistanceMul = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.lifetimeOn; set => ps.lifetimeOn = value; }
            public MinMaxGradient color { get => ps.lifetimeColor; set => ps.lifetimeColor = value; }
        }
        public struct ColorBySpeedModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.speedOn; set => ps.speedOn = value; }
            public MinMaxGradient color { get => ps.speedColor; set => ps.speedColor = value; }
        }
        public struct TrailModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.trailsOn; set => ps.trailsOn = value; }
            public MinMaxGradient colorOverLifetime { get => ps.trailColor; set => ps.trailColor = value; }
        }
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float c) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = c; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; color = colorMax = c; }
            public MinMaxGradient(Color a, Color b) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = a; colorMax = b; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradient = gradientMax = g; }
            public MinMaxGradient(Gradient a, Gradient b) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = a; gradientMax = b; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
    }
}
