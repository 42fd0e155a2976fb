// Stand-in for the game's attacks, projectiles, effects and helpers (namespaces RoR2, RoR2.Projectile,
// RoR2.Audio): BlastAttack and OverlapAttack hit other teams' hurt boxes in range (once per health
// component), projectiles fly straight and hit with their overlap attack, effects are spawned copies
// that expire, sounds are recorded by name. No audio or rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex { Invalid = -1 }
}

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex defaultLayer = new LayerIndex { intVal = 0 }, world = new LayerIndex { intVal = Physics.WorldLayer },
            entityPrecise = new LayerIndex { intVal = 22 }, playerBody = new LayerIndex { intVal = 15 }, enemyBody = new LayerIndex { intVal = 16 },
            fakeActor = new LayerIndex { intVal = 19 };
        public static LayerIndex GetAppropriateFakeLayerForTeam(TeamIndex t) => fakeActor;
        public static class CommonMasks
        {
            public static LayerMask characterCollidable(int layer) => world.mask | (layer == fakeActor.intVal ? 0 : playerBody.mask | enemyBody.mask | fakeActor.mask);
        }
    }

    public static class Util
    {
        /// Every sound played, in order (id, event name, object): there is no audio.
        public static readonly List<(uint id, string name, GameObject source)> soundLog = new List<(uint, string, GameObject)>();
        static uint nextSound;
        public static uint PlaySound(string name, GameObject go)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            soundLog.Add((++nextSound, name, go));
            return nextSound;
        }
        public static Quaternion QuaternionSafeLookRotation(Vector3 f) => f.sqrMagnitude > 1e-9f ? Quaternion.LookRotation(f) : Quaternion.identity;
        public static GameObject FindNetworkObject(NetworkInstanceId id) => NetworkIdentity.Find(id);
        /// <summary>
        /// The luck and master arguments are ignored in this stub, so every roll is a single draw;
        /// the game rerolls with luck and keeps the best or worst result.
        /// </summary>
        public static bool CheckRoll(float percent, float luck = 0f, CharacterMaster m = null) => UnityEngine.Random.value * 100f < percent;
    }

    /// Finds live hurt boxes, one per health component, of teams other than the attacker's.
    internal static class HurtBoxes
    {
        internal static IEnumerable<HurtBox> Hostile(TeamIndex attackerTeam, GameObject attacker, AttackerFiltering f)
        {
            var seen = new HashSet<HealthComponent>();
            foreach (var hb in UnityEngine.Object.FindObjectsOfType<HurtBox>())
            {
                var hc = hb.healthComponent;
                if (!hc || !hc.alive || !hb.active || seen.Contains(hc)) continue;
                bool self = hc.gameObject == attacker;
                if (self && f != AttackerFiltering.AlwaysHit) continue;
                if (!self && hb.teamIndex == attackerTeam && attackerTeam != TeamIndex.None) continue;
                seen.Add(hc);
                yield return hb;
            }
        }
        internal static Vector3 Closest(HurtBox hb, Vector3 p) { var c = hb.collider; return c && c.enabled ? c.ClosestPoint(p) : hb.transform.position; }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear }
        public enum LoSType { None }
        public struct HitPoint { public HurtBox hurtBox; public Vector3 hitPosition, hitNormal; public float distanceSqr; }
        public struct Result { public int hitCount; public HitPoint[] hitPoints; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public EffectIndex impactEffect = EffectIndex.Invalid;
        public LoSType losType;
        internal HashSet<int> moddedDamageTypes = new HashSet<int>();

        public Result Fire()
        {
            var hits = new List<HitPoint>();
            foreach (var hb in HurtBoxes.Hostile(teamIndex, attacker, attackerFiltering).ToList())
            {
                var p = HurtBoxes.Closest(hb, position);
                float d2 = (p - position).sqrMagnitude;
                if (d2 > radius * radius) continue;
                hits.Add(new HitPoint { hurtBox = hb, hitPosition = p, hitNormal = (p - position).normalized, distanceSqr = d2 });
            }
            foreach (var h in hits)
            {
                float k = falloffModel == FalloffModel.None ? 1f : falloffModel == FalloffModel.Linear
                    ? 1f - Mathf.Clamp01(Mathf.Sqrt(h.distanceSqr) / Mathf.Max(0.01f, radius)) : (h.distanceSqr < radius * radius * 0.25f ? 1f : 0.25f);
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * k, crit = crit, position = h.hitPosition,
                    force = bonusForce + h.hitNormal * baseForce * k, procCoefficient = procCoefficient, damageType = damageType,
                    damageColorIndex = damageColorIndex, moddedDamageTypes = new HashSet<int>(moddedDamageTypes),
                };
                if (impactEffect != EffectIndex.Invalid) EffectManager.SimpleImpactEffect(EffectCatalog.GetEffectDef(impactEffect)?.prefab, h.hitPosition, h.hitNormal, true);
                if (h.hurtBox && h.hurtBox.healthComponent) h.hurtBox.healthComponent.TakeDamage(info);
            }
            return new Result { hitCount = hits.Count, hitPoints = hits.ToArray() };
        }
    }

    public class OverlapAttack
    {
        public GameObject attacker, inflictor, hitEffectPrefab;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering = AttackerFiltering.NeverHitSelf;
        public float damage, procCoefficient = 1f, pushAwayForce;
        public Vector3 forceVector;
        public HitBoxGroup hitBoxGroup;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;
        internal HashSet<int> moddedDamageTypes = new HashSet<int>();
        readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();
        public void ResetIgnoredHealthComponents() => ignoredHealthComponentList.Clear();

        /// A hit box is a unit cube under its transform: what lies inside it is hit, each health
        /// component once until the ignore list is reset. True when something was hit.
        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            bool any = false;
            foreach (var hb in HurtBoxes.Hostile(teamIndex, attacker, attackerFiltering).ToList())
            {
                var hc = hb.healthComponent;
                if (ignoredHealthComponentList.Contains(hc)) continue;
                bool inside = false;
                foreach (var box in hitBoxGroup.hitBoxes)
                {
                    if (!box || !box.gameObject.activeInHierarchy) continue;
                    var t = box.transform;
                    var p = HurtBoxes.Closest(hb, t.position);
                    var l = t.InverseTransformPoint(p);
                    if (Mathf.Abs(l.x) <= 0.5f && Mathf.Abs(l.y) <= 0.5f && Mathf.Abs(l.z) <= 0.5f) { inside = true; break; }
                }
                if (!inside) continue;
                ignoredHealthComponentList.Add(hc);
                any = true;
                hitResults?.Add(hb);
                var pos = hb.transform.position;
                if (hitEffectPrefab) EffectManager.SimpleImpactEffect(hitEffectPrefab, pos, Vector3.up, true);
                var push = attacker ? (pos - attacker.transform.position).normalized * pushAwayForce : Vector3.zero;
                hc.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, position = pos, force = forceVector + push,
                    procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex,
                    moddedDamageTypes = new HashSet<int>(moddedDamageTypes),
                });
            }
            return any;
        }
    }

    public enum EffectIndex { Invalid = -1 }
    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public EffectData() { }
    }
    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale;
    }
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 2f; float age;
        void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }
    public static class EffectManager
    {
        /// Spawned effects, newest last (the prefab's name and where): nothing is drawn.
        public static readonly List<(string prefab, Vector3 at)> spawned = new List<(string, Vector3)>();
        /// <summary>
        /// The transmit argument is ignored in this stub; in the game it decides whether the effect
        /// is also sent to clients.
        /// </summary>
        public static void SpawnEffect(GameObject prefab, EffectData data, bool transmit)
        {
            if (!prefab) return;
            var go = UnityEngine.Object.Instantiate(prefab, data.origin, data.rotation);
            var ec = go.GetComponent<EffectComponent>();
            if (ec) { ec.effectData = data; if (ec.applyScale) go.transform.localScale *= data.scale; }
            if (!go.GetComponent<DestroyOnTimer>()) UnityEngine.Object.Destroy(go, 2f);
            spawned.Add((prefab.name, data.origin));
        }
        public static void SimpleImpactEffect(GameObject prefab, Vector3 pos, Vector3 normal, bool transmit) => SpawnEffect(prefab, new EffectData { origin = pos, rotation = Util.QuaternionSafeLookRotation(normal) }, transmit);
    }

    [Serializable] public struct Wave { public float amplitude, frequency, cycleOffset; }
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration, radius;
        public bool amplitudeTimeDecay;
        float age;
        /// <summary>
        /// This stub only counts time, so nothing is ever shaken; the game applies the wave to
        /// cameras within the radius.
        /// </summary>
        void Update() { age += Time.deltaTime; }
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> all = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => all;
        public CharacterBody targetBody;
        public Camera sceneCam;
        void OnEnable() => all.Add(this);
        void OnDisable() => all.Remove(this);
    }

    /// Tracks the hostile hurt box nearest the aim line within range and angle, re-evaluated
    /// trackerUpdateFrequency times a second; the indicator shows on it.
    public class HuntressTracker : MonoBehaviour
    {
        public float maxTrackingDistance = 60f, maxTrackingAngle = 30f, trackerUpdateFrequency = 10f;
        public GameObject trackingPrefab;
        public Indicator indicator;
        HurtBox target;
        float stopwatch;
        CharacterBody body; InputBankTest input; TeamComponent team;
        void Awake() { indicator = new Indicator(gameObject, null); }
        void Start() { body = GetComponent<CharacterBody>(); input = GetComponent<InputBankTest>(); team = GetComponent<TeamComponent>(); indicator.visualizerPrefab = trackingPrefab; }
        public HurtBox GetTrackingTarget() => target && target.healthComponent && target.healthComponent.alive ? target : null;
        void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch < 1f / Mathf.Max(0.01f, trackerUpdateFrequency)) return;
            stopwatch = 0f;
            var ray = input ? input.GetAimRay() : new Ray(transform.position, transform.forward);
            target = HurtBoxes.Hostile(team ? team.teamIndex : TeamIndex.None, gameObject, AttackerFiltering.NeverHitSelf)
                .Select(hb => (hb, d: (hb.collider ? hb.collider.Center : hb.transform.position) - ray.origin))
                .Where(x => x.d.magnitude <= maxTrackingDistance && Vector3.Angle(ray.direction, x.d) <= maxTrackingAngle)
                .OrderBy(x => Vector3.Angle(ray.direction, x.d)).Select(x => x.hb).FirstOrDefault();
        }
        void Update()
        {
            indicator.targetTransform = GetTrackingTarget() ? target.transform : null;
            indicator.active = indicator.targetTransform;
        }
    }
    public class Indicator
    {
        public GameObject owner, visualizerPrefab, visualizerInstance;
        public Transform targetTransform;
        bool on;
        public Indicator(GameObject owner, GameObject prefab) { this.owner = owner; visualizerPrefab = prefab; }
        public bool active
        {
            get => on;
            set
            {
                if (on == value && (!value || visualizerInstance)) { if (visualizerInstance && targetTransform) visualizerInstance.transform.position = targetTransform.position; return; }
                on = value;
                if (visualizerInstance) UnityEngine.Object.Destroy(visualizerInstance);
                visualizerInstance = null;
                if (on && visualizerPrefab && targetTransform) visualizerInstance = UnityEngine.Object.Instantiate(visualizerPrefab, targetTransform.position, Quaternion.identity);
            }
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();
        /// <summary>
        /// The target argument is ignored in this stub; the game passes it to the projectile's
        /// target component so that homing parts can use it.
        /// </summary>
        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
            DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f, DamageTypeCombo? damageType = null)
        {
            if (!prefab) return;
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var pc = go.GetComponent<ProjectileController>();
            if (pc) { pc.owner = owner; pc.teamIndex = owner && owner.GetComponent<TeamComponent>() ? owner.GetComponent<TeamComponent>().teamIndex : TeamIndex.None; }
            var pd = go.GetComponent<ProjectileDamage>();
            if (pd) { pd.damage = damage; pd.force = force; pd.crit = crit; pd.damageColorIndex = damageColorIndex; if (damageType.HasValue) pd.damageType = damageType.Value; }
            var ps = go.GetComponent<ProjectileSimple>();
            if (ps && speedOverride > 0f) ps.desiredForwardSpeed = speedOverride;
        }
    }
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public UnityEngine.AddressableAssets.AssetReferenceT<GameObject> ghostPrefabAddress = new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>("");
        public GameObject owner;
        public TeamIndex teamIndex = TeamIndex.None;
        public ProjectileGhostController ghost { get; private set; }
        void Start()
        {
            if (!ghostPrefab) return;
            var g = UnityEngine.Object.Instantiate(ghostPrefab, transform.position, transform.rotation);
            ghost = g.GetComponent<ProjectileGhostController>() ?? g.AddComponent<ProjectileGhostController>();
            ghost.authorityTransform = transform;
        }
    }
    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        void LateUpdate()
        {
            if (!authorityTransform) { Destroy(gameObject); return; }
            transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation);
        }
    }
    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 10f, lifetime = 5f;
        float age;
        void FixedUpdate()
        {
            transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            age += Time.fixedDeltaTime;
            if (age >= lifetime) Destroy(gameObject);
        }
    }
    public class ProjectileOverlapAttack : MonoBehaviour
    {
        public float damageCoefficient = 1f, overlapProcCoefficient = 1f, resetInterval = -1f;
        public GameObject impactEffect;
        public Vector3 forceVector;
        OverlapAttack attack;
        float resetTimer;
        void Start()
        {
            var pc = GetComponent<ProjectileController>(); var pd = GetComponent<ProjectileDamage>();
            attack = new OverlapAttack
            {
                attacker = pc ? pc.owner : null, inflictor = gameObject, teamIndex = pc ? pc.teamIndex : TeamIndex.None,
                damage = (pd ? pd.damage : 0f) * damageCoefficient, procCoefficient = overlapProcCoefficient, isCrit = pd && pd.crit,
                damageType = pd ? pd.damageType : default, hitEffectPrefab = impactEffect, forceVector = forceVector,
                hitBoxGroup = GetComponent<HitBoxGroup>() ?? GetComponentInChildren<HitBoxGroup>(),
            };
        }
        void FixedUpdate()
        {
            if (attack == null) return;
            if (resetInterval > 0f && (resetTimer += Time.fixedDeltaTime) >= resetInterval) { resetTimer = 0f; attack.ResetIgnoredHealthComponents(); }
            attack.Fire();
        }
    }
    /// <summary>
    /// These components have empty bodies in this stub, so projectiles never steer, find targets or
    /// spawn child projectiles, unlike the game's versions, which do.
    /// </summary>
    public class ProjectileSteerTowardTarget : MonoBehaviour { }
    public class ProjectileDirectionalTargetFinder : MonoBehaviour { }
    public class ProjectileFireChildren : MonoBehaviour { }
    public class ProjectileTargetComponent : MonoBehaviour { }
}
