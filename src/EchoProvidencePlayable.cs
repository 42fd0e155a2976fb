/*
 * Builds a playable survivor by cloning a boss body prefab loaded through Addressables, then
 * rewriting its stats, size, collider, camera, interaction, death state, skills and text. Awake
 * binds every config entry first, then runs Build. If Build throws, the later subsystem
 * initialisers are skipped; otherwise each one runs inside its own error guard. Build shrinks the
 * clone and re-centres its capsule before the clone cards, effects and skills are made, because
 * the recorded sizeScale feeds ScaledCard and Fx.Init. Static fields hold the prefab, config
 * entries, projectiles and skill defs for other classes to read, and the projectile properties
 * fall back to the green palette when the current one has none.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using R2API;
using EntityStates;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// BepInPlugin registers the class with BepInEx under the constants below. Each HardDependency
    /// means BepInEx will not load this plugin unless that R2API module is present, so the content,
    /// prefab, language, damage type and networking APIs used here can be assumed to exist.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    public class EchoProvidencePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names this plugin's config file after the GUID, so changing it starts a fresh
        /// config file and drops any values the user has set.
        /// </summary>
        public const string GUID = "com.dravara.EchoOfProvidencePlayable";
        public const string NAME = "EchoOfProvidencePlayable";
        public const string VERSION = "1.2.1";
        /// <summary>
        /// Addressable path prefix for the DLC assets. Build, SetupSwing and MakeSkill prepend it
        /// to file names when loading.
        /// </summary>
        const string P = "RoR2/DLC4/";
        /// <summary>
        /// Prefix for every language token registered here. The name, description, keyword and
        /// skill tokens are all built as TOK plus a suffix, so the skill keyword arrays have to use
        /// the same prefix to match the KW entries.
        /// </summary>
        internal const string TOK = "DRAVARA_ECHOPROV_";

        /// <summary>
        /// Instance and Log are assigned at the start of Awake, so they are only valid once the
        /// plugin has loaded. Load, Shrink and the other helpers log through Log.
        /// </summary>
        internal static EchoProvidencePlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Set by Build to the cloned survivor body. It stays null if Build throws before the clone
        /// is made.
        /// </summary>
        internal static GameObject bodyPrefab;

        /// <summary>
        /// Instance entries are read only while Build runs, so changing them takes effect on the
        /// next launch. The internal static entries further down are also visible to other classes
        /// in the assembly.
        /// </summary>
        ConfigEntry<float> cHealth, cHealthLvl, cDamage, cDamageLvl, cArmor, cSpeed, cRegen;
        ConfigEntry<float> cRegenLvl, cdPrimary, cdSecondary, cdSecondaryAlt;
        ConfigEntry<float> cdUtility, cdSpecial, cdSpecialLaser, cdSpecialUlt;
        ConfigEntry<int> cUltCurse;
        ConfigEntry<float> cHeight, cJump;
        ConfigEntry<bool> cDump;
        internal static ConfigEntry<float> cAbilitySpeed;
        internal static ConfigEntry<float> cSwingDamage, cSwingDuration, cDashDistance;
        /// <summary>
        /// Each projectile property reads the current palette's prefab and falls back to the green
        /// one when that is null. This means a palette missing a prefab still fires something,
        /// provided SetupSwing filled in the green entry.
        /// </summary>
        internal static GameObject slashProjectile => Fx.Cur.slashProjectile ?? Fx.Green.slashProjectile;
        internal static GameObject soulProjectile => Fx.Cur.soulProjectile ?? Fx.Green.soulProjectile;
        internal static GameObject slashHitEffect => Fx.Cur.slashHitEffect ?? Fx.Green.slashHitEffect;
        /// <summary>
        /// Spawns a throwaway camera shake at a world position. The object destroys itself half a
        /// second after the shake ends; for example, a 0.4 s shake is removed at 0.9 s. Any
        /// exception is swallowed, so a failed shake never interrupts the skill that asked for it.
        /// </summary>
        internal static void Shake(Vector3 pos, float amplitude, float duration, float radius = 30f)
        {
            try
            {
                var go = new GameObject("EchoShake");
                go.transform.position = pos;
                var se = go.AddComponent<ShakeEmitter>();
                // The frequency is fixed at 30 and only the amplitude comes from the caller.
                se.wave = new Wave { amplitude = amplitude, frequency = 30f, cycleOffset = 0f };
                se.duration = duration;
                se.radius = radius;
                // Decay makes the amplitude fall off over the duration instead of cutting out
                // abruptly.
                se.amplitudeTimeDecay = true;
                UnityEngine.Object.Destroy(go, duration + 0.5f);
            }
            catch { }
        }
        internal static ConfigEntry<float> cUmbraLifetime;
        /// <summary>
        /// SetupSwing gives the model's HitBoxGroup this name, so anything that looks the group up
        /// by name has to use this constant.
        /// </summary>
        internal const string SwingHitboxGroup = "EchoSwing";
        internal static GameObject swingHitEffect;
        internal static NetworkSoundEventDef swingImpactSound;
        internal static SkillDef meteorDef, blinkDef;
        /// <summary>
        /// Stays at 1 when Shrink returns early (TargetHeight 0, no capsule, or a capsule no taller
        /// than the target). ScaledCard shrinks clone bodies only when it is below 1.
        /// </summary>
        internal static float sizeScale = 1f;   // Scale applied to the body; spawned copies are shrunk by it too.
        internal static ConfigEntry<bool> cUnlockAll;
        internal static ConfigEntry<float> cSlashDamage, cSlashSpeed, cSlashRange;
        internal static ConfigEntry<float> cJudgementRadius, cJudgementDamage, cJudgementFlareDamage;
        internal static ConfigEntry<int> cJudgementFlares;
        internal static ConfigEntry<float> cWurmScale, cWurmCallSpan, cWurmCallHeight, cWurmCallSpeed, cWurmCallRadius, cWurmCallDamage, cdWurmCall;
        internal static ConfigEntry<float> cGlaiveDamage, cGlaiveRange, cGlaiveSpeed, cdGlaive;
        internal static ConfigEntry<int> cGlaiveTargets;
        internal static ConfigEntry<float> cMeteorMinDamage, cMeteorMaxDamage, cMeteorMinRadius, cMeteorMaxRadius, cMeteorMaxCharge, cMeteorFallTime, cMeteorRange, cdMeteor;
        internal static ConfigEntry<float> cGlaivePassDamage, cGlaivePassRadius;
        internal static ConfigEntry<float> cBurrowDuration, cBurrowSpeed, cBurrowEntryDamage, cBurrowExitDamage, cBurrowExitRadius, cdBurrow;
        internal static ConfigEntry<float> cSoulMult, cSoulWidth, cSoulArmTilt, cSoulOrbSize;
        internal static ConfigEntry<bool> cSoulInfinite;
        internal static ConfigEntry<float> cDelugeMinRadius, cDelugeMaxRadius, cDelugeMinDuration, cDelugeMaxDuration, cDelugeMaxCharge, cDelugeDps, cdDeluge, cDelugeBarrier;
        internal static ConfigEntry<float> cCleaveHold, cWalkAnimSpeed, cCapeScale, cCapeStiffness;
        internal static ConfigEntry<float> cCleaveContactDamage, cCleaveEchoDamage, cCleaveEchoDelay, cCleaveWidth;
        internal static ConfigEntry<bool> cAutoTest;
        internal static ConfigEntry<int> cCollapsePillars;
        internal static ConfigEntry<float> cCollapsePillarScale, cCollapseSpacing, cCollapsePillarRadius, cCollapseRiseDamage, cCollapseExplosionRadius, cCollapseExplosionDamage;
        internal static ConfigEntry<float> cBlinkKillCooldownCut, cBlinkSlashDamage, cBlinkExplosionDamage, cBlinkExplosionRadius, cBlinkRange, cdBlink;
        internal static ConfigEntry<string> cAutoTestMode;

        /// <summary>
        /// Plugin entry point. The order matters: config entries must exist before Build reads
        /// them, and the hooks and subsystems only make sense once the body and skills they work on
        /// are registered.
        /// </summary>
        void Awake()
        {
            // Local guard that logs a failure with its label and then carries on, so one broken
            // subsystem does not stop the others from initialising.
            void Try(string what, System.Action l) { try { l(); } catch (Exception e) { Log.LogError("Failed to set up " + what + ": " + e); } }
            Log = Logger;
            Instance = this;
            BindConfig();
            // A failed Build is fatal to the plugin. The early return skips the hooks, souls,
            // refund, hold and dialogue setup as well as the success message, because all of them
            // depend on the body prefab and skill defs.
            try { Build(); }
            catch (Exception e) { Log.LogError("Failed to build Echo of Providence survivor: " + e); return; }
            Try("hooks", Hooks.Init);
            Try("souls", Souls.Init);
            Try("Blink Strike refund", BlinkRefund.Init);
            Try("Ghastly Cleave hold", CleaveHold.Init);
            Try("dialogue", Lore.Init);
            // The test driver is attached to the plugin's own GameObject, and only when the Debug
            // AutoTest entry is on.
            if (cAutoTest.Value) gameObject.AddComponent<AutoTest>();
            Log.LogInfo("Echo of Providence survivor registered.");
        }

        /// <summary>
        /// Binds each setting with its section, key, default and description. A default is used
        /// only when the config file has no value yet, and the section/key pair is what the file
        /// stores, so renaming either orphans any value a user has already set.
        /// </summary>
        void BindConfig()
        {
            cHealth = Config.Bind("Stats", "BaseHealth", 180f, "");
            cHealthLvl = Config.Bind("Stats", "HealthPerLevel", 54f, "");
            cDamage = Config.Bind("Stats", "BaseDamage", 12f, "");
            cDamageLvl = Config.Bind("Stats", "DamagePerLevel", 2.4f, "");
            cArmor = Config.Bind("Stats", "Armor", 20f, "");
            cSpeed = Config.Bind("Stats", "MoveSpeed", 7f, "Commando/False Son = 7");
            cJump = Config.Bind("Stats", "JumpPower", 15f, "Commando = 15");
            // A value of 0 or less makes Shrink return before scaling anything, so the boss-sized
            // capsule and model are kept.
            cHeight = Config.Bind("Size", "TargetHeight", 3f, "Collision height in metres. Commando ~1.8, Loader/False Son ~2.4. Set 0 to keep boss size.");
            cAbilitySpeed = Config.Bind("Balance", "AbilityTimeScale", 0.55f, "Multiplier on wind-up/channel durations of the boss abilities (lower = snappier).");
            // With the default of 0, BuildSkills picks the primary description that leaves out the
            // melee damage figure.
            cSwingDamage = Config.Bind("Primary", "SwingDamage", 0f, "Melee hit damage coefficient.");
            cSlashDamage = Config.Bind("Primary", "SlashProjectileDamage", 3.5f, "Damage coefficient of the flying malachite slash each swing launches.");
            cSlashSpeed = Config.Bind("Primary", "SlashProjectileSpeed", 85f, "");
            cSlashRange = Config.Bind("Primary", "SlashProjectileRange", 40f, "Metres the slash travels before fading.");
            cJudgementRadius = Config.Bind("Special", "JudgementRadius", 16f, "");
            cJudgementDamage = Config.Bind("Special", "JudgementDamage", 7f, "");
            cJudgementFlares = Config.Bind("Special", "JudgementFlareCount", 6, "");
            cJudgementFlareDamage = Config.Bind("Special", "JudgementFlareDamage", 1.5f, "");
            cDashDistance = Config.Bind("Utility", "DashDistance", 24f, "Ghastly Cleave dash distance (m).");
            cUmbraLifetime = Config.Bind("Balance", "UmbraLifetime", 8f, "Seconds a summoned Echoing Umbra lasts.");
            cSwingDuration = Config.Bind("Primary", "SwingDuration", 1.2f, "Seconds per swing at 1.0 attack speed.");
            cRegen = Config.Bind("Stats", "BaseRegen", 1.5f, "");
            cRegenLvl = Config.Bind("Stats", "RegenPerLevel", 0.3f, "");
            cdPrimary = Config.Bind("Cooldowns2", "Secondary_BladeLunge", 4f, "");
            cdSecondary = Config.Bind("Cooldowns2", "SecondaryAlt_DownwardBarrage", 7f, "");
            cdSecondaryAlt = Config.Bind("Cooldowns2", "SecondaryAlt_SunderingSlam", 5f, "");
            cdUtility = Config.Bind("Utility", "Cooldown", 6f, "Ghastly Cleave cooldown (1 charge).");
            cdBlink = Config.Bind("Secondary", "BlinkStrikeCooldown", 10f, "Blink Strike cooldown. A kill with the slash refunds the charge.");
            cBlinkSlashDamage = Config.Bind("Secondary", "SlashDamage", 10f, "Overhead slash damage on the target.");
            cBlinkExplosionDamage = Config.Bind("Secondary", "ExplosionDamage", 2.5f, "Impact explosion damage.");
            cBlinkExplosionRadius = Config.Bind("Secondary", "ExplosionRadius", 6f, "Impact explosion radius (m).");
            cBlinkKillCooldownCut = Config.Bind("Secondary", "KillCooldownCut", 0.5f, "Fraction of the remaining cooldown removed when the slash kills (0.5 = halve it).");
            cBlinkRange = Config.Bind("Secondary", "NoTargetBlinkRange", 12f, "Blink distance when no enemy is targeted.");
            cCleaveContactDamage = Config.Bind("Utility", "DashDamage", 1.5f, "Damage to enemies you dash through.");
            cCleaveEchoDamage = Config.Bind("Utility", "EchoDamage", 5f, "Damage of the Echo's delayed cleave along the path.");
            cCleaveEchoDelay = Config.Bind("Utility", "EchoDelay", 0.85f, "Seconds after the dash starts before the Echo follows.");
            cCapeScale = Config.Bind("Size", "CapeLength", 0.8f, "Cape size multiplier (1 = boss cape).");
            cCapeStiffness = Config.Bind("Size", "CapeStiffness", 0.4f, "How firmly the cape follows the body (0 = floppy, 1 = rigid).");
            cWalkAnimSpeed = Config.Bind("Stats", "WalkAnimationSpeed", 1.5f, "Multiplier on the walk/run animation speed.");
            cCleaveHold = Config.Bind("Utility", "DashHoldDuration", 0.5f, "Minimum seconds enemies you dash through are rooted (always at least long enough for the Echo to reach them).");
            cCleaveWidth = Config.Bind("Utility", "EchoCleaveWidth", 5f, "Width (m) of the Echo's cleave along the path.");
            cUnlockAll = Config.Bind("Unlocks", "UnlockAll", false, "Skip the achievements: the Echo, his skins and alternate abilities are all available from the start.");
            cAutoTest = Config.Bind("Debug", "AutoTest", false, "Dev only: auto-start a run, demo the kit, capture screenshots, quit.");
            cAutoTestMode = Config.Bind("Debug", "AutoTestMode", "kit", "Dev only: kit | gallery | skin");
            cdSpecial = Config.Bind("Special", "CollapseCooldown", 10f, "");

            cWurmScale = Config.Bind("Wurm", "WurmSize", 0.1f, "Size of the Gilded Wurm (1 = its boss-fight size, ~57m long at 0.3).");
            cdWurmCall = Config.Bind("Wurm", "WurmCallCooldown", 10f, "Wurm Call (special) cooldown.");
            cWurmCallDamage = Config.Bind("Wurm", "WurmCallDamage", 6f, "Damage coefficient of the wurm's breach.");
            cWurmCallRadius = Config.Bind("Wurm", "WurmCallHitRadius", 3.5f, "Hit size around the wurm's head (m).");
            cWurmCallSpan = Config.Bind("Wurm", "WurmCallDistance", 24f, "How far the wurm's arc carries (m).");
            cWurmCallHeight = Config.Bind("Wurm", "WurmCallHeight", 9f, "Height of the wurm's arc (m).");
            cWurmCallSpeed = Config.Bind("Wurm", "WurmCallSpeed", 34f, "Wurm travel speed (m/s).");
            cdGlaive = Config.Bind("Wurm", "WurmGlaiveCooldown", 9f, "Wurm Glaive (secondary) cooldown.");
            cGlaiveDamage = Config.Bind("Wurm", "WurmGlaiveDamage", 6f, "Damage per hit (+10% per bounce).");
            cGlaiveTargets = Config.Bind("Wurm", "WurmGlaiveTargets", 3, "How many enemies the wurm hits.");
            cGlaiveRange = Config.Bind("Wurm", "WurmGlaiveBounceRange", 50f, "How far it looks for the next (furthest) target (m).");
            cGlaiveSpeed = Config.Bind("Wurm", "WurmGlaiveSpeed", 34f, "Wurm speed (m/s).");
            cGlaivePassDamage = Config.Bind("Wurm", "WurmGlaivePassDamage", 2.5f, "Damage to enemies the wurm swims through on its way (once each per cast).");
            cGlaivePassRadius = Config.Bind("Wurm", "WurmGlavePassRadius", 2.5f, "How close to the wurm's head counts as swimming through (m).");
            cdBurrow = Config.Bind("Wurm", "BurrowCooldown", 7f, "Burrowing Wurm (utility) cooldown.");
            cBurrowDuration = Config.Bind("Wurm", "BurrowDuration", 0.55f, "Seconds underground.");
            cBurrowSpeed = Config.Bind("Wurm", "BurrowSpeed", 34f, "Travel speed underground (m/s).");
            cBurrowEntryDamage = Config.Bind("Wurm", "BurrowEntryDamage", 2f, "Damage where you dive in.");
            cBurrowExitDamage = Config.Bind("Wurm", "BurrowEruptDamage", 5f, "Damage of the eruption.");
            cBurrowExitRadius = Config.Bind("Wurm", "BurrowEruptRadius", 7f, "Eruption radius (m).");

            cdMeteor = Config.Bind("SpecialMeteor", "MeteorCooldown", 12f, "Malachite Meteor cooldown.");
            cMeteorMinDamage = Config.Bind("SpecialMeteor", "MeteorMinDamage", 4f, "Damage on a tap.");
            cMeteorMaxDamage = Config.Bind("SpecialMeteor", "MeteorMaxDamage", 20f, "Damage at full charge.");
            cMeteorMinRadius = Config.Bind("SpecialMeteor", "MeteorMinRadius", 6f, "Blast radius on a tap (m).");
            cMeteorMaxRadius = Config.Bind("SpecialMeteor", "MeteorMaxRadius", 13f, "Blast radius at full charge (m).");
            cMeteorMaxCharge = Config.Bind("SpecialMeteor", "MeteorMaxChargeTime", 2.5f, "Seconds of holding to reach full charge.");
            cMeteorRange = Config.Bind("SpecialMeteor", "MeteorRange", 120f, "How far away you can aim the meteor (m).");
            cMeteorFallTime = Config.Bind("SpecialMeteor", "MeteorFallTime", 0.8f, "How long the meteor takes to land after release (s).");

            cdDeluge = Config.Bind("SpecialAlt", "DelugeCooldown", 14f, "Alternate special cooldown.");
            cDelugeMaxCharge = Config.Bind("SpecialAlt", "DelugeMaxChargeTime", 3.5f, "Seconds of holding to reach full charge.");
            cDelugeMinRadius = Config.Bind("SpecialAlt", "DelugeMinRadius", 4f, "Storm radius on a tap (m).");
            cDelugeMaxRadius = Config.Bind("SpecialAlt", "DelugeMaxRadius", 32f, "Storm radius at full charge (m).");
            cDelugeMinDuration = Config.Bind("SpecialAlt", "DelugeMinDuration", 1.5f, "Storm length on a tap (s).");
            cDelugeMaxDuration = Config.Bind("SpecialAlt", "DelugeMaxDuration", 6f, "Storm length at full charge (s).");
            cSoulMult = Config.Bind("Passive", "SoulCleaveMultiplier", 3f, "Damage of the soul cleave, as a multiple of the normal slash.");
            cSoulArmTilt = Config.Bind("Passive", "SoulCleaveArmTilt", -50f, "How far the sword arm is turned to make the soul cleave swing flat (degrees).");
            cSoulInfinite = Config.Bind("Passive", "InfiniteSouls", false, "Testing: always have full souls, so every basic attack is a soul cleave.");
            cSoulOrbSize = Config.Bind("Passive", "SoulOrbSize", 0.6f, "Size of the soul flames circling him (metres).");
            cSoulWidth = Config.Bind("Passive", "SoulCleaveWidth", 1.8f, "How much wider the soul cleave is than the normal slash.");

            cDelugeBarrier = Config.Bind("SpecialAlt", "DelugeBarrier", 0.33f, "Barrier gained when you start charging, as a fraction of max health (Seeker's Meditate uses 0.33).");
            cDelugeDps = Config.Bind("SpecialAlt", "DelugeDamagePerSecond", 2.5f, "Damage coefficient per second to everything in the storm.");

            cCollapsePillarScale = Config.Bind("Special", "CollapsePillarVisualScale", 1.3f, "Visual size of the pillars.");
            cCollapsePillars = Config.Bind("Special", "CollapsePillars", 8, "Number of pillars in the line.");
            cCollapseSpacing = Config.Bind("Special", "CollapseSpacing", 3.5f, "Metres between pillars.");
            cCollapsePillarRadius = Config.Bind("Special", "CollapsePillarRadius", 4f, "Hit radius of each pillar as it erupts.");
            cCollapseRiseDamage = Config.Bind("Special", "CollapsePillarDamage", 1.5f, "Damage when a pillar erupts under an enemy.");
            cCollapseExplosionRadius = Config.Bind("Special", "CollapseExplosionRadius", 6f, "Radius of each pillar's detonation.");
            cCollapseExplosionDamage = Config.Bind("Special", "CollapseExplosionDamage", 3f, "Damage of each pillar's detonation.");
            cdSpecialLaser = Config.Bind("Cooldowns2", "SpecialAlt_LaserClones", 16f, "");
            cdSpecialUlt = Config.Bind("Cooldowns2", "SpecialAlt_FinalPulse", 30f, "");
            // -1 is a sentinel. CopyPulseSettings overwrites the curse only when this value is 0
            // or more, and otherwise keeps whatever the controller ended up with.
            cUltCurse = Config.Bind("Balance", "FinalPulseCurseStacks", -1, "Permanent Curse stacks Final Pulse applies to enemies. -1 = use the boss's value.");
            // When on, Build logs the untouched boss prefab through Dump and Diag.Run before any
            // of it is changed.
            cDump = Config.Bind("Debug", "DumpBodyInfo", false, "Write ProvBody component/skill info to the BepInEx log on load.");
        }

        /// <summary>
        /// Loads an Addressables asset synchronously; WaitForCompletion blocks until it is ready. A
        /// thrown exception is logged as a warning and turned into null, so every caller tests the
        /// result before using it.
        /// </summary>
        internal static T Load<T>(string key) where T : UnityEngine.Object
        {
            try { var h = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(key); return h.WaitForCompletion(); }
            catch (Exception e) { Log.LogWarning("Could not load " + key + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Builds and registers the survivor. The order is: load and clone the boss, strip and
        /// restat it, fix size, capsule and aim, then add camera and interaction, pulse settings,
        /// the swing, the tracker, effects, unlocks and skills. After that come the display and
        /// skins, the death state, the text and finally the SurvivorDef. Any throw here aborts the
        /// whole plugin in Awake, except inside the skin block, which catches its own errors.
        /// </summary>
        void Build()
        {
            // Keyword definitions, shown in the coloured tooltips.
            void KW(string id, string name, string text) =>
                LanguageAPI.Add(TOK + "KEYWORD_" + id,
                    "<style=cKeywordName>" + name + "</style><style=cSub>" + text + "</style>");
            // The boss prefab is required. Throwing here, rather than returning, lets Awake log
            // the failure and skip everything that needs the body.
            var orig = Load<GameObject>(P + "ProvBody.prefab");
            if (!orig) throw new Exception("ProvBody.prefab not found - is Hallowed Concepts installed?");
            // Runs on the original, before cloning, so the log shows the boss's own components and
            // values.
            if (cDump.Value) { Dump(orig); Diag.Run(orig); }

            // R2API's InstantiateClone copies the prefab and, by default, registers it for
            // networking, which the body needs. The display clone below passes false instead.
            bodyPrefab = orig.InstantiateClone("EchoProvidencePlayerBody");
            bodyPrefab.AddComponent<EchoProvPlayerMarker>();

            var ni = bodyPrefab.GetComponent<NetworkIdentity>();
            // With local player authority, the owning client's NetworkIdentity is allowed to drive
            // this body rather than only the server.
            if (ni) ni.localPlayerAuthority = true;

            // DestroyImmediate removes the copied components at once, so later GetComponent calls
            // on the prefab no longer find them. A deferred Destroy would leave them visible for
            // the rest of setup.
            foreach (var dr in bodyPrefab.GetComponents<DeathRewards>()) UnityEngine.Object.DestroyImmediate(dr);
            foreach (var suck in bodyPrefab.GetComponents<ProvidenceSuckerController>()) UnityEngine.Object.DestroyImmediate(suck);
            var body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = TOK + "NAME";
            body.subtitleNameToken = TOK + "SUBTITLE";
            // Health, damage, armor, speed and regen come from config. Per-level growth is set
            // only for health, damage and regen; armor, speed, shield, crit, attack speed and jump
            // power are given zero growth.
            body.baseMaxHealth = cHealth.Value;
            body.levelMaxHealth = cHealthLvl.Value;
            body.baseDamage = cDamage.Value;
            body.levelDamage = cDamageLvl.Value;
            body.baseArmor = cArmor.Value;
            body.levelArmor = 0f;
            body.baseMoveSpeed = cSpeed.Value;
            body.levelMoveSpeed = 0f;
            body.baseRegen = cRegen.Value;
            body.levelRegen = cRegenLvl.Value;
            body.baseMaxShield = 0f;
            body.levelMaxShield = 0f;
            // Crit is measured in percent here, so the body starts with a flat 1% crit chance that
            // does not rise with level.
            body.baseCrit = 1f;
            body.levelCrit = 0f;
            body.baseAttackSpeed = 1f;
            body.levelAttackSpeed = 0f;
            body.baseJumpCount = 1;
            body.baseJumpPower = cJump.Value;
            body.levelJumpPower = 0f;
            body.baseAcceleration = 80f;
            body.hullClassification = RoR2.HullClassification.Human;
            var motor = bodyPrefab.GetComponent<CharacterMotor>();
            // Mass and air control are set only if the clone has a CharacterMotor.
            if (motor) { motor.mass = 100f; motor.airControl = 0.25f; }
            // Applies to every SetStateOnHurt on the body: ordinary hits never flinch it, while
            // stun and freeze effects still work.
            foreach (var soh in bodyPrefab.GetComponents<SetStateOnHurt>())
            {
                soh.canBeHitStunned = false;          // no flinch
                soh.canBeStunned = true; soh.canBeFrozen = true;
            }
            body.sprintingSpeedMultiplier = 1.45f;
            body.isChampion = false;
            // Clears every flag bit present in the mask and keeps the others. IgnoreFallDamage is
            // then set on the next line whatever the mask did.
            body.bodyFlags &= ~(CharacterBody.BodyFlags)0x62C11004;
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            // With no pod prefab, the spawn does not use a pod; the entry instead comes from
            // preferredInitialStateType set further down.
            body.preferredPodPrefab = null;
            body.hideCrosshair = false;
            var cross = Load<GameObject>("RoR2/Base/UI/StandardCrosshair.prefab");
            // If the standard crosshair fails to load, the crosshair the boss came with is kept.
            if (cross) body.defaultCrosshairPrefab = cross;
            // The same colour becomes the survivor's primaryColor in the SurvivorDef below.
            body.bodyColor = new Color(0.35f, 0.95f, 0.65f);

            // Start the body machine straight in its main state.
            foreach (var esm in bodyPrefab.GetComponents<EntityStateMachine>())
                if (esm.customName == "Body") esm.initialStateType = esm.mainStateType;
            // Spawn intro state.
            ContentAddition.AddEntityState<EchoSpawnIntro>(out _);
            // The intro state is registered with R2API just above, so the entity state catalog
            // knows the type before the body refers to it.
            body.preferredInitialStateType = new EntityStates.SerializableEntityStateType(typeof(EchoSpawnIntro));

            // The order is required. Shrink scales the capsule first, CenterCapsule then moves the
            // scaled capsule onto the root, and FixCoreAndAim measures against the centred
            // capsule. Running them in another order would leave the core and aim point at the
            // wrong height.
            Shrink(bodyPrefab);
            CenterCapsule(bodyPrefab);
            FixCoreAndAim(bodyPrefab);

            // Camera.
            var ctp = bodyPrefab.GetComponent<CameraTargetParams>();
            // If the clone has no camera parameters, a component is added, and Loader's parameters
            // are borrowed, or Commando's if Loader fails to load. When both fail, the existing
            // parameters stay as they are.
            if (!ctp) ctp = bodyPrefab.AddComponent<CameraTargetParams>();
            var look = Load<GameObject>("RoR2/Base/Loader/LoaderBody.prefab") ?? Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            if (look && look.GetComponent<CameraTargetParams>()) ctp.cameraParams = look.GetComponent<CameraTargetParams>().cameraParams;
            // Allow interacting with world objects such as shrines.
            if (!bodyPrefab.GetComponent<Interactor>()) { var vi = bodyPrefab.AddComponent<Interactor>(); vi.maxInteractionDistance = 5; }
            // Components are added only when missing, so any existing InteractionDriver or
            // EquipmentSlot on the clone keeps its own settings. The slot lets the body hold and
            // use equipment.
            if (!bodyPrefab.GetComponent<InteractionDriver>()) { var vd = bodyPrefab.AddComponent<InteractionDriver>(); vd.highlightInteractor = true; }
            if (!bodyPrefab.GetComponent<EquipmentSlot>()) bodyPrefab.AddComponent<EquipmentSlot>();
            // These run after Shrink, so ScaledCard inside CopyPulseSettings and Fx.Init both see
            // the final sizeScale.
            CopyPulseSettings();
            SetupSwing();
            SetupTracker();
            Fx.Init(sizeScale);
            Unlocks.Init();
            Souls.InitBuff();
            // Skills come last in this group. Unlocks.Init has to run first because BuildSkills
            // asks Unlocks for each variant's unlockable, and SetupTracker has to run first
            // because the HuntressTrackingSkillDef variants target through the HuntressTracker it
            // adds.
            BuildSkills();

            // Display prefab for character select.
            GameObject display = null;
            // The display comes from the original boss model, not the shrunk clone, so it is
            // scaled by sizeScale explicitly on the next lines. If the original has no model
            // transform, display stays null.
            var modelLocator = orig.GetComponent<ModelLocator>();
            if (modelLocator && modelLocator.modelTransform)
            {
                // The display is only shown on the menu, so it is cloned without network
                // registration, and its colliders and footstep handlers are turned off.
                display = modelLocator.modelTransform.gameObject.InstantiateClone("EchoProvidencePlayerDisplay", false);
                display.transform.localScale *= sizeScale;
                foreach (var c in display.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                foreach (var fs in display.GetComponentsInChildren<FootstepHandler>(true)) fs.enabled = false;
                display.AddComponent<EchoDisplayIntro>();
            }
            // Re-skin after the display clone, so the character-select screen matches.
            try
            {
                var ml0 = bodyPrefab.GetComponent<ModelLocator>();
                // Skins receive both the body model and the display, which may be null. Any
                // failure is logged as an error and Build continues with the default look.
                if (ml0 && ml0.modelTransform) Skins.Build(ml0.modelTransform.gameObject, display);
            }
            catch (Exception e) { Log.LogError("skins: " + e); }
            ContentAddition.AddEntityState<EchoDeathState>(out _);
            // The death state is registered first, then attached to an existing or newly added
            // death behaviour. If no state machine is set, the "Body" machine is used, which is
            // the one the skills run on.
            var deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>() ?? bodyPrefab.AddComponent<CharacterDeathBehavior>();
            deathBehavior.deathState = new EntityStates.SerializableEntityStateType(typeof(EchoDeathState));
            if (!deathBehavior.deathStateMachine) deathBehavior.deathStateMachine = EntityStateMachine.FindByCustomName(bodyPrefab, "Body");
            
            // Character select text.
            LanguageAPI.Add(TOK + "NAME", "Echo of Providence");
            LanguageAPI.Add(TOK + "SUBTITLE", "Fading Memory");
            // The description is plain text with colour markup. Unlike the skill descriptions, it
            // does not read any config value, so its wording stays the same when settings change.
            LanguageAPI.Add(TOK + "DESC", "The Echo of Providence is a fading memory of the Bulwark, cutting through his foes with blade and malachite.<color=#CCD3E0>"
                + "\n\n< ! > Blade of the Bulwark launches piercing slashes - keep swinging to soften enemies at range."
                + "\n\n< ! > Blink Strike needs a target. Finishing an enemy with the slash halves its cooldown, so save it for weakened foes."
                + "\n\n< ! > Ghastly Cleave roots whatever you dash through, so your Echo's cleave always lands."
                + "\n\n< ! > Collapse always erupts straight ahead along the ground - line it up with a crowd.</color>\n");
            // Each call registers TOK + "KEYWORD_" + id. BuildSkills names these exact tokens in
            // its keyword arrays, while "KEYWORD_AGILE" there is a game token that is not
            // registered here.
            KW("PIERCING", "Piercing", "Passes through enemies, hitting everything in its path.");
            KW("VANISH", "Vanish", "Briefly disappear, becoming <style=cIsUtility>untargetable</style> while you reposition.");
            KW("ROOTING", "Rooting", "Rooted enemies <style=cIsUtility>can't move</style> until the effect ends.");
            KW("ECHO", "Echo", "A ghostly copy of you that <style=cIsUtility>retraces your path</style> a moment later, striking everything along it.");
            KW("CHARGE", "Charge", "<style=cIsUtility>Hold</style> the skill to build power, then release it. Longer charges are <style=cIsDamage>stronger</style>.");
            KW("BARRIER", "Barrier", "<style=cIsHealing>Temporary health</style> that absorbs damage and decays over time.");
            KW("BOUNCING", "Bouncing", "After hitting a target, <style=cIsUtility>jumps to the next</style> enemy in range.");
            LanguageAPI.Add(TOK + "OUTRO", "..and so he left, carrying the memory of a fallen god.");
            LanguageAPI.Add(TOK + "FAIL", "..and so he vanished, an echo swallowed by silence.");
            LanguageAPI.Add(TOK + "LORE", "A memory of the Bulwark, given form.");

            // The survivor definition ties the body, display and text tokens together. A sort
            // position of 99 places it late in the character select order.
            var sd = ScriptableObject.CreateInstance<SurvivorDef>();
            sd.name = "EchoProvidence";
            sd.cachedName = "EchoProvidence";
            sd.bodyPrefab = bodyPrefab;
            sd.displayPrefab = display;
            sd.primaryColor = body.bodyColor;
            sd.displayNameToken = TOK + "NAME";
            sd.descriptionToken = TOK + "DESC";
            sd.outroFlavorToken = TOK + "OUTRO";
            sd.mainEndingEscapeFailureFlavorToken = TOK + "FAIL";
            sd.desiredSortPosition = 99;
            sd.hidden = false;
            // The character is gated only when unlocks are enabled, but the unlock's icon is set
            // to the portrait in either case.
            if (Unlocks.Enabled) sd.unlockableDef = Unlocks.Character;
            Unlocks.SetIcon(Unlocks.Character, body.portraitIcon);
            // Both the body and the SurvivorDef have to be added to R2API's content for the game
            // to list and spawn the character.
            ContentAddition.AddBody(bodyPrefab);
            ContentAddition.AddSurvivorDef(sd);
        }

        /// <summary>
        /// Moves all children of root so that the visible X/Y centre of its renderers lands on
        /// root's axis. The bounds are built in root's local space from renderer positions or mesh
        /// corners, and any exception is logged as a warning, leaving the object as it was.
        /// </summary>
        static void CenterOnAxis(GameObject root, string label)
        {
            // Measures the real visible extent, including each mesh's own centring, and slides it onto the root.
            // Particle meshes are measured at the size they render at, not at their tiny source size.
            try
            {
                // The first point creates a zero-size box at itself instead of starting from the
                // default box at the origin, so the origin is never counted unless something is
                // actually there.
                Bounds b = default; bool have = false;
                void Add(Vector3 world)
                {
                    var l = root.transform.InverseTransformPoint(world);
                    if (!have) { b = new Bounds(l, Vector3.zero); have = true; }
                    else b.Encapsulate(l);
                }
                void AddBox(Transform t, Bounds mb, float size)
                {
                    // The three low bits of i choose the sign on each axis; for example, i = 5
                    // gives (+1, -1, +1). Together the eight values cover every corner of the mesh
                    // bounds, scaled by size in the renderer's local space before being converted
                    // to world space.
                    for (int i = 0; i < 8; i++)
                    {
                        var c = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Add(t.TransformPoint(c * size));
                    }
                }
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                {
                    var pr = r as ParticleSystemRenderer;
                    if (pr != null)
                    {
                        var ps = r.GetComponent<ParticleSystem>();
                        // Mesh particles are measured at their maximum constant start size, with a
                        // floor of 0.01 so a zero size still gives a box. Billboard particles and
                        // other renderers add only their position.
                        float g = ps ? ps.main.startSize.constantMax : 1f;
                        if (pr.renderMode == ParticleSystemRenderMode.Mesh && pr.mesh)
                            AddBox(r.transform, pr.mesh.bounds, Mathf.Max(0.01f, g));
                        else Add(r.transform.position);
                    }
                    else if (r is MeshRenderer)
                    {
                        var mf = r.GetComponent<MeshFilter>();
                        if (mf && mf.sharedMesh) AddBox(r.transform, mf.sharedMesh.bounds, 1f);
                        else Add(r.transform.position);
                    }
                    else Add(r.transform.position);
                }
                // With no renderers there is nothing to centre on, so the method logs and returns
                // without moving anything.
                if (!have) { Log.LogInfo("[slash] " + label + ": nothing to measure"); return; }
                // Keeps Z (the travel axis - shifting it would move the whole effect off the path), centres X and Y.
                var shift = new Vector3(b.center.x, b.center.y, 0f);
                Log.LogInfo(string.Format("[slash] {0}: visual centre {1} size {2} (root scale {3}) -> shifted by {4}",
                    label, b.center, b.size, root.transform.localScale, -shift));
                // Shifts below about a millimetre are skipped, to avoid nudging children for
                // rounding noise.
                if (shift.sqrMagnitude < 1e-6f) return;
                // Only the children move, so the root's own position, which is where the
                // projectile places the ghost, is left alone.
                foreach (Transform child in root.transform) child.localPosition -= shift;
            }
            catch (Exception e) { Log.LogWarning("[slash] centring " + label + " failed: " + e.Message); }
        }


        /// <summary>
        /// Scales the body only downwards. The factor is the target height divided by the capsule
        /// height; for example, a 10 m capsule with the default target of 3 gives 0.3, which is
        /// stored in sizeScale and applied through ShrinkBy.
        /// </summary>
        void Shrink(GameObject body)
        {
            // Scales the model and the capsule down to the target height - set TargetHeight 0 to keep boss size.
            var cap = body.GetComponent<CapsuleCollider>();
            // The KCC capsule fields are read through reflection. If a field is not found, the
            // null-conditional leaves that value empty in the log instead of throwing.
            var kcc = body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            float h = cap ? cap.height : 0;
            Log.LogInfo(string.Format("Boss capsule: r={0} h={1} c={2} kcc=({3},{4},{5})",
                cap ? cap.radius : 0, h, cap ? cap.center : Vector3.zero,
                kRad?.GetValue(kcc), kHeight?.GetValue(kcc), kOff?.GetValue(kcc)));
            // Also returns when the body has no capsule: h is then 0, which is never above a
            // positive target, so nothing is scaled and sizeScale stays 1.
            if (cHeight.Value <= 0f || h <= cHeight.Value) return;

            float s = cHeight.Value / h;
            sizeScale = s;
            ShrinkBy(body, s);
            Log.LogInfo(string.Format("Scaled Echo by {0:0.###} -> height {1}", s, cHeight.Value));
        }

        /// <summary>
        /// Moves the capsule centre onto the root and slides every direct child down by the same
        /// amount. Capsule and model keep their relative position, but the root now sits at the
        /// capsule's middle instead of below it; for example, a centre at y 1.5 becomes 0 and each
        /// child drops 1.5 m.
        /// </summary>
        static void CenterCapsule(GameObject body)
        {
            // Centres the capsule on the root and moves the children down to match.
            var cap = body.GetComponent<CapsuleCollider>();
            var kcc = body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            if (!cap) return;
            float drop = cap.center.y;                       // How far above the root the capsule centre sits.
            // Offsets under a centimetre are treated as already centred, and nothing moves.
            if (Mathf.Abs(drop) < 0.01f) return;
            cap.center = new Vector3(cap.center.x, 0f, cap.center.z);
            // The KCC keeps its own copy of the vertical offset, which is zeroed to match the
            // collider. This happens only when the reflected field was found.
            if (kcc && kOff != null) kOff.SetValue(kcc, 0f);
            foreach (Transform child in body.transform) child.localPosition -= Vector3.up * drop;
            Log.LogInfo(string.Format("[size] centred capsule (was offset {0:0.00} m), moved children down to match", drop));
        }
        /// <summary>
        /// Adds a core transform at the capsule centre and pulls the aim origin back inside the
        /// capsule when it sits above 95% of the top or below the root. Because it runs after
        /// CenterCapsule, the root is at the capsule middle; with a 3 m capsule, top is 1.5, so a
        /// point above 1.425 or below 0 is moved to 0.9.
        /// </summary>
        static void FixCoreAndAim(GameObject body)
        {
            // Only moves a point that is clearly outside the capsule.
            var mb = body.GetComponent<CharacterBody>();
            var cap = body.GetComponent<CapsuleCollider>();
            if (!mb || !cap) return;
            float top = cap.center.y + cap.height * 0.5f;

            void Fix(Transform t, string label, float frac)
            {
                if (!t) { Log.LogInfo("[size] " + label + ": none"); return; }
                Vector3 local = body.transform.InverseTransformPoint(t.position);
                bool bad = local.y > top * 0.95f || local.y < 0f;
                Log.LogInfo(string.Format("[size] {0} {1} at y={2:0.00} (capsule top {3:0.00}){4}",
                    label, t.name, local.y, top, bad ? " -> moved" : ""));
                if (!bad) return;
                // Centres the point horizontally and puts it at `frac` of the capsule height.
                Vector3 want = new Vector3(0f, cap.center.y - cap.height * 0.5f + cap.height * frac, 0f);
                t.position = body.transform.TransformPoint(want);
            }
            // The core is where homing things aim. A new transform in the middle of the body gives them something to hit.
            var core = new GameObject("EchoCore").transform;
            // Parenting without keeping world position means the core is placed at exactly the
            // capsule centre in the body's local space.
            core.SetParent(body.transform, false);
            core.localPosition = cap.center;
            mb.overrideCoreTransform = core;
            Log.LogInfo(string.Format("[size] core moved to body centre ({0:0.00} m above the capsule middle)", cap.center.y));
            Fix(mb.aimOriginTransform, "aimOrigin", 0.8f);
        }

        /// <summary>
        /// Shrinks a body in place by factor s. Every direct child's local position is scaled, and
        /// the model base gets its scale multiplied once. The capsule and the KCC's reflected
        /// capsule fields are scaled by the same factor. For example, with s 0.5 a child at (0, 2,
        /// 1) moves to (0, 1, 0.5). Build uses this for the player body and ScaledCard for clone
        /// bodies.
        /// </summary>
        internal static void ShrinkBy(GameObject body, float s)
        {
            var cap0 = body.GetComponent<CapsuleCollider>();
            var kcc0 = body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            var ml = body.GetComponent<ModelLocator>();
            // The scaled model may be a child of the model transform; prefer the base so nothing is scaled twice.
            var skip = ml ? (ml.modelBaseTransform ? ml.modelBaseTransform : ml.modelTransform) : null;
            foreach (Transform child in body.transform)
            {
                child.localPosition *= s;
                if (child == skip) child.localScale *= s;
            }
            // When the model base is nested deeper than a direct child, the loop above did not
            // scale it, so it is scaled here instead.
            if (skip && skip.parent != body.transform) skip.localScale *= s;
            if (cap0)
            {
                cap0.radius *= s;
                cap0.height *= s;
                cap0.center *= s;
            }
            // These non-public fields can only be reached through reflection, and are scaled only
            // when the radius field was found.
            if (kcc0 && kRad != null)
            {
                kRad.SetValue(kcc0, (float)kRad.GetValue(kcc0) * s);
                kHeight.SetValue(kcc0, (float)kHeight.GetValue(kcc0) * s);
                kOff.SetValue(kcc0, (float)kOff.GetValue(kcc0) * s);
            }
        }

        /// <summary>
        /// Returns a new spawn card whose master and body are shrunk copies, leaving the original
        /// card asset untouched. A null card, prefab, master or master body makes it return the
        /// input card as it is. The new body and master are registered with R2API under the given
        /// name plus Body and Master.
        /// </summary>
        static CharacterSpawnCard ScaledCard(CharacterSpawnCard card, string name)
        {
            if (!card || !card.prefab) return card;
            var master = card.prefab.GetComponent<CharacterMaster>();
            if (!master || !master.bodyPrefab) return card;
            var body = master.bodyPrefab.InstantiateClone(name + "Body");
            // Bodies are shrunk only when the survivor itself was shrunk, so the copies match its
            // size.
            if (sizeScale < 1f) ShrinkBy(body, sizeScale);
            // So the copy drops no loot when the player kills it.
            foreach (var dr in body.GetComponents<DeathRewards>()) UnityEngine.Object.DestroyImmediate(dr);
            var clone = card.prefab.InstantiateClone(name + "Master");
            clone.GetComponent<CharacterMaster>().bodyPrefab = body;
            ContentAddition.AddBody(body);
            ContentAddition.AddMaster(clone);
            // Instantiate copies the ScriptableObject, so changing the prefab on the copy does not
            // alter the game's own card.
            var copy = UnityEngine.Object.Instantiate(card);
            copy.name = name + "Card";
            copy.prefab = clone;
            return copy;
        }

        /// <summary>
        /// Sets up the target tracker the Blink Strike and Wurm Glaive variants aim with: 45 m
        /// range, a 20 degree cone, and 10 updates a second. Three tinted indicator clones are made
        /// from the stock indicator. EchoTrackerTint and EchoMoveWatchdog are added only when that
        /// indicator loads.
        /// </summary>
        void SetupTracker()
        {
            // Same HUD indicator as Huntress, used so we know which enemy Blink Strike will hit.
            var tracker = bodyPrefab.GetComponent<HuntressTracker>() ?? bodyPrefab.AddComponent<HuntressTracker>();
            tracker.maxTrackingDistance = 45f;
            tracker.maxTrackingAngle = 20f;
            tracker.trackerUpdateFrequency = 10f;
            var huntressTrackPrefab = Load<GameObject>("RoR2/Base/Huntress/HuntressTrackingIndicator.prefab");
            if (huntressTrackPrefab)
            {
                var ind = huntressTrackPrefab.InstantiateClone("EchoBlinkTrackingIndicator", false);
                Recolor.MakeGreen(ind);
                foreach (var tsr in ind.GetComponentsInChildren<SpriteRenderer>(true))
                    tsr.color = new Color(0.3f, 1f, 0.55f, tsr.color.a);
                tracker.trackingPrefab = ind;
                var blue = huntressTrackPrefab.InstantiateClone("EchoBlinkTrackingIndicatorBlue", false);
                Recolor.MakeHue(blue, Recolor.Cyan);
                foreach (var b in blue.GetComponentsInChildren<SpriteRenderer>(true)) b.color = new Color(0.35f, 0.9f, 1f, b.color.a);
                // The blue and lunar indicators are handed to EchoTrackerTint through static
                // fields, while the green one is the tracker's default.
                EchoTrackerTint.blueIndicator = blue;
                // A lunar-tinted copy as well.
                var lunar = huntressTrackPrefab.InstantiateClone("EchoBlinkTrackingIndicatorLunar", false);
                Recolor.MakeHue(lunar, Recolor.Lunar);
                foreach (var b in lunar.GetComponentsInChildren<SpriteRenderer>(true)) b.color = new Color(0.45f, 0.6f, 1f, b.color.a);
                EchoTrackerTint.lunarIndicator = lunar;
                bodyPrefab.AddComponent<EchoTrackerTint>();
                bodyPrefab.AddComponent<EchoMoveWatchdog>();      }
        }

        /// <summary>
        /// Scales the root joint of each cape chain, which shrinks the whole chain because its
        /// joints are children, and raises the settings of each DynamicBone component. DynamicBone
        /// is matched by type name and changed through reflection, so the code needs no
        /// compile-time reference to that type.
        /// </summary>
        void TameCape(Transform model)
        {
            // Shortens the cape chains and makes every dynamic bone follow its parent more firmly.
            float s = cCapeScale.Value;
            int shortened = 0;
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                // Scales the root joint of each cape chain.
                if (t.name.StartsWith("cape_") && t.name.EndsWith("_00_jnt")) { t.localScale *= s; shortened++; }
            }
            int bones = 0;
            foreach (var c in model.GetComponentsInChildren<Component>(true))
            {
                if (!c || c.GetType().Name != "DynamicBone") continue;
                var ty = c.GetType();
                // Sets a public float field through a function of its current value. A missing
                // field, or one that is not a float, is skipped silently.
                void SetF(string field, Func<float, float> f)
                {
                    var fi = ty.GetField(field);
                    if (fi != null && fi.FieldType == typeof(float)) fi.SetValue(c, f((float)fi.GetValue(c)));
                }
                // Max only ever raises values; for example, a stiffness of 0.1 becomes the
                // configured 0.4, while 0.7 stays 0.7.
                SetF("m_Damping", v => Mathf.Max(v, 0.35f));
                SetF("m_Elasticity", v => Mathf.Max(v, 0.25f));
                SetF("m_Stiffness", v => Mathf.Max(v, cCapeStiffness.Value));
                SetF("m_Inert", v => Mathf.Max(v, 0.6f));
                bones++;
            }
            Log.LogInfo(string.Format("[cape] shortened {0} chains, stiffened {1} DynamicBone(s)", shortened, bones));
        }

        /// <summary>
        /// Adds the animation helpers, cape tuning and melee hitbox group to the model, then builds
        /// the slash projectile, its tinted copies and the wider soul variants. If the slash source
        /// fails to load, the method returns after the hitbox, leaving the palette projectiles and
        /// soul variants unset.
        /// </summary>
        void SetupSwing()
        {
            // The hitbox is created as a child of the model so it is scaled by the shrink like everything else.
            var modelT = bodyPrefab.GetComponent<ModelLocator>().modelTransform;
            modelT.gameObject.AddComponent<EchoUpperBodyOverlay>();
            modelT.gameObject.AddComponent<EchoJumpAnim>();
            modelT.gameObject.AddComponent<EchoWalkSpeed>();
            TameCape(modelT);
            foreach (var fs in modelT.GetComponentsInChildren<FootstepHandler>(true))
            {
                fs.enableFootstepDust = false;        // No footstep dust.
                fs.footstepDustPrefab = null;
            }

            var hbGo = new GameObject("EchoSwingHitbox");
            hbGo.transform.SetParent(modelT, false);
            var mls = modelT.lossyScale;
            // Places the box 3 m ahead of and 1.5 m above the prefab root, facing the same way as
            // the root.
            var center = bodyPrefab.transform.position + bodyPrefab.transform.forward * 3f + Vector3.up * 1.5f;
            hbGo.transform.position = center;
            hbGo.transform.rotation = bodyPrefab.transform.rotation;
            // Dividing by the model's lossy scale at this point makes the box 6.5 m wide, 4.5 m
            // tall and 6.5 m deep in world units, whatever scale the model already has.
            hbGo.transform.localScale = new Vector3(6.5f / mls.x, 4.5f / mls.y, 6.5f / mls.z);
            var hb = hbGo.AddComponent<HitBox>();
            var group = modelT.gameObject.AddComponent<HitBoxGroup>();
            group.groupName = SwingHitboxGroup;
            group.hitBoxes = new[] { hb };

            // Stock impact visual and sound used for melee hits. Either is null if its load fails.
            swingHitEffect = Load<GameObject>("RoR2/Base/Merc/OmniImpactVFXSlashMerc.prefab");
            swingImpactSound = Load<NetworkSoundEventDef>("RoR2/Base/Merc/nseMercSwordImpact.asset");

            // The attack is the piercing malachite slash projectile, fired on each weapon swing.
            var srcS = Load<GameObject>(P + "ReaperBossAssailSlashMalachiteProjectile.prefab");
            if (!srcS) { Log.LogWarning("slash projectile source missing"); return; }

            var proj = srcS.InstantiateClone("EchoMalachiteSlashProjectile");
            // Removes the steering, target-finding, target and child-firing components so that
            // ProjectileSimple moves the slash straight along its launch direction.
            foreach (var steer in proj.GetComponents<ProjectileSteerTowardTarget>()) UnityEngine.Object.DestroyImmediate(steer);
            foreach (var tf in proj.GetComponents<ProjectileDirectionalTargetFinder>()) UnityEngine.Object.DestroyImmediate(tf);
            foreach (var fc in proj.GetComponents<ProjectileFireChildren>()) UnityEngine.Object.DestroyImmediate(fc);
            foreach (var tc in proj.GetComponents<ProjectileTargetComponent>()) UnityEngine.Object.DestroyImmediate(tc);
            var ps = proj.GetComponent<ProjectileSimple>();
            if (ps)
            {
                ps.desiredForwardSpeed = cSlashSpeed.Value;
                // Lifetime is distance over speed; for example, 40 m at 85 m/s gives about 0.47 s.
                // The divisor never drops below 1, so a speed near zero cannot give an extreme
                // lifetime.
                ps.lifetime = cSlashRange.Value / Mathf.Max(1f, cSlashSpeed.Value);
            }
            var overlap = proj.GetComponent<ProjectileOverlapAttack>();
            if (overlap)
            {
                // A coefficient of 1 makes each hit deal exactly the damage the projectile was
                // fired with. A negative reset interval means the hit list is never cleared, so
                // each target is struck at most once per slash.
                overlap.damageCoefficient = 1f;
                overlap.overlapProcCoefficient = 0.8f;
                overlap.resetInterval = -1f;
            }
            if (overlap && overlap.impactEffect)
            {
                // A green copy of the impact effect, used where a slash hits something.
                var sthit = overlap.impactEffect.InstantiateClone("EchoMalachiteSlashHit", false);
                Recolor.MakeGreen(sthit);
                ContentAddition.AddEffect(sthit);
                overlap.impactEffect = sthit;
                Fx.Green.slashHitEffect = sthit;
                // Blue & Lunar copies are created in the Tinted loop below.
            }
            // Each hitbox is resized to 1.4 by 4.5 by 3 m in world units by dividing by its
            // parent's scale. It is then moved onto the projectile's forward axis, keeping only
            // its distance along Z; for example, an offset of (0.5, 1, 2) becomes (0, 0, 2).
            foreach (var hb2 in proj.GetComponentsInChildren<HitBox>(true))
            {
                var par = hb2.transform.parent ? hb2.transform.parent.lossyScale : Vector3.one;
                // Resizes each hitbox and moves it onto the projectile's axis.
                hb2.transform.localScale = new Vector3(1.4f / par.x, 4.5f / par.y, 3f / par.z);
                var fromCentre = proj.transform.InverseTransformPoint(hb2.transform.position);
                Log.LogInfo(string.Format("[slash] hitbox {0} was at {1} from the projectile centre", hb2.name, fromCentre));
                hb2.transform.position = proj.transform.TransformPoint(new Vector3(0f, 0f, fromCentre.z));
            }
            var pc = proj.GetComponent<ProjectileController>();
            var srcGhost = pc.ghostPrefab;
            // When the controller only has an address, the ghost is loaded from that address
            // synchronously. Without either, the slash keeps no custom ghost.
            if (!srcGhost && pc.ghostPrefabAddress != null && pc.ghostPrefabAddress.RuntimeKeyIsValid())
            {
                var h = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(pc.ghostPrefabAddress.RuntimeKey);
                srcGhost = h.WaitForCompletion();
            }
            if (srcGhost)
            {
                var ghost = srcGhost.InstantiateClone("EchoMalachiteSlashGhost", false);
                // Scaled down from the source ghost.
                var gs = ghost.transform.localScale;
                // Shrinks the width to a fifth and the height and length to three tenths before
                // centring, so CenterOnAxis measures the size the ghost will actually render at.
                ghost.transform.localScale = new Vector3(gs.x * 0.2f, gs.y * 0.3f, gs.z * 0.3f);
                CenterOnAxis(ghost, "slash ghost");
                Recolor.MakeGreen(ghost);
                pc.ghostPrefab = ghost;
                // An empty reference, so the address does not replace the ghost.
                pc.ghostPrefabAddress = new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>("");
            }
            // The green projectile is registered before the palette loop, because each tinted copy
            // is cloned from it and inherits its hitboxes, speed, lifetime and overlap settings.
            ContentAddition.AddProjectile(proj);
            Fx.Green.slashProjectile = proj;
            // A copy for each palette, so the colour follows the character.
            foreach (var p in Fx.Tinted)
            {
                var copy = proj.InstantiateClone("EchoMalachiteSlashProjectile" + p.name, true);
                var pc2 = copy.GetComponent<ProjectileController>();
                // Each palette gets its own ghost and hit effect, made by Fx.Twin from the green
                // ones with that palette's hue. The copy's overlap attack is pointed at the tinted
                // hit effect.
                if (pc2 && pc.ghostPrefab) pc2.ghostPrefab = Fx.Twin(pc.ghostPrefab, "EchoMalachiteSlashGhost" + p.name, p.hue, false);
                p.slashHitEffect = Fx.Twin(Fx.Green.slashHitEffect, "EchoMalachiteSlashHit" + p.name, p.hue, false);
                var ov = copy.GetComponent<ProjectileOverlapAttack>();
                if (ov && p.slashHitEffect) ov.impactEffect = p.slashHitEffect;
                ContentAddition.AddProjectile(copy);
                p.slashProjectile = copy;
            }

            // The soul slash is the same effect made wider, and it spends the souls.
            foreach (var p in new[] { Fx.Green, Fx.Blue, Fx.Lunar })
            {
                if (!p.slashProjectile) continue;
                var soul = p.slashProjectile.InstantiateClone(p.slashProjectile.name + "Soul");
                foreach (var hb0 in soul.GetComponentsInChildren<HitBox>(true))
                {
                    var t0 = hb0.transform;
                    var s0 = t0.localScale;
                    t0.localScale = new Vector3(s0.x * 1.3f, s0.y * cSoulWidth.Value, s0.z);
                }
                var pc3 = soul.GetComponent<ProjectileController>();
                if (pc3 && pc3.ghostPrefab)
                {
                    // A wider ghost as well, so the effect matches what it hits.
                    var wide = pc3.ghostPrefab.InstantiateClone(pc3.ghostPrefab.name + "Soul", false);
                    var sg = wide.transform.localScale;
                    // The ghost also gets 1.3 times the length, unlike the hitbox.
                    wide.transform.localScale = new Vector3(sg.x * 1.3f, sg.y * cSoulWidth.Value, sg.z * 1.3f);
                    pc3.ghostPrefab = wide;
                }

                // EchoSoulSpend exists only on the soul variants, so the ordinary slash never
                // carries it.
                soul.AddComponent<EchoSoulSpend>();
                ContentAddition.AddProjectile(soul);
                p.soulProjectile = soul;
            }
        }

        /// <summary>
        /// Finishes the boss controller on the clone. Missing pulse data is copied from the
        /// final-phase body, and missing clone cards are filled in the same way. All three clone
        /// cards are then swapped for shrunk copies, and the curse, gold reward and mode flags are
        /// overridden. Without a ProvidenceController, it warns and changes nothing.
        /// </summary>
        void CopyPulseSettings()
        {
            // Fills in the pulse and clone settings from the final-phase body where the clone lacks them.
            var cc = bodyPrefab.GetComponent<ProvidenceController>();
            if (!cc) { Log.LogWarning("Clone has no ProvidenceController!"); return; }
            var orig = Load<GameObject>("RoR2/DLC4/ProvFinalBody.prefab");
            var donor = orig ? orig.GetComponent<ProvidenceController>() : null;
            if (donor)
            {
                // The pulse block is copied as a whole, and only when the projectile or radius is
                // missing, so the pulse values always come from one source instead of a mix of
                // clone and donor.
                if (!cc.pulseProjectilePrefab || cc.pulseRadius <= 0f)
                {
                    cc.pulseRadius = donor.pulseRadius;
                    cc.pulseForce = donor.pulseForce;
                    cc.pulseLiftForce = donor.pulseLiftForce;
                    cc.pulseCurse = donor.pulseCurse;
                    cc.pulseEffectPrefab = donor.pulseEffectPrefab;
                    cc.pulseCurseEffectPrefab = donor.pulseCurseEffectPrefab;
                    cc.pulseCurseEffectVisualRadius = donor.pulseCurseEffectVisualRadius;
                    cc.pulseBaseProjectileCount = donor.pulseBaseProjectileCount;
                    cc.pulseProjectileSpawnOffset = donor.pulseProjectileSpawnOffset;
                    cc.pulseProjectileLayerCount = donor.pulseProjectileLayerCount;
                    cc.pulseProjectileDamageCoefficient = donor.pulseProjectileDamageCoefficient;
                    cc.pulseProjectileSpeed = donor.pulseProjectileSpeed;
                    cc.pulseProjectileForce = donor.pulseProjectileForce;
                    cc.pulseProjectilePrefab = donor.pulseProjectilePrefab;
                }
                if (!cc.shadowCloneCard) cc.shadowCloneCard = donor.shadowCloneCard;
                if (!cc.shadowCloneDummyCard) cc.shadowCloneDummyCard = donor.shadowCloneDummyCard;
                if (!cc.shadowCloneDummyLasorCard) cc.shadowCloneDummyLasorCard = donor.shadowCloneDummyLasorCard;
                if (!cc.minePoolPrefab) cc.minePoolPrefab = donor.minePoolPrefab;
            }

            // Each card is replaced by a scaled, reward-free copy. ScaledCard hands back a null or
            // incomplete card as it was.
            cc.shadowCloneCard = ScaledCard(cc.shadowCloneCard, "EchoUmbra");
            cc.shadowCloneDummyCard = ScaledCard(cc.shadowCloneDummyCard, "EchoUmbraStrike");
            cc.shadowCloneDummyLasorCard = ScaledCard(cc.shadowCloneDummyLasorCard, "EchoUmbraLaser");

            if (cUltCurse.Value >= 0) cc.pulseCurse = cUltCurse.Value;
            // Summoned clones give no gold.
            cc.shadowCloneGoldReward = 0;
            cc.isDesperation = false;
            cc.shouldUseUndeadArmy = true;
            Log.LogInfo(string.Format("Pulse: radius={0} curse={1} proj={2} cloneCard={3}",
                cc.pulseRadius, cc.pulseCurse,
                cc.pulseProjectilePrefab ? cc.pulseProjectilePrefab.name : "none",
                cc.shadowCloneCard ? cc.shadowCloneCard.name : "none"));
        }

        /// <summary>
        /// Fills in a SkillDef, or the subclass passed as instance, with this mod's tokens, state,
        /// cooldown and stock settings, then registers its text and the def itself. The icon source
        /// is loaded from P plus only the file name of iconSourceKey; for example,
        /// "Skills/Ult/Ult.asset" becomes "RoR2/DLC4/Ult.asset". Every skill runs on the "Body"
        /// machine unless the caller changes it afterwards.
        /// </summary>
        SkillDef MakeSkill(string id, Type state, string iconSourceKey, float cd,
            string name, string desc, InterruptPriority prio = InterruptPriority.Skill, bool mustKeyPress = true,
            bool cancelSprint = true, int stock = 1, bool combat = true, string[] keywords = null, SkillDef instance = null)
        {
            var src = iconSourceKey != null ? Load<SkillDef>(P + Path.GetFileName(iconSourceKey)) : null;
            var def = instance ?? ScriptableObject.CreateInstance<SkillDef>();
            def.name = "EchoProv" + id;
            def.skillName = "EchoProv" + id;
            def.skillNameToken = TOK + id + "_NAME";
            def.skillDescriptionToken = TOK + id + "_DESC";
            def.keywordTokens = keywords ?? Array.Empty<string>();
            // Without a source the icon is null. Most callers replace it afterwards with
            // Icons.Get.
            def.icon = src ? src.icon : null;
            def.activationState = new EntityStates.SerializableEntityStateType(state);
            def.activationStateMachineName = "Body";
            def.interruptPriority = prio;
            def.baseRechargeInterval = cd;
            def.baseMaxStock = stock;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            {
                // Skills with a cooldown start it when their state ends. The zero-cooldown primary
                // does not, and the utility turns this off after creation.
                def.beginSkillCooldownOnSkillEnd = cd > 0f;
                def.canceledFromSprinting = false;
                def.cancelSprintingOnActivation = cancelSprint;
                def.fullRestockOnAssign = true;
                def.isCombatSkill = combat;
                def.mustKeyPress = mustKeyPress;
                def.resetCooldownTimerOnUse = false;
                def.dontAllowPastMaxStocks = false;
            }
            // The name and description are registered under tokens derived from the id, so two
            // calls with the same id would share tokens.
            LanguageAPI.Add(def.skillNameToken, name);
            LanguageAPI.Add(def.skillDescriptionToken, desc);
            if (src) Log.LogInfo(string.Format("[skill src] {0}: state={1} esm={2} cd={3}", iconSourceKey, src.activationState.typeName, src.activationStateMachineName, src.baseRechargeInterval));
            ContentAddition.AddSkillDef(def);
            return def;
        }

        /// <summary>
        /// Makes a skill family from the given defs, each asking Unlocks for its unlockable, and
        /// adds a GenericSkill slot for it to the body. The family is assigned through the
        /// non-public _skillFamily field. The first def becomes the family's default variant.
        /// </summary>
        GenericSkill AddSlot(string slotName, params SkillDef[] defs)
        {
            var fam = ScriptableObject.CreateInstance<SkillFamily>();
            fam.name = "EchoProv" + slotName + "Family";
            fam.variants = defs.Select(d => new SkillFamily.Variant
                { skillDef = d, unlockableDef = Unlocks.For(d), viewableNode = new ViewablesCatalog.Node(d.skillNameToken, false) }).ToArray();
            ContentAddition.AddSkillFamily(fam);
            var gs = bodyPrefab.AddComponent<GenericSkill>();
            gs.skillName = "EchoProv" + slotName;
            fFamily.SetValue(gs, fam);
            return gs;
        }

        /// <summary>
        /// Reflected handles on non-public capsule fields of the KCC and on GenericSkill's family
        /// field. Each is null if no field of that name exists, which Shrink, CenterCapsule and
        /// ShrinkBy check against in different ways.
        /// </summary>
        static readonly FieldInfo kRad = typeof(KinematicCharacterController.KinematicCharacterMotor).GetField("CapsuleRadius", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        static readonly FieldInfo kHeight = typeof(KinematicCharacterController.KinematicCharacterMotor).GetField("CapsuleHeight", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        static readonly FieldInfo kOff = typeof(KinematicCharacterController.KinematicCharacterMotor).GetField("CapsuleYOffset", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        static readonly FieldInfo fFamily = typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// Replaces the boss's skills. The existing GenericSkills are destroyed first so that only
        /// the four slots added below remain. Each entity state is registered with R2API before a
        /// def refers to it. The alternate variants are locked through Unlocks, and every def's
        /// icon is replaced from Icons.
        /// </summary>
        void BuildSkills()
        {
            foreach (var old in bodyPrefab.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(old);

            ContentAddition.AddEntityState<EchoSwing>(out bool _);
            var swingDef = ScriptableObject.CreateInstance<SteppedSkillDef>();
            swingDef.stepCount = 2;                 // Two alternating swings.
            // A follow-up press within 0.4 s continues the step sequence.
            swingDef.stepGraceDuration = 0.4f;
            // Primary: a swing that launches the piercing malachite slash.
            var primary = MakeSkill("PRIMARY", typeof(EchoSwing), "Skills/SwordSwipe2/SwordSwipe2.asset", 0f,
                "Blade of the Bulwark", cSwingDamage.Value > 0
                    ? "<style=cIsUtility>Agile.</style> Swing your blade for <style=cIsDamage>" + (cSwingDamage.Value * 100f).ToString("0") + "% damage</style>, launching a piercing <style=cIsDamage>malachite slash</style> for <style=cIsDamage>" + (cSlashDamage.Value * 100f).ToString("0") + "%</style>."
                    : "<style=cIsUtility>Agile.</style> Swing your blade to launch a piercing <style=cIsDamage>malachite slash</style> for <style=cIsDamage>" + (cSlashDamage.Value * 100f).ToString("0") + "% damage</style>.",
                InterruptPriority.Any, false, false,
                keywords: new[] { "KEYWORD_AGILE", TOK + "KEYWORD_PIERCING" }, instance: swingDef);
            primary.canceledFromSprinting = false;
            // Runs on the Weapon state machine.
            primary.activationStateMachineName = "Weapon";
            primary.cancelSprintingOnActivation = false;

            // Secondary: Blink Strike, aimed with the Huntress tracker.
            ContentAddition.AddEntityState<EchoBlinkStrike>(out bool _);
            // A HuntressTrackingSkillDef is passed in so the skill uses the body's tracker target.
            // The def is kept in blinkDef for other classes.
            var secondary = MakeSkill("SECONDARY_BLINK", typeof(EchoBlinkStrike), "Skills/SwordSwipe2/SwordSwipe2.asset", cdBlink.Value,
                "Blink Strike", "<style=cIsUtility>Vanish</style> and reappear above the targeted enemy, driving down an overhead slash for <style=cIsDamage>" + (cBlinkSlashDamage.Value * 100f).ToString("0") + "% damage</style> that bursts for <style=cIsDamage>" + (cBlinkExplosionDamage.Value * 100f).ToString("0") + "%</style> around you. <style=cIsUtility>Killing with the slash halves the cooldown.</style>",
                InterruptPriority.PrioritySkill, true, cancelSprint: true, keywords: new[] { TOK + "KEYWORD_VANISH" },
                instance: ScriptableObject.CreateInstance<HuntressTrackingSkillDef>());
            blinkDef = secondary;

            // Utility: a planted dash with an Echo that retraces it.
            ContentAddition.AddEntityState<EchoCleave>(out bool _);
            var utility = MakeSkill("UTILITY", typeof(EchoCleave), "Skills/GhastlyPursuit/GhastlyPursuitDash.asset", cdUtility.Value,
                "Ghastly Cleave", "<style=cIsUtility>Agile.</style> <style=cIsUtility>Rooting.</style> <style=cIsUtility>Dash</style> where you aim, <style=cIsUtility>invulnerable</style>, cutting through enemies for <style=cIsDamage>" + (cCleaveContactDamage.Value * 100f).ToString("0") + "% damage</style>. Your <style=cIsUtility>Echo</style> follows a moment later, cleaving the whole path for <style=cIsDamage>" + (cCleaveEchoDamage.Value * 100f).ToString("0") + "% damage</style>.",
                InterruptPriority.PrioritySkill, true, cancelSprint: false, keywords: new[] { "KEYWORD_AGILE", TOK + "KEYWORD_ROOTING", TOK + "KEYWORD_ECHO" });
            // The cooldown starts on use, not when the dash ends.
            utility.beginSkillCooldownOnSkillEnd = false;

            // Special, primary: Collapse, a row of erupting pillars along the ground.
            ContentAddition.AddEntityState<EchoCollapse>(out bool _);
            // Uses MakeSkill's defaults apart from the priority, so its cooldown starts only when
            // the slam state ends.
            var special = MakeSkill("SPECIAL_COLLAPSE", typeof(EchoCollapse), "Skills/Ult/Ult.asset", cdSpecial.Value,
                "Collapse", "Slam your blade into the ground. A line of <style=cIsDamage>malachite pillars</style> erupts ahead, launching enemies for <style=cIsDamage>" + (cCollapseRiseDamage.Value * 100f).ToString("0") + "% damage</style>, then each pillar <style=cIsDamage>detonates</style> in turn for <style=cIsDamage>" + (cCollapseExplosionDamage.Value * 100f).ToString("0") + "%</style>.",
                InterruptPriority.PrioritySkill, true);

            // Special, alternate: Deluge. A charged storm of malachite shards raining over an area.
            ContentAddition.AddEntityState<EchoDelugeCharge>(out _);
            ContentAddition.AddEntityState<EchoDelugeRelease>(out _);
            // Only the charge state is the activation state; the release state is registered so
            // the charge can switch to it.
            var delugeDef = MakeSkill("SPECIAL_DELUGE", typeof(EchoDelugeCharge), "Skills/Ult/Ult.asset", cdDeluge.Value,
                "Malachite Deluge", "<style=cIsUtility>Charge.</style> Hold to gather power in a growing sphere. Release to call down a storm of <style=cIsDamage>malachite shards</style> over it, dealing <style=cIsDamage>" + (cDelugeDps.Value * 100f).ToString("0") + "% damage per second</style>. Charging longer makes the storm <style=cIsDamage>bigger</style> and last <style=cIsDamage>up to " + cDelugeMaxDuration.Value.ToString("0") + " seconds</style>.",
                InterruptPriority.PrioritySkill, true, keywords: new[] { TOK + "KEYWORD_CHARGE" });
            delugeDef.icon = Icons.Get("pulse");

            // Secondary, alternate: Wurm Glaive.
            ContentAddition.AddEntityState<EchoWurmGlaive>(out _);
            var glaiveDef = MakeSkill("SECONDARY_GLAIVE", typeof(EchoWurmGlaive), "Skills/SwordSwipe2/SwordSwipe2.asset", cdGlaive.Value,
                "Wurm Glaive", "<style=cIsUtility>Bouncing.</style> Send a <style=cIsUtility>Gilded Wurm</style> at the targeted enemy for <style=cIsDamage>"
                    + (cGlaiveDamage.Value * 100f).ToString("0") + "% damage</style>, then bounces to the <style=cIsUtility>furthest</style> enemy in range, <style=cIsDamage>"
                    + cGlaiveTargets.Value + "</style> hits in total, each <style=cIsDamage>10% stronger</style>. Enemies it swims through on the way take <style=cIsDamage>"
                    + (cGlaivePassDamage.Value * 100f).ToString("0") + "%</style>.",
                InterruptPriority.PrioritySkill, keywords: new[] { TOK + "KEYWORD_BOUNCING" },
                instance: ScriptableObject.CreateInstance<HuntressTrackingSkillDef>());
            glaiveDef.icon = Icons.Get("wurmcall");

            // Special, alternate: Malachite Meteor, charged.
            ContentAddition.AddEntityState<EchoMeteorCharge>(out _);
            ContentAddition.AddEntityState<EchoMeteorRelease>(out _);
            // Kept in the static meteorDef so other classes can refer to this variant.
            meteorDef = MakeSkill("SPECIAL_METEOR", typeof(EchoMeteorCharge), "Skills/Ult/Ult.asset", cdMeteor.Value,
                "Malachite Meteor", "<style=cIsUtility>Charge.</style> Hold to mark a growing area where you aim. Release to drop a <style=cIsDamage>malachite meteor</style> on it for <style=cIsDamage>" + (cMeteorMinDamage.Value * 100f).ToString("0") + "%-" + (cMeteorMaxDamage.Value * 100f).ToString("0") + "% damage</style>, bigger and stronger the longer you charge.",
                InterruptPriority.PrioritySkill, keywords: new[] { TOK + "KEYWORD_CHARGE" });
            meteorDef.icon = Icons.Get("meteor");
            // Only the alternate variants are locked; the default in each slot stays available.
            // Each unlock takes the icon of the skill it gates.
            Unlocks.Lock(glaiveDef, Unlocks.Glaive);
            Unlocks.Lock(delugeDef, Unlocks.Deluge);
            Unlocks.Lock(meteorDef, Unlocks.Meteor);
            Unlocks.SetIcon(Unlocks.Glaive, glaiveDef.icon);
            Unlocks.SetIcon(Unlocks.Deluge, delugeDef.icon);
            Unlocks.SetIcon(Unlocks.Meteor, meteorDef.icon);
            primary.icon = Icons.Get("primary");
            secondary.icon = Icons.Get("secondary");
            utility.icon = Icons.Get("utility");
            special.icon = Icons.Get("special");

            // Slot order sets each family's default: Blink Strike for the secondary, with Wurm
            // Glaive as its alternate, and Collapse for the special, with Deluge and Meteor as its
            // alternates.
            var sl = bodyPrefab.GetComponent<SkillLocator>();
            sl.primary = AddSlot("Primary", primary);
            sl.secondary = AddSlot("Secondary", secondary, glaiveDef);
            sl.utility = AddSlot("Utility", utility);
            sl.special = AddSlot("Special", special, delugeDef, meteorDef);
            // Turns on the passive slot and gives it its own tokens and icon. The empty keyword
            // token means no keyword box is shown for it.
            sl.passiveSkill.enabled = true;
            sl.passiveSkill.skillNameToken = TOK + "PASSIVE_NAME";
            sl.passiveSkill.skillDescriptionToken = TOK + "PASSIVE_DESC";
            sl.passiveSkill.icon = Icons.Get("soulpassive");
            sl.passiveSkill.keywordToken = "";
            LanguageAPI.Add(TOK + "PASSIVE_NAME", "Soul Affinity");
            // The soul count Souls.Max (5) is written into the text. The damage shown is SlashProjectileDamage
            // times SoulCleaveMultiplier: 3.5 x 3 = 1050% with the defaults.
            LanguageAPI.Add(TOK + "PASSIVE_DESC", "Every enemy you kill gathers a <style=cIsUtility>soul</style>, up to " + Souls.Max
                + ". With " + Souls.Max + " souls, your next <style=cIsDamage>Blade of the Bulwark</style> becomes a wide horizontal <style=cIsDamage>soul cleave</style> for <style=cIsDamage>"
                + (cSlashDamage.Value * cSoulMult.Value * 100f).ToString("0") + "% damage</style>, spending them.");
        }

        /// <summary>
        /// Debug-only log of the unmodified boss prefab: root motion settings, skinned mesh bones,
        /// footstep settings, distinct model component types, root components, state machines,
        /// skill families and base stats. Any exception is logged as a warning, so a failed dump
        /// never stops Build.
        /// </summary>
        void Dump(GameObject orig)
        {
            try
            {
                Log.LogInfo("=== ProvBody components ===");
                {
                    var b = orig.GetComponent<CharacterBody>();
                    Log.LogInfo(string.Format("rootMotionInMainState={0} mainRootSpeed={1}", b.rootMotionInMainState, b.mainRootSpeed));
                }
                var ml = orig.GetComponent<ModelLocator>();
                if (ml && ml.modelTransform)
                {
                    foreach (var smr in ml.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        Log.LogInfo("SMR " + smr.name + " bones: " + string.Join(",", smr.bones.Where(b => b).Select(b => b.name)));
                    foreach (var fs in ml.modelTransform.GetComponentsInChildren<FootstepHandler>(true))
                        Log.LogInfo(string.Format("Footstep: dust={0} enable={1} step={2}",
                            fs.footstepDustPrefab ? fs.footstepDustPrefab.name : "none", fs.enableFootstepDust, fs.baseFootstepString));
                    // Destroyed or missing components map to an empty name, and Distinct collapses
                    // repeated types to a single line each.
                    foreach (var n in ml.modelTransform.GetComponentsInChildren<Component>(true).Select(c => c ? c.GetType().Name : "").Distinct())
                        Log.LogInfo("model comp: " + n);
                }
                foreach (var comp in orig.GetComponents<Component>()) Log.LogInfo("  " + comp.GetType().FullName);
                foreach (var esm in orig.GetComponents<EntityStateMachine>())
                    Log.LogInfo("  ESM " + esm.customName + ": init=" + esm.initialStateType.typeName + " main=" + esm.mainStateType.typeName);
                foreach (var gs in orig.GetComponents<GenericSkill>())
                {
                    var f = gs.skillFamily;
                    Log.LogInfo("  Skill " + gs.skillName + " family=" + (f ? f.name : "null"));
                    // Variants with no skill def are skipped.
                    if (f) foreach (var v in f.variants) if (v.skillDef)
                        Log.LogInfo("     -> " + v.skillDef.skillName + ": " + v.skillDef.activationState.typeName + " cd=" + v.skillDef.baseRechargeInterval);
                }
                var body = orig.GetComponent<CharacterBody>();
                Log.LogInfo(string.Format("  flags={0} hull={1} speed={2} jump={3}x{4}",
                    body.bodyFlags, body.hullClassification, body.baseMoveSpeed, body.baseJumpPower, body.baseJumpCount));
            }
            catch (Exception e) { Log.LogWarning("Dump failed: " + e.Message); }
        }
    }



}
