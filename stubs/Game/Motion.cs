// Stand-in for the game's movement, input, model and hit-shape components (namespace RoR2) and the
// kinematic character motor (KinematicCharacterController): a body moves by velocity, its move input and
// root motion, falls under gravity unless held, and stands on the ground plane. Models carry their
// renderers, hurt boxes and hit boxes. No real physics.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        // Private capsule fields, as the game's motor keeps them (the plug-in reaches them by reflection).
        [SerializeField] private float CapsuleRadius = 0.5f;
        [SerializeField] private float CapsuleHeight = 2f;
        [SerializeField] private float CapsuleYOffset = 1f;
        public LayerMask CollidableLayers = -1;
        internal float ungroundUntil;
        /// <summary>
        /// The bypassInterpolation argument is ignored in this stub, which only moves the
        /// transform; the game's motor also uses it to decide whether the move skips interpolation.
        /// </summary>
        public void SetPosition(Vector3 p, bool bypassInterpolation = true) => transform.position = p;
        public void SetPositionAndRotation(Vector3 p, Quaternion r, bool bypassInterpolation = true) { transform.position = p; transform.rotation = r; }
        public void ForceUnground(float time = 0.1f) => ungroundUntil = Time.time + time;
        public void RebuildCollidableLayers() => CollidableLayers = RoR2.LayerIndex.CommonMasks.characterCollidable(gameObject.layer);
    }
}

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        [Serializable] public struct GravityParameters { public int environmentalAntiGravityGranterCount, antiGravityNeutralizerCount, channeledAntiGravityGranterCount; public bool CheckShouldUseGravity() => environmentalAntiGravityGranterCount <= 0 && channeledAntiGravityGranterCount <= 0 || antiGravityNeutralizerCount > 0; }
        public Vector3 velocity, rootMotion, moveDirection;
        public float mass = 100f, airControl = 0.25f, walkSpeedPenaltyCoefficient = 1f;
        public GravityParameters gravityParameters;
        public bool useGravity => gravityParameters.CheckShouldUseGravity();
        public bool isGrounded { get; private set; } = true;
        /// <summary>
        /// Always true in this stub; in the game it depends on whether this peer has authority over
        /// the body.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public KinematicCharacterController.KinematicCharacterMotor Motor { get; private set; }
        CharacterBody body;
        void Awake() { Motor = GetComponent<KinematicCharacterController.KinematicCharacterMotor>(); body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// The horizontal multiplier h is ignored in this stub, which only sets the vertical speed;
        /// in the game it scales the horizontal part of the jump.
        /// </summary>
        public void Jump(float h, float v) { velocity = new Vector3(velocity.x, (body ? body.jumpPower : 15f) * v, velocity.z); isGrounded = false; if (Motor) Motor.ForceUnground(); }

        /// Velocity, the move input at the body's speed and the frame's root motion move the body;
        /// the feet stop on the ground plane.
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (!isGrounded && useGravity) velocity += Physics.gravity * dt;
            var walk = moveDirection * (body ? body.moveSpeed : 7f) * walkSpeedPenaltyCoefficient;
            var step = (velocity + walk) * dt + rootMotion;
            rootMotion = Vector3.zero;
            transform.position += step;
            float feet = body ? body.footPosition.y : transform.position.y;
            bool unground = Motor && Time.time < Motor.ungroundUntil;
            if (feet <= Physics.groundHeight + 0.001f && !unground)
            {
                transform.position += Vector3.up * (Physics.groundHeight - feet);
                if (velocity.y < 0f) velocity = new Vector3(velocity.x, 0f, velocity.z);
                isGrounded = true;
                // Ground friction stops sliding.
                velocity = new Vector3(velocity.x * 0.8f, velocity.y, velocity.z * 0.8f);
            }
            else isGrounded = false;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public float turnSpeed = 720f;
        public Vector3 forward { get => transform.forward; set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(value); } }
        void Update() { if (moveVector.sqrMagnitude > 0.01f) forward = Vector3.RotateTowards(forward, moveVector, turnSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f); }
    }

    [DefaultExecutionOrder(10000)]
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down; bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool d) { wasDown = down; down = d; }
        }
        public Vector3 moveVector, aimDirection = Vector3.forward;
        public ButtonState skill1, skill2, skill3, skill4, jump;
        CharacterBody body;
        void Awake() { body = GetComponent<CharacterBody>(); }
        // Each step ends (after the state machines read it) with the buttons' states carried over, so a
        // press is "just pressed" for one step.
        void FixedUpdate() { skill1.PushState(skill1.down); skill2.PushState(skill2.down); skill3.PushState(skill3.down); skill4.PushState(skill4.down); jump.PushState(jump.down); }
        public Vector3 aimOrigin => body ? body.aimOrigin : transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        [SerializeField] NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();
        public void Set(params NameTransformPair[] p) => transformPairs = p;
        public Transform FindChild(string n) => transformPairs.FirstOrDefault(p => p.name == n).transform;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.AddressableAssets.AssetReferenceT<Material> defaultMaterialAddress;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
        }
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public int invisibilityCount;
        internal readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();
        void LateUpdate()
        {
            foreach (var ri in baseRendererInfos) if (ri.renderer) ri.renderer.enabled = invisibilityCount <= 0;
        }
    }

    [Serializable]
    public class TemporaryOverlayInstance
    {
        public float duration = 1f, stopwatch;
        public bool animateShaderAlpha, destroyComponentOnEnd;
        public AnimationCurve alphaCurve;
        public Material originalMaterial, materialInstance;
        public GameObject assignedGameObject;
        internal CharacterModel model;
        public void AddToCharacterModel(CharacterModel m)
        {
            if (!m) return;
            model = m;
            materialInstance = originalMaterial ? new Material(originalMaterial) : null;
            m.overlays.Add(this);
        }
        public void RemoveFromCharacterModel() { if (model) model.overlays.Remove(this); }
    }
    public static class TemporaryOverlayManager
    {
        internal static readonly List<TemporaryOverlayInstance> live = new List<TemporaryOverlayInstance>();
        public static TemporaryOverlayInstance AddOverlay(GameObject go)
        {
            var o = new TemporaryOverlayInstance { assignedGameObject = go };
            live.Add(o);
            return o;
        }
        /// Ages overlays; those past their duration leave their model.
        internal static void Tick(float dt)
        {
            foreach (var o in live.ToArray())
            {
                o.stopwatch += dt;
                if (o.materialInstance && o.animateShaderAlpha && o.alphaCurve != null) o.materialInstance.SetFloat("_ExternalAlpha", o.alphaCurve.Evaluate(o.stopwatch / Mathf.Max(1e-4f, o.duration)));
                if (o.stopwatch >= o.duration) { o.RemoveFromCharacterModel(); live.Remove(o); }
            }
        }
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public SkinDefParams skinDefParams, optimizedSkinDefParams;
        public UnityEngine.AddressableAssets.AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        /// Applies the skin to a model: the pieces are found by their path under rootObject (so a skin
        /// made on the prefab applies to its instances), renderers get their materials.
        public void Apply(GameObject model)
        {
            foreach (var b in baseSkins) if (b) b.Apply(model);
            foreach (var a in gameObjectActivations) { var t = Map(a.gameObject ? a.gameObject.transform : null, model); if (t) t.gameObject.SetActive(a.shouldActivate); }
            foreach (var r in rendererInfos)
            {
                var t = Map(r.renderer ? r.renderer.transform : null, model);
                var rend = t ? t.GetComponent<Renderer>() : null;
                if (rend && r.defaultMaterial) rend.sharedMaterial = r.defaultMaterial;
            }
            foreach (var m in meshReplacements)
            {
                var t = Map(m.renderer ? m.renderer.transform : null, model);
                var smr = t ? t.GetComponent<SkinnedMeshRenderer>() : null;
                if (smr) smr.sharedMesh = m.mesh;
            }
        }
        Transform Map(Transform t, GameObject model)
        {
            if (!t) return null;
            if (!rootObject || t.IsChildOf(model.transform)) return t;
            var path = new List<string>();
            for (var x = t; x && x != rootObject.transform; x = x.parent) path.Insert(0, x.name);
            return path.Count == 0 ? model.transform : model.transform.Find(string.Join("/", path));
        }
    }
    /// A skin's contents kept apart from the SkinDef (the newer layout the game loads by address).
    public class SkinDefParams : ScriptableObject
    {
        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; public UnityEngine.AddressableAssets.AssetReferenceT<Mesh> meshAddress; }
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public SkinDef.GameObjectActivation[] gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
    }
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex = -1;
        public void ApplySkin(int i)
        {
            if (i < 0 || i >= skins.Length) return;
            skins[i].Apply(gameObject);
            currentSkinIndex = i;
        }
        void Start()
        {
            var cm = GetComponent<CharacterModel>();
            if (cm && cm.body) ApplySkin((int)cm.body.skinIndex);
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent && healthComponent.body ? healthComponent.body.teamIndex : TeamIndex.None;
        public bool active => gameObject.activeInHierarchy && (!hurtBoxGroup || hurtBoxGroup.hurtBoxesDeactivatorCounter <= 0);
    }
    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int hurtBoxesDeactivatorCounter;
    }
    public struct HurtBoxReference
    {
        public NetworkInstanceId rootObjectId;
        public byte hurtBoxIndexPlusOne;
        public static HurtBoxReference FromHurtBox(HurtBox hb)
        {
            if (!hb || !hb.healthComponent) return default;
            var ni = hb.healthComponent.GetComponent<NetworkIdentity>();
            int idx = hb.hurtBoxGroup ? Array.IndexOf(hb.hurtBoxGroup.hurtBoxes, hb) : -1;
            return new HurtBoxReference { rootObjectId = ni ? ni.netId : default, hurtBoxIndexPlusOne = (byte)(idx + 1) };
        }
        public HurtBox ResolveHurtBox()
        {
            var go = NetworkIdentity.Find(rootObjectId);
            var hc = go ? go.GetComponent<HealthComponent>() : null;
            var ml = go ? go.GetComponent<ModelLocator>() : null;
            var g = ml && ml.modelTransform ? ml.modelTransform.GetComponent<HurtBoxGroup>() : null;
            if (!g || hurtBoxIndexPlusOne == 0 || hurtBoxIndexPlusOne > g.hurtBoxes.Length) return null;
            return g.hurtBoxes[hurtBoxIndexPlusOne - 1];
        }
    }
    public static class NetworkExtensions
    {
        public static void Write(this NetworkWriter w, HurtBoxReference r) { w.Write(r.rootObjectId); w.Write(r.hurtBoxIndexPlusOne); }
        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader r) => new HurtBoxReference { rootObjectId = r.ReadNetworkId(), hurtBoxIndexPlusOne = r.ReadByte() };
    }

    public class HitBox : MonoBehaviour { }
    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }

    public class FootstepHandler : MonoBehaviour
    {
        public GameObject footstepDustPrefab;
        public bool enableFootstepDust = true;
        public string baseFootstepString = "";
    }
}
