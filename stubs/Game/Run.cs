// Stand-in for the game's content, catalogues, run, profile and achievements (namespaces RoR2,
// RoR2.Achievements, RoR2.UI, RoR2.CharacterSpeech, TMPro, On.*): catalogues filled from what was
// registered, language tokens, a run with its players and end, the user profile with its unlockables,
// achievements found by [RegisterAchievement], chat, boss speech and the end-of-run report, and the
// On.* hook events wrapped around the methods they hook. No UI is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2.Achievements;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// What mods registered (R2API's ContentAddition adds here); the catalogues are built from it.
    public static class ContentManager
    {
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>(), masterPrefabs = new List<GameObject>(),
            projectilePrefabs = new List<GameObject>(), effectPrefabs = new List<GameObject>();
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        public static readonly List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        public static readonly List<Type> entityStateTypes = new List<Type>();
    }

    public static class BodyCatalog
    {
        static readonly List<GameObject> bodies = new List<GameObject>();
        internal static void Init(IEnumerable<GameObject> all)
        {
            bodies.Clear(); bodies.AddRange(all);
            for (int i = 0; i < bodies.Count; i++) { var b = bodies[i].GetComponent<CharacterBody>(); if (b) b.bodyIndex = (BodyIndex)i; }
        }
        /// A body's index, from the prefab or any instance of it (the index is copied with it).
        public static BodyIndex FindBodyIndex(GameObject body)
        {
            var b = body ? body.GetComponent<CharacterBody>() : null;
            return b ? b.bodyIndex : BodyIndex.None;
        }
        public static BodyIndex FindBodyIndex(string name) => (BodyIndex)bodies.FindIndex(b => b && b.name == name);
        public static GameObject GetBodyPrefab(BodyIndex i) => i >= 0 && (int)i < bodies.Count ? bodies[(int)i] : null;
        public static GameObject FindBodyPrefab(string name) => bodies.FirstOrDefault(b => b && b.name == name);
    }
    public static class MasterCatalog
    {
        static readonly List<GameObject> masters = new List<GameObject>();
        internal static void Init(IEnumerable<GameObject> all) { masters.Clear(); masters.AddRange(all); }
        public static GameObject FindMasterPrefab(string name) => masters.FirstOrDefault(m => m && m.name == name);
    }
    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        internal static void Init(IEnumerable<BuffDef> all) { defs.Clear(); defs.AddRange(all); for (int i = 0; i < defs.Count; i++) defs[i].buffIndex = (BuffIndex)i; }
        public static BuffDef GetBuffDef(BuffIndex i) => i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
    }
    public class EffectDef { public GameObject prefab; public EffectIndex index; }
    public static class EffectCatalog
    {
        static readonly List<EffectDef> defs = new List<EffectDef>();
        internal static void Init(IEnumerable<GameObject> all) { defs.Clear(); foreach (var p in all) defs.Add(new EffectDef { prefab = p, index = (EffectIndex)defs.Count }); }
        public static EffectIndex FindEffectIndexFromPrefab(GameObject p) => p ? (EffectIndex)defs.FindIndex(d => d.prefab == p) : EffectIndex.Invalid;
        public static EffectDef GetEffectDef(EffectIndex i) => i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
    }
    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> defs = new List<SurvivorDef>();
        internal static void Init(IEnumerable<SurvivorDef> all) { defs.Clear(); defs.AddRange(all); }
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        public static SurvivorDef FindSurvivorDef(string name) => defs.FirstOrDefault(d => d.cachedName == name);
    }
    public static class UnlockableCatalog
    {
        static readonly Dictionary<string, UnlockableDef> defs = new Dictionary<string, UnlockableDef>();
        internal static void Init(IEnumerable<UnlockableDef> all) { foreach (var d in all) defs[d.cachedName] = d; }
        public static UnlockableDef GetUnlockableDef(string name) => name != null && defs.TryGetValue(name, out var d) ? d : null;
    }
    public static class ViewablesCatalog
    {
        public class Node { public string name; public bool isFolder; public Node(string name, bool isFolder) { this.name = name; this.isFolder = isFolder; } }
    }

    /// Builds the catalogues from the game's own content and what mods registered (the game does this
    /// once the plug-ins have loaded).
    public static class Catalogs
    {
        public static void Init()
        {
            BodyCatalog.Init(Assets.GameBodies().Concat(ContentManager.bodyPrefabs));
            MasterCatalog.Init(Assets.GameMasters().Concat(ContentManager.masterPrefabs));
            BuffCatalog.Init(RoR2Content.Buffs.All.Concat(ContentManager.buffDefs));
            EffectCatalog.Init(ContentManager.effectPrefabs);
            SurvivorCatalog.Init(ContentManager.survivorDefs);
            UnlockableCatalog.Init(ContentManager.unlockableDefs);
            AchievementManager.Init();
        }
    }

    public static class Language
    {
        public static readonly Dictionary<string, string> customTokens = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && customTokens.TryGetValue(token, out var s) ? s : token;
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
        public UnlockableDef unlockableDef;
    }
    public class UnlockableDef : ScriptableObject
    {
        public string cachedName, nameToken;
        public Sprite achievementIcon;
    }
    public class NetworkSoundEventDef : ScriptableObject { public string eventName; public Audio.NetworkSoundEventIndex index; }
    public class CharacterSpawnCard : ScriptableObject { public GameObject prefab; }
    public class GameEndingDef : ScriptableObject { public bool isWin; }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = Make("bdHiddenInvincibility"), Immune = Make("bdImmune"),
                Entangle = Make("bdEntangle", true), ArmorBoost = Make("bdArmorBoost"), LunarSecondaryRoot = Make("bdLunarSecondaryRoot", true),
                Nullified = Make("bdNullified", true), Cloak = Make("bdCloak");
            internal static IEnumerable<BuffDef> All => new[] { HiddenInvincibility, Immune, Entangle, ArmorBoost, LunarSecondaryRoot, Nullified, Cloak };
            static BuffDef Make(string n, bool debuff = false) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = n; b.isDebuff = debuff; return b; }
        }
        public static class GameEndings
        {
            public static readonly GameEndingDef MainEnding = Make("MainEnding", true), ObliterationEnding = Make("ObliterationEnding", false),
                StandardLoss = Make("StandardLoss", false);
            static GameEndingDef Make(string n, bool win) { var g = ScriptableObject.CreateInstance<GameEndingDef>(); g.name = n; g.isWin = win; return g; }
        }
    }

    /// <summary>
    /// Hard is the lowest value here, unlike the game, whose enum puts Easy and Normal below Hard;
    /// so in this stub a check such as selectedDifficulty &gt;= DifficultyIndex.Hard holds for
    /// every defined value.
    /// </summary>
    public enum DifficultyIndex { Hard, Ultima = 99 }

    public class NetworkUser : MonoBehaviour
    {
        public CharacterMaster master;
        public LocalUser localUser;
        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;
    }
    public class LocalUser
    {
        public UserProfile userProfile = new UserProfile();
        public NetworkUser currentNetworkUser;
        public CharacterBody cachedBody => currentNetworkUser ? currentNetworkUser.GetCurrentBody() : null;
    }
    public static class LocalUserManager
    {
        /// <summary>
        /// A plain, writable list in this stub, unlike the game's read-only collection, so users
        /// can be added to it directly.
        /// </summary>
        public static readonly List<LocalUser> readOnlyLocalUsersList = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => readOnlyLocalUsersList.FirstOrDefault();
    }
    public class UserProfile
    {
        public readonly HashSet<string> unlockables = new HashSet<string>(), achievements = new HashSet<string>();
        public event Action<UnlockableDef> onUnlockableGranted;
        public bool HasUnlockable(UnlockableDef d) => !d || unlockables.Contains(d.cachedName);
        public bool HasAchievement(string id) => achievements.Contains(id);
        public void GrantUnlockable(UnlockableDef d) { if (d && unlockables.Add(d.cachedName)) onUnlockableGranted?.Invoke(d); }
        public void AddAchievement(string id, bool grant)
        {
            if (!achievements.Add(id)) return;
            var def = AchievementManager.GetAchievementDef(id);
            if (grant && def != null) GrantUnlockable(UnlockableCatalog.GetUnlockableDef(def.unlockableRewardIdentifier));
        }
    }

    public class RunReport
    {
        public class PlayerInfo { public BodyIndex bodyIndex = BodyIndex.None; public string name; public NetworkUser networkUser; }
        public GameEndingDef gameEnding;
        public PlayerInfo[] playerInfos = Array.Empty<PlayerInfo>();
    }

    /// A run: the players' survivor with its chosen skin and skills, the difficulty, the clock, and its end.
    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Hard;
        public float fixedTime { get; private set; }
        public bool isGameOverServer { get; private set; }
        public readonly List<NetworkUser> users = new List<NetworkUser>();
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
        void FixedUpdate() { fixedTime += Time.fixedDeltaTime; TemporaryOverlayManager.Tick(Time.fixedDeltaTime); }

        /// The run ends: the report is made and shown, and end-of-run achievements judge it.
        public RunReport BeginGameOver(GameEndingDef ending)
        {
            if (isGameOverServer) return null;
            isGameOverServer = true;
            var report = new RunReport
            {
                gameEnding = ending,
                playerInfos = users.Select(u => new RunReport.PlayerInfo { networkUser = u, name = u.name, bodyIndex = u.master && u.master.bodyPrefab ? BodyCatalog.FindBodyIndex(u.master.bodyPrefab) : BodyIndex.None }).ToArray(),
            };
            onClientGameOverGlobal?.Invoke(this, report);
            var panel = new GameObject("GameEndReportPanel").AddComponent<UI.GameEndReportPanelController>();
            panel.SetDisplayData(new UI.GameEndReportPanelController.DisplayData { runReport = report });
            return report;
        }
    }

    public static class Chat
    {
        /// Every line said, formatted as the game shows it.
        public static readonly List<string> log = new List<string>();
        public static event Action<string> onChatChanged;
        public abstract class ChatMessageBase { public abstract string ConstructChatString(); }
        public class NpcChatMessage : ChatMessageBase
        {
            public string baseToken, formatStringToken, sound;
            public GameObject sender;
            public override string ConstructChatString()
            {
                var text = Language.GetString(baseToken);
                if (formatStringToken != null && Language.customTokens.ContainsKey(formatStringToken)) return string.Format(Language.GetString(formatStringToken), text);
                var who = sender ? (sender.GetComponent<CharacterBody>() ? sender.GetComponent<CharacterBody>().GetDisplayName() : sender.name) : "";
                return who + ": " + text;
            }
        }
        public static void SendBroadcastChat(ChatMessageBase m) { var s = m.ConstructChatString(); log.Add(s); onChatChanged?.Invoke(s); }
    }

    // Components of the game's bodies that the plug-in sets and reads.
    public class ProvidenceController : MonoBehaviour
    {
        public float pulseRadius, pulseForce, pulseLiftForce, pulseCurseEffectVisualRadius, pulseProjectileSpawnOffset, pulseProjectileDamageCoefficient, pulseProjectileSpeed, pulseProjectileForce;
        public int pulseCurse, pulseBaseProjectileCount, pulseProjectileLayerCount;
        public uint shadowCloneGoldReward;
        public GameObject pulseEffectPrefab, pulseCurseEffectPrefab, pulseProjectilePrefab, minePoolPrefab;
        public CharacterSpawnCard shadowCloneCard, shadowCloneDummyCard, shadowCloneDummyLasorCard;
        public bool isDesperation, shouldUseUndeadArmy;
    }
    public class ProvidenceSuckerController : MonoBehaviour { }
    public class CameraTargetParams : MonoBehaviour { public CharacterCameraParams cameraParams; }
    public class CharacterCameraParams : ScriptableObject { }
    public class Interactor : MonoBehaviour { public float maxInteractionDistance = 1f; }
    public class InteractionDriver : MonoBehaviour { public bool highlightInteractor; }
    public class EquipmentSlot : MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : Attribute
    {
        public string identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier;
        public uint lunarCoinReward;
        public Type serverTrackerType;
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier; this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier; this.lunarCoinReward = lunarCoinReward; this.serverTrackerType = serverTrackerType;
        }
    }
    public class AchievementDef
    {
        public string identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier;
        public Type type, serverTrackerType;
    }

    /// Finds every [RegisterAchievement] class in the loaded assemblies; for the local user it installs
    /// those whose prerequisite is met, and each grant installs the ones that waited on it.
    public static class AchievementManager
    {
        static readonly Dictionary<string, AchievementDef> defs = new Dictionary<string, AchievementDef>();
        static readonly List<BaseAchievement> installed = new List<BaseAchievement>();
        public static AchievementDef GetAchievementDef(string id) => defs.TryGetValue(id, out var d) ? d : null;
        internal static void Init()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types; try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    var attr = (RegisterAchievementAttribute)Attribute.GetCustomAttribute(t, typeof(RegisterAchievementAttribute));
                    if (attr == null || !typeof(BaseAchievement).IsAssignableFrom(t)) continue;
                    defs[attr.identifier] = new AchievementDef { identifier = attr.identifier, unlockableRewardIdentifier = attr.unlockableRewardIdentifier, prerequisiteAchievementIdentifier = attr.prerequisiteAchievementIdentifier, type = t, serverTrackerType = attr.serverTrackerType };
                }
            }
        }
        /// Installs the user's achievements that are not achieved and whose prerequisite is.
        public static void Install(LocalUser user)
        {
            foreach (var d in defs.Values)
            {
                if (user.userProfile.HasAchievement(d.identifier) || installed.Any(i => i.def == d && i.localUser == user)) continue;
                if (d.prerequisiteAchievementIdentifier != null && !user.userProfile.HasAchievement(d.prerequisiteAchievementIdentifier)) continue;
                var a = (BaseAchievement)Activator.CreateInstance(d.type, true);
                a.def = d; a.localUser = user; a.userProfile = user.userProfile;
                installed.Add(a);
                a.OnInstall();
            }
        }
        public static void UninstallAll() { foreach (var a in installed.ToArray()) a.Uninstall(); installed.Clear(); }
        internal static void Granted(BaseAchievement a)
        {
            a.userProfile.AddAchievement(a.def.identifier, true);
            a.Uninstall();
            installed.Remove(a);
            Install(a.localUser);
        }
        internal static void BodyChanged() { foreach (var a in installed.ToArray()) a.CheckBody(); }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        internal AchievementDef def;
        public LocalUser localUser;
        public UserProfile userProfile;
        BaseServerAchievement server;
        bool bodyMet, uninstalled;
        protected virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        public virtual void OnInstall() { CheckBody(); }
        public virtual void OnUninstall() { }
        internal void Uninstall() { if (uninstalled) return; uninstalled = true; SetServerTracked(false); if (bodyMet) { bodyMet = false; OnBodyRequirementBroken(); } OnUninstall(); }
        protected virtual void OnBodyRequirementMet() { }
        protected virtual void OnBodyRequirementBroken() { }
        internal void CheckBody()
        {
            if (uninstalled) return;
            var need = LookUpRequiredBodyIndex();
            var body = localUser?.cachedBody;
            bool met = need != BodyIndex.None && body && body.bodyIndex == need;
            if (met == bodyMet) return;
            bodyMet = met;
            if (met) OnBodyRequirementMet(); else OnBodyRequirementBroken();
        }
        protected void SetServerTracked(bool on)
        {
            if (on == (server != null)) return;
            if (on)
            {
                if (def?.serverTrackerType == null) return;
                server = (BaseServerAchievement)Activator.CreateInstance(def.serverTrackerType, true);
                server.owner = this;
                server.serverAchievementTracker = new ServerAchievementTracker { user = localUser };
                server.OnInstall();
            }
            else { var s = server; server = null; s.OnUninstall(); }
        }
        public void Grant() { if (!uninstalled) AchievementManager.Granted(this); }
    }
    /// The user's network user, which in the game outlives the runs (its master is the current one).
    public class ServerAchievementTracker { internal LocalUser user; public NetworkUser networkUser => user?.currentNetworkUser; }
    public abstract class BaseServerAchievement
    {
        internal BaseAchievement owner;
        public ServerAchievementTracker serverAchievementTracker;
        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }
        protected void Grant() => owner.Grant();
    }
    /// Granted when a run is won on Monsoon (or harder) as the required survivor.
    public abstract class BasePerSurvivorClearGameMonsoonAchievement : BaseAchievement
    {
        protected override void OnBodyRequirementMet() { base.OnBodyRequirementMet(); Run.onClientGameOverGlobal += OnGameOver; }
        protected override void OnBodyRequirementBroken() { Run.onClientGameOverGlobal -= OnGameOver; base.OnBodyRequirementBroken(); }
        public override void OnUninstall() { Run.onClientGameOverGlobal -= OnGameOver; base.OnUninstall(); }
        void OnGameOver(Run run, RunReport report)
        {
            if (report.gameEnding && (report.gameEnding.isWin || report.gameEnding == RoR2Content.GameEndings.ObliterationEnding) && run.selectedDifficulty >= DifficultyIndex.Hard) Grant();
        }
    }
    /// Granted when a run is won on Ultima as the required survivor, judged by its server tracker.
    public abstract class BasePerSurvivorClearUltimaAchievement : BaseAchievement
    {
        protected override void OnBodyRequirementMet() { base.OnBodyRequirementMet(); SetServerTracked(true); }
        protected override void OnBodyRequirementBroken() { SetServerTracked(false); base.OnBodyRequirementBroken(); }
        public class BasePerSurvivorClearUltimaServerAchievement : BaseServerAchievement
        {
            public override void OnInstall() { base.OnInstall(); Run.onClientGameOverGlobal += OnGameOver; }
            public override void OnUninstall() { Run.onClientGameOverGlobal -= OnGameOver; base.OnUninstall(); }
            void OnGameOver(Run run, RunReport report) { if (report.gameEnding && report.gameEnding.isWin && run.selectedDifficulty == DifficultyIndex.Ultima) Grant(); }
        }
    }
}

namespace RoR2.CharacterSpeech
{
    public class BrotherSpeechDriver : MonoBehaviour
    {
        /// The boss first sees the players: the hook event wraps the game's own line.
        public void DoInitialSightResponse() => On.RoR2.CharacterSpeech.BrotherSpeechDriver.Run(this, s => Chat.SendBroadcastChat(new Chat.NpcChatMessage { baseToken = "BROTHER_SEE_1", formatStringToken = "BROTHER_DIALOGUE_FORMAT", sender = s.gameObject }));
    }
    public class FalseSonBossSpeechDriver : MonoBehaviour
    {
        public void DoInitialSightResponse() => On.RoR2.CharacterSpeech.FalseSonBossSpeechDriver.Run(this, s => Chat.SendBroadcastChat(new Chat.NpcChatMessage { baseToken = "FALSESONBOSS_SEE_1", formatStringToken = "FALSESONBOSS_DIALOGUE_FORMAT", sender = s.gameObject }));
    }
}

namespace RoR2.UI
{
    public class GameEndReportPanelController : MonoBehaviour
    {
        public struct DisplayData { public RunReport runReport; }
        public DisplayData displayData { get; private set; }
        public TMPro.TextMeshProUGUI finalMessageLabel;
        void Awake() { finalMessageLabel = new GameObject("FinalMessage").AddComponent<TMPro.TextMeshProUGUI>(); finalMessageLabel.transform.SetParent(transform, false); }
        public void SetDisplayData(DisplayData d)
        {
            displayData = d;
            var infos = d.runReport?.playerInfos ?? Array.Empty<RunReport.PlayerInfo>();
            for (int i = 0; i < infos.Length; i++) SetPlayerInfo(infos[i], i);
        }
        /// Shows a player's end text: the survivor's outro, or its escape-failure text on a loss.
        public void SetPlayerInfo(RunReport.PlayerInfo info, int playerIndex) => On.RoR2.UI.GameEndReportPanelController.Run(this, info, playerIndex, (self, pi, idx) =>
        {
            var body = BodyCatalog.GetBodyPrefab(pi?.bodyIndex ?? BodyIndex.None);
            var sd = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s.bodyPrefab && s.bodyPrefab == body);
            var won = self.displayData.runReport?.gameEnding && self.displayData.runReport.gameEnding.isWin;
            self.finalMessageLabel.SetText(sd ? Language.GetString(won ? sd.outroFlavorToken : sd.mainEndingEscapeFailureFlavorToken) : "", true);
        });
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
        public void SetText(string t, bool sync = true) => text = t;
    }
}

/// The hook events (MonoMod's On.* in the game): each event wraps the method it hooks; the last hook
/// added runs outermost and calls orig to go on.
namespace On.RoR2
{
    public static class EntityStateMachine
    {
        public delegate void orig_FixedUpdate(global::RoR2.EntityStateMachine self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.EntityStateMachine self);
        public delegate void orig_Update(global::RoR2.EntityStateMachine self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.EntityStateMachine self);
        public static event hook_FixedUpdate FixedUpdate;
        public static event hook_Update Update;
        internal static void RunFixedUpdate(global::RoR2.EntityStateMachine m)
        {
            orig_FixedUpdate f = s => s.FixedUpdateInner();
            if (FixedUpdate != null) foreach (hook_FixedUpdate h in FixedUpdate.GetInvocationList()) { var next = f; f = s => h(next, s); }
            f(m);
        }
        internal static void RunUpdate(global::RoR2.EntityStateMachine m)
        {
            orig_Update f = s => s.UpdateInner();
            if (Update != null) foreach (hook_Update h in Update.GetInvocationList()) { var next = f; f = s => h(next, s); }
            f(m);
        }
    }
}
namespace On.RoR2.CharacterSpeech
{
    public static class BrotherSpeechDriver
    {
        public delegate void orig_DoInitialSightResponse(global::RoR2.CharacterSpeech.BrotherSpeechDriver self);
        public delegate void hook_DoInitialSightResponse(orig_DoInitialSightResponse orig, global::RoR2.CharacterSpeech.BrotherSpeechDriver self);
        public static event hook_DoInitialSightResponse DoInitialSightResponse;
        internal static void Run(global::RoR2.CharacterSpeech.BrotherSpeechDriver self, Action<global::RoR2.CharacterSpeech.BrotherSpeechDriver> body)
        {
            orig_DoInitialSightResponse f = s => body(s);
            if (DoInitialSightResponse != null) foreach (hook_DoInitialSightResponse h in DoInitialSightResponse.GetInvocationList()) { var next = f; f = s => h(next, s); }
            f(self);
        }
    }
    public static class FalseSonBossSpeechDriver
    {
        public delegate void orig_DoInitialSightResponse(global::RoR2.CharacterSpeech.FalseSonBossSpeechDriver self);
        public delegate void hook_DoInitialSightResponse(orig_DoInitialSightResponse orig, global::RoR2.CharacterSpeech.FalseSonBossSpeechDriver self);
        public static event hook_DoInitialSightResponse DoInitialSightResponse;
        internal static void Run(global::RoR2.CharacterSpeech.FalseSonBossSpeechDriver self, Action<global::RoR2.CharacterSpeech.FalseSonBossSpeechDriver> body)
        {
            orig_DoInitialSightResponse f = s => body(s);
            if (DoInitialSightResponse != null) foreach (hook_DoInitialSightResponse h in DoInitialSightResponse.GetInvocationList()) { var next = f; f = s => h(next, s); }
            f(self);
        }
    }
}
namespace On.RoR2.UI
{
    public static class GameEndReportPanelController
    {
        public delegate void orig_SetPlayerInfo(global::RoR2.UI.GameEndReportPanelController self, global::RoR2.RunReport.PlayerInfo playerInfo, int playerIndex);
        public delegate void hook_SetPlayerInfo(orig_SetPlayerInfo orig, global::RoR2.UI.GameEndReportPanelController self, global::RoR2.RunReport.PlayerInfo playerInfo, int playerIndex);
        public static event hook_SetPlayerInfo SetPlayerInfo;
        internal static void Run(global::RoR2.UI.GameEndReportPanelController self, global::RoR2.RunReport.PlayerInfo pi, int idx, orig_SetPlayerInfo body)
        {
            var f = body;
            if (SetPlayerInfo != null) foreach (hook_SetPlayerInfo h in SetPlayerInfo.GetInvocationList()) { var next = f; f = (s, p, i) => h(next, s, p, i); }
            f(self, pi, idx);
        }
    }
}
namespace RoR2.Networking { internal class Namespace { } }

public static class AkSoundEngine
{
    public static readonly HashSet<uint> stopped = new HashSet<uint>();
    /// <summary>
    /// Only records the id and returns 0; Wwise's StopPlayingID stops the sound playing under that
    /// id, and nothing plays in this stub.
    /// </summary>
    public static int StopPlayingID(uint id) { stopped.Add(id); return 0; }
}
