// Stand-in for the game's entity state machines and skills (namespaces RoR2, RoR2.Skills, EntityStates):
// states with their age and the body's components, machines that switch states on the next fixed step
// and honour interrupt priorities, skills with stock, cooldown and activation state (SkillDef,
// SteppedSkillDef, HuntressTrackingSkillDef), and the main state pressing skills from the input bank.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public string typeName;
        public SerializableEntityStateType(Type t) { typeName = t?.AssemblyQualifiedName ?? ""; }
        public SerializableEntityStateType(string name) { typeName = name; }
        public Type stateType
        {
            get { var n = typeName; return string.IsNullOrEmpty(n) ? null : Type.GetType(n) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(n)).FirstOrDefault(t => t != null); }
            set => typeName = value?.AssemblyQualifiedName ?? "";
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age, fixedAge;
        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        /// <summary>
        /// Always true in this stub, so code that should run only with authority runs on every
        /// instance; in the game this is true only where the object has network authority.
        /// </summary>
        protected bool isAuthority => true;
        protected CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;
        protected CharacterMotor characterMotor => outer ? outer.GetComponent<CharacterMotor>() : null;
        protected CharacterDirection characterDirection => outer ? outer.GetComponent<CharacterDirection>() : null;
        protected InputBankTest inputBank => outer ? outer.GetComponent<InputBankTest>() : null;
        protected SkillLocator skillLocator => outer ? outer.GetComponent<SkillLocator>() : null;
        protected ModelLocator modelLocator => outer ? outer.GetComponent<ModelLocator>() : null;
        protected HealthComponent healthComponent => outer ? outer.GetComponent<HealthComponent>() : null;
        protected TeamComponent teamComponent => outer ? outer.GetComponent<TeamComponent>() : null;
        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void OnSerialize(NetworkWriter w) { }
        public virtual void OnDeserialize(NetworkReader r) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        protected static void Destroy(UnityEngine.Object o) => UnityEngine.Object.Destroy(o);
        protected Transform GetModelTransform() { var ml = modelLocator; return ml ? ml.modelTransform : null; }
        protected Animator GetModelAnimator() { var m = GetModelTransform(); return m ? m.GetComponent<Animator>() : null; }
        protected float GetDeltaTime() => Time.fixedDeltaTime;
        /// <summary>
        /// The duration and t arguments are ignored and the rate parameter stays at 1, so the clip
        /// plays at its normal speed; the game's version sets that parameter so the clip spans the
        /// given duration.
        /// </summary>
        protected void PlayAnimation(string layer, string state, string rateParam, float duration, float t = 0f) { var a = GetModelAnimator(); if (a) a.SetFloat(rateParam, 1f); Anim(layer, state); }
        /// <summary>
        /// The crossfade time is ignored and the state starts at once through Animator.Play; the
        /// game's version blends into the state over the crossfade duration.
        /// </summary>
        protected void PlayCrossfade(string layer, string state, float crossfade) => Anim(layer, state);
        protected void PlayCrossfade(string layer, string state, string rateParam, float duration, float crossfade) => PlayAnimation(layer, state, rateParam, duration);
        void Anim(string layer, string state) { var a = GetModelAnimator(); if (a) a.Play(state, Math.Max(0, a.GetLayerIndex(layer))); }
    }

    public class Idle : EntityState { }
    public class Uninitialized : EntityState { }

    public class BaseState : EntityState
    {
        protected float damageStat, moveSpeedStat, attackSpeedStat = 1f, critStat;
        public override void OnEnter()
        {
            var b = characterBody;
            if (b) { damageStat = b.damage; moveSpeedStat = b.moveSpeed; attackSpeedStat = b.attackSpeed; critStat = b.crit; }
        }
        protected Ray GetAimRay() { var ib = inputBank; return ib ? ib.GetAimRay() : new Ray(transform.position, transform.forward); }
        protected bool RollCrit() => characterBody && Util.CheckRoll(critStat);
        protected TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.Neutral;
        /// <summary>
        /// The duration and snap arguments are ignored, and only the facing is turned toward the
        /// flattened aim; the game's version also keeps the body in aim mode for the given
        /// duration.
        /// </summary>
        protected void StartAimMode(float duration = 2f, bool snap = false) { var ib = inputBank; if (ib && characterDirection) { var d = ib.aimDirection; d.y = 0; if (d.sqrMagnitude > 1e-4f) characterDirection.forward = d; } }
        protected HitBoxGroup FindHitBoxGroup(string name) { var m = GetModelTransform(); return m ? m.GetComponentsInChildren<HitBoxGroup>(true).FirstOrDefault(g => g.groupName == name) : null; }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
        /// Whether the skill's button is still held, read from the input bank.
        protected bool IsKeyDownAuthority()
        {
            var sl = skillLocator; var ib = inputBank;
            if (!sl || !ib || activatorSkillSlot == null) return false;
            if (activatorSkillSlot == sl.primary) return ib.skill1.down;
            if (activatorSkillSlot == sl.secondary) return ib.skill2.down;
            if (activatorSkillSlot == sl.utility) return ib.skill3.down;
            if (activatorSkillSlot == sl.special) return ib.skill4.down;
            return false;
        }
    }

    /// The main state: movement from the input bank, the four skill buttons pressing their slots, the walk speed parameter.
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var ib = inputBank; if (!ib) return;
            if (characterMotor) characterMotor.moveDirection = ib.moveVector;
            if (characterDirection) characterDirection.moveVector = ib.moveVector;
            if (ib.jump.justPressed && characterMotor && characterMotor.isGrounded) characterMotor.Jump(1f, 1f);
            var sl = skillLocator; if (!sl) return;
            void Press(GenericSkill s, InputBankTest.ButtonState b)
            {
                if (!s || !s.skillDef) return;
                if (s.skillDef.mustKeyPress ? b.justPressed : b.down) s.ExecuteIfReady();
            }
            Press(sl.primary, ib.skill1); Press(sl.secondary, ib.skill2); Press(sl.utility, ib.skill3); Press(sl.special, ib.skill4);
        }
        /// The animation parameters: the walk animation runs at the body's move speed.
        public override void Update() { base.Update(); var a = GetModelAnimator(); if (a && characterBody) a.SetFloat("walkSpeed", characterBody.moveSpeed); }
    }
    public class SpawnTeleporterState : BaseState { }

    /// Death: the death animation and effects, then the body is removed after a while.
    public class GenericCharacterDeath : BaseState
    {
        protected Transform cachedModelTransform;
        protected virtual float DestroyDelay => 2f;
        public override void OnEnter()
        {
            base.OnEnter();
            cachedModelTransform = GetModelTransform();
            PlayDeathAnimation();
            CreateDeathEffects();
        }
        protected virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) => PlayCrossfade("Body", "Death", crossfadeDuration);
        protected virtual void CreateDeathEffects() { }
        protected void DestroyModel() { if (cachedModelTransform) UnityEngine.Object.Destroy(cachedModelTransform.gameObject); cachedModelTransform = null; }
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= DestroyDelay && gameObject) UnityEngine.Object.Destroy(gameObject); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// A melee swing: its hit box group fires an overlap attack while GetShouldFire allows.
    public class BasicMeleeAttack : BaseState
    {
        public float baseDuration = 1f, duration, damageCoefficient, procCoefficient = 1f, pushAwayForce, hitPauseDuration, shorthopVelocityFromHit, pauseSpeed;
        public string hitBoxGroupName, beginSwingSoundString, beginStateSoundString, mecanimHitboxActiveParameter;
        public GameObject hitEffectPrefab, swingEffectPrefab;
        public NetworkSoundEventDef impactSound;
        public Vector3 forceVector;
        public bool scaleHitPauseDurationAndVelocityWithAttackSpeed, ignoreAttackSpeed, forceForwardVelocity;
        public DamageTypeCombo damageType;
        protected OverlapAttack overlapAttack;
        bool swung;
        public override void OnEnter()
        {
            base.OnEnter();
            duration = ignoreAttackSpeed ? baseDuration : baseDuration / Mathf.Max(0.01f, attackSpeedStat);
            Util.PlaySound(beginStateSoundString, gameObject);
            overlapAttack = new OverlapAttack
            {
                attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(), damage = damageStat * damageCoefficient,
                procCoefficient = procCoefficient, hitEffectPrefab = hitEffectPrefab, forceVector = forceVector, pushAwayForce = pushAwayForce,
                hitBoxGroup = FindHitBoxGroup(hitBoxGroupName), isCrit = RollCrit(), damageType = damageType,
                impactSound = impactSound ? impactSound.index : NetworkSoundEventIndex.Invalid,
            };
            PlayAnimation();
        }
        protected virtual void PlayAnimation() { }
        protected virtual bool GetShouldFire() => fixedAge >= duration * 0.3f && fixedAge <= duration * 0.6f;
        protected virtual void OnMeleeHitAuthority() { }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (GetShouldFire())
            {
                if (!swung) { swung = true; Util.PlaySound(beginSwingSoundString, gameObject); }
                if (overlapAttack.Fire()) OnMeleeHitAuthority();
            }
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.Providence
{
    /// The boss's opening swing; the plug-in reads only its fallback hit effect and impact sound.
    public class SwordSwipe2Melee : BasicMeleeAttack { }
}
// Namespaces the plug-in imports but takes nothing from.
namespace EntityStates.Engi { internal class Namespace { } }
namespace EntityStates.Captain.Weapon { internal class Namespace { } }
namespace EntityStates.Brother { internal class Namespace { } }
namespace EntityStates.Missions.ProvidenceBossEncounter
{
    public class BossDeath : EntityState
    {
        public static event Action onProvidenceDefeatedServer;
        /// The encounter's end: Providence is defeated on the server.
        public static void Defeated() => onProvidenceDefeatedServer?.Invoke();
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public EntityStates.SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public EntityStates.InterruptPriority interruptPriority = EntityStates.InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd, canceledFromSprinting, cancelSprintingOnActivation = true, fullRestockOnAssign = true,
            isCombatSkill = true, mustKeyPress, resetCooldownTimerOnUse, dontAllowPastMaxStocks;
        public virtual bool IsReady(GenericSkill s) => s.stock >= requiredStock;
        public virtual EntityStates.EntityState InstantiateNextState(GenericSkill s)
        {
            var st = EntityStateCatalog.InstantiateState(activationState);
            if (st is EntityStates.BaseSkillState bs) bs.activatorSkillSlot = s;
            return st;
        }
        public virtual void OnExecute(GenericSkill s)
        {
            var m = s.stateMachine;
            if (!m || !m.SetInterruptState(InstantiateNextState(s), interruptPriority)) return;
            if (cancelSprintingOnActivation && s.characterBody) s.characterBody.isSprinting = false;
            s.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) s.rechargeStopwatch = 0f;
        }
    }
    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }
        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;
        public override EntityStates.EntityState InstantiateNextState(GenericSkill s)
        {
            var st = base.InstantiateNextState(s);
            var data = s.stepData;
            if (Time.time - data.lastUse > stepGraceDuration + 1f) data.step = 0;
            if (st is IStepSetter set) set.SetStep(data.step);
            data.step = (data.step + 1) % Mathf.Max(1, stepCount);
            data.lastUse = Time.time;
            return st;
        }
    }
    public class HuntressTrackingSkillDef : SkillDef
    {
        /// Ready only with a tracked target.
        public override bool IsReady(GenericSkill s)
        {
            var t = s.GetComponent<HuntressTracker>();
            return base.IsReady(s) && t && t.GetTrackingTarget();
        }
    }
    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant { public SkillDef skillDef; public UnlockableDef unlockableDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        internal class StepData { public int step; public float lastUse = -999f; }
        public string skillName;
        [SerializeField] private SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }
        public SkillDef baseSkill => skillFamily ? skillFamily.defaultSkillDef : null;
        public int stock;
        public float rechargeStopwatch;
        internal StepData stepData = new StepData();
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        /// <summary>
        /// Only the skill definition's base stock is counted; the game's GenericSkill also adds
        /// bonus stock that the body grants, which this stub never counts.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        /// <summary>
        /// Only the 0.5 s floor is applied, with no cooldown scaling or flat reduction, so a base
        /// interval under 0.5 is raised to 0.5; the game's version applies the body's cooldown
        /// modifiers before that floor and never returns more than the base interval.
        /// </summary>
        public float finalRechargeInterval => Mathf.Max(0.5f, baseRechargeInterval);
        public float cooldownRemaining => stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch;
        public bool IsReady() => skillDef && skillDef.IsReady(this);

        /// Picks the family variant at the given index (the loadout's choice).
        public void SetBaseSkill(SkillDef d) { skillDef = d; stepData = new StepData(); if (d && d.fullRestockOnAssign) stock = maxStock; rechargeStopwatch = 0f; }
        void Awake() { if (!skillDef && baseSkill) SetBaseSkill(baseSkill); }
        public bool ExecuteIfReady()
        {
            if (!IsReady()) return false;
            skillDef.OnExecute(this);
            return true;
        }
        public void AddOneStock() { if (stock < maxStock) stock++; }
        public void DeductStock(int n) => stock = Math.Max(0, stock - n);
        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) return;
            if (skillDef.beginSkillCooldownOnSkillEnd)
            {
                var m = stateMachine;
                if (m && m.state != null && m.state.GetType() == skillDef.activationState.stateType) return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= finalRechargeInterval || baseRechargeInterval <= 0f)
            {
                rechargeStopwatch = baseRechargeInterval <= 0f ? 0f : rechargeStopwatch - finalRechargeInterval;
                stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
            }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable] public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken, keywordToken; public Sprite icon; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "Body";
        public EntityStates.SerializableEntityStateType initialStateType, mainStateType;
        public EntityStates.EntityState state { get; private set; }
        EntityStates.EntityState nextState;
        public bool destroying { get; private set; }
        public static EntityStateMachine FindByCustomName(GameObject go, string name) => go ? go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name) : null;

        void Awake() { state = new EntityStates.Uninitialized { outer = this }; }
        void Start()
        {
            if (state is EntityStates.Uninitialized && nextState == null)
            {
                var body = GetComponent<CharacterBody>();
                var t = customName == "Body" && body && body.preferredInitialStateType.stateType != null ? body.preferredInitialStateType : initialStateType;
                SetState(EntityStateCatalog.InstantiateState(t) ?? new EntityStates.Idle());
            }
        }
        public void SetState(EntityStates.EntityState s)
        {
            nextState = null;
            s.outer = this;
            state?.OnExit();
            state = s;
            s.OnEnter();
        }
        public void SetNextState(EntityStates.EntityState s) { s.outer = this; nextState = s; }
        public void SetNextState(EntityStates.EntityState s, bool now) { if (now) SetState(s); else SetNextState(s); }
        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType) ?? new EntityStates.Idle());
        public bool CanInterruptState(EntityStates.InterruptPriority p) => (nextState ?? state).GetMinimumInterruptPriority() <= p;
        public bool SetInterruptState(EntityStates.EntityState s, EntityStates.InterruptPriority p)
        {
            if (!CanInterruptState(p)) return false;
            SetNextState(s);
            return true;
        }

        void FixedUpdate() => On.RoR2.EntityStateMachine.RunFixedUpdate(this);
        void Update() => On.RoR2.EntityStateMachine.RunUpdate(this);
        internal void FixedUpdateInner()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
        internal void UpdateInner() => state?.Update();
        void OnDestroy() { destroying = true; state?.OnExit(); state = null; }
    }

    public static class EntityStateCatalog
    {
        public static EntityStates.EntityState InstantiateState(EntityStates.SerializableEntityStateType t)
        {
            var ty = t.stateType;
            return ty == null ? null : (EntityStates.EntityState)Activator.CreateInstance(ty);
        }
    }
}
