// Stand-in for the game's character core (namespace RoR2): bodies with stats from their base/level values,
// buffs, health with barrier, teams, damage through HealthComponent raising GlobalEventManager's
// onServerDamageDealt and, on death, onCharacterDeathGlobal, and the death behaviour. Single process:
// server, authority and client are the same.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using KinematicCharacterController;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum HullClassification { Human, Golem, BeetleQueen }
    public enum AttackerFiltering { AlwaysHit, NeverHitSelf }
    public enum DamageColorIndex : byte { Default }
    [Flags] public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2 }
    [Flags] public enum DamageTypeExtended : uint { Generic = 0 }
    public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType t, DamageTypeExtended e, DamageSource s) { damageType = t; damageTypeExtended = e; damageSource = s; }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public override string ToString() => $"{damageType}/{damageSource}";
    }

    public class DamageInfo
    {
        public float damage, procCoefficient = 1f;
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public bool crit, rejected;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        /// Modded damage types (R2API's DamageAPI) carried by this hit.
        internal HashSet<int> moddedDamageTypes = new HashSet<int>();
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public CharacterMaster victimMaster, attackerMaster;
        public GameObject attacker;
        public BodyIndex victimBodyIndex = BodyIndex.None;
        public bool victimIsBoss, victimIsChampion;
        public float damageDealt;
        public DamageReport(DamageInfo info, HealthComponent victim, float dealt)
        {
            damageInfo = info; this.victim = victim; damageDealt = dealt;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimBodyIndex = victimBody ? victimBody.bodyIndex : BodyIndex.None;
            victimIsBoss = victimBody && victimBody.isBoss;
            victimIsChampion = victimBody && victimBody.isChampion;
            attacker = info.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void DamageDealt(DamageReport r) => onServerDamageDealt?.Invoke(r);
        internal static void Death(DamageReport r) => onCharacterDeathGlobal?.Invoke(r);
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health = 100f, shield, barrier;
        public bool alive => health > 0f && !dead;
        bool dead;
        public float fullHealth => body ? body.maxHealth : 100f;
        void Awake() { body = GetComponent<CharacterBody>(); }
        public void AddBarrier(float v) { if (alive) barrier = Mathf.Min(barrier + v, body ? body.maxBarrier : v); }
        public float Heal(float v, object procMask = null) { if (!alive || v <= 0f || health >= fullHealth) return 0; var was = health; health = Mathf.Min(fullHealth, health + v); return health - was; }

        /// Armor scales damage by 100 / (100 + armor); barrier takes it first. Invincibility buffs
        /// reject the hit. A hit that empties health kills.
        public void TakeDamage(DamageInfo info)
        {
            if (!alive || info == null) return;
            if (body && (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || body.HasBuff(RoR2Content.Buffs.Immune))) { info.rejected = true; return; }
            // Crits always double the damage in this stub; the game instead multiplies by the
            // attacker body's crit multiplier.
            float dmg = info.damage * (info.crit ? 2f : 1f);
            float armor = body ? body.armor : 0f;
            // This stub applies armor even when the hit carries DamageType.BypassArmor; the game
            // skips armor for such hits.
            dmg *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            float left = dmg;
            float fromBarrier = Mathf.Min(barrier, left); barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left); shield -= fromShield; left -= fromShield;
            if ((info.damageType.damageType & DamageType.NonLethal) != 0) left = Mathf.Min(left, health - 1f);
            health -= left;
            if (body && body.characterMotor) body.characterMotor.velocity += info.force / Mathf.Max(1f, body.characterMotor.mass);
            var report = new DamageReport(info, this, dmg);
            GlobalEventManager.DamageDealt(report);
            if (health <= 0f && !dead)
            {
                health = 0f; dead = true;
                GlobalEventManager.Death(report);
                var death = GetComponent<CharacterDeathBehavior>();
                if (death) death.OnDeath(); else Destroy(gameObject, 0.1f);
            }
        }
        public void Suicide(GameObject killer = null) { if (alive) TakeDamage(new DamageInfo { damage = health + barrier + shield + 1e6f, attacker = killer, damageType = DamageType.BypassArmor }); }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStates.SerializableEntityStateType deathState;
        public EntityStateMachine deathStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public void OnDeath()
        {
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new EntityStates.Idle());
            if (deathStateMachine && deathState.stateType != null)
                deathStateMachine.SetNextState(EntityStateCatalog.InstantiateState(deathState), true);
            else Destroy(gameObject);
        }
    }
    public class SetStateOnHurt : MonoBehaviour { public bool canBeHitStunned = true, canBeStunned = true, canBeFrozen = true; }
    public class DeathRewards : MonoBehaviour { public uint goldReward; }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack, isDebuff;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool isBoss;
        internal CharacterBody body;
        public CharacterBody GetBody() => body;
        /// Spawns the master's body from its prefab, its feet at pos, on the master's team.
        public CharacterBody SpawnBody(Vector3 pos, Quaternion rot)
        {
            var go = Instantiate(bodyPrefab, pos, rot);
            body = go.GetComponent<CharacterBody>();
            go.transform.position += pos - body.footPosition;   // stands on the spawn point
            body.master = this;
            (go.GetComponent<TeamComponent>() ?? go.AddComponent<TeamComponent>()).teamIndex = teamIndex;
            return body;
        }
        public static readonly List<CharacterMaster> readOnlyInstancesList = new List<CharacterMaster>();
        void Awake() => readOnlyInstancesList.Add(this);
        void OnDestroy() => readOnlyInstancesList.Remove(this);
    }

    /// Spawns a master from its prefab, with its body at position.
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public CharacterMaster Perform()
        {
            var master = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            IgnoreFallDamage = 1, ResistantToAOE = 32, Ungrabbable = 128, ImmuneToExecutes = 256,
        }
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instances);
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken = "", subtitleNameToken = "";
        public float baseMaxHealth = 100f, levelMaxHealth, baseDamage = 12f, levelDamage, baseArmor, levelArmor;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseRegen, levelRegen, baseMaxShield, levelMaxShield;
        public float baseCrit = 1f, levelCrit, baseAttackSpeed = 1f, levelAttackSpeed, baseJumpPower = 15f, levelJumpPower, baseAcceleration = 80f;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        public HullClassification hullClassification;
        public bool isChampion, hideCrosshair, rootMotionInMainState;
        public float mainRootSpeed;
        public BodyFlags bodyFlags;
        public GameObject preferredPodPrefab, defaultCrosshairPrefab;
        public Color bodyColor = Color.white;
        public EntityStates.SerializableEntityStateType preferredInitialStateType;
        public Transform overrideCoreTransform, aimOriginTransform;
        public Texture portraitIcon;
        public uint skinIndex;
        public BodyIndex bodyIndex = BodyIndex.None;
        public CharacterMaster master;
        public bool isPlayerControlled;
        public bool isBoss;

        public float level { get; set; } = 1f;
        /// <summary>
        /// Stats here come only from base plus per-level values; the game's stat recalculation also
        /// folds in items, buffs and multipliers, so it gives different numbers once any of these
        /// apply.
        /// </summary>
        public float maxHealth => baseMaxHealth + levelMaxHealth * (level - 1f);
        public float damage => baseDamage + levelDamage * (level - 1f);
        public float armor => baseArmor + levelArmor * (level - 1f);
        public float regen => baseRegen + levelRegen * (level - 1f);
        public float crit => baseCrit + levelCrit * (level - 1f);
        public float attackSpeed => baseAttackSpeed + levelAttackSpeed * (level - 1f);
        public float moveSpeed => (baseMoveSpeed + levelMoveSpeed * (level - 1f)) * (HasBuff(RoR2Content.Buffs.Entangle) ? 0f : 1f) * (isSprinting ? sprintingSpeedMultiplier : 1f);
        public float jumpPower => baseJumpPower + levelJumpPower * (level - 1f);
        public float maxBarrier => maxHealth + maxShield;
        public float maxShield => baseMaxShield + levelMaxShield * (level - 1f);
        public bool isSprinting { get; set; }
        public bool hasEffectiveAuthority => true;
        public TeamIndex teamIndex => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

        public HealthComponent healthComponent { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public Rigidbody rigidbody { get; private set; }
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();
        public Transform coreTransform => overrideCoreTransform ? overrideCoreTransform : transform;
        public Vector3 corePosition => coreTransform.position;
        public Vector3 footPosition
        {
            get
            {
                var cap = GetComponent<CapsuleCollider>();
                return cap ? transform.TransformPoint(cap.center - Vector3.up * cap.height * 0.5f) : transform.position;
            }
        }
        public float radius { get { var cap = GetComponent<CapsuleCollider>(); return cap ? cap.radius * Mathf.Abs(transform.lossyScale.x) : 1f; } }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public string GetDisplayName() => Language.GetString(baseNameToken);

        readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        readonly List<(BuffIndex b, float until)> timed = new List<(BuffIndex, float)>();
        public int GetBuffCount(BuffIndex i) => buffs.TryGetValue(i, out var n) ? n : 0;
        public int GetBuffCount(BuffDef d) => d ? GetBuffCount(d.buffIndex) : 0;
        public bool HasBuff(BuffIndex i) => GetBuffCount(i) > 0;
        public bool HasBuff(BuffDef d) => d && HasBuff(d.buffIndex);
        public void SetBuffCount(BuffIndex i, int n) { if (i != BuffIndex.None) buffs[i] = Math.Max(0, n); }
        public void AddBuff(BuffIndex i)
        {
            if (i == BuffIndex.None) return;
            var def = BuffCatalog.GetBuffDef(i);
            SetBuffCount(i, def && !def.canStack ? 1 : GetBuffCount(i) + 1);
        }
        public void AddBuff(BuffDef d) { if (d) AddBuff(d.buffIndex); }
        public void RemoveBuff(BuffIndex i) => SetBuffCount(i, GetBuffCount(i) - 1);
        public void AddTimedBuff(BuffDef d, float secs) { if (!d) return; AddBuff(d.buffIndex); timed.Add((d.buffIndex, Time.time + secs)); }
        public bool RollCrit() => Util.CheckRoll(crit);

        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            inputBank = GetComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            teamComponent = GetComponent<TeamComponent>();
            rigidbody = GetComponent<Rigidbody>();
            instances.Add(this);
        }
        void Start()
        {
            if (healthComponent) healthComponent.health = maxHealth;
            var cm = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (cm) cm.body = this;
            onBodyStartGlobal?.Invoke(this);
        }
        void FixedUpdate()
        {
            for (int i = timed.Count - 1; i >= 0; i--)
                if (Time.time >= timed[i].until) { RemoveBuff(timed[i].b); timed.RemoveAt(i); }
            if (healthComponent && healthComponent.alive)
            {
                healthComponent.Heal(regen * Time.fixedDeltaTime);
                // Barrier decays over 30 s of its maximum.
                healthComponent.barrier = Mathf.Max(0f, healthComponent.barrier - maxBarrier / 30f * Time.fixedDeltaTime);
            }
        }
        void OnDestroy() { instances.Remove(this); }
    }
}
