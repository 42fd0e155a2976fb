/*
 * Defines six unlockables, their achievement text, and the achievements that grant them, plus a
 * lookup from skill definitions to the unlockable that gates each one. Unlocks.Init creates and
 * registers the UnlockableDefs and language strings. Lock fills the skill lookup, and For reads it
 * back, returning null whenever the unlock-all setting is on. The character achievement is tracked
 * on the server from install onward. The skill achievements derive from
 * EchoServerTrackedAchievement, so their server halves listen only while the body requirement for
 * this survivor is met. Each server half subscribes to global game events on install, unsubscribes
 * on uninstall, and calls Grant when its condition holds.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Achievements;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace EchoProvidencePlayable
{
    // -------- achievement/unlockable registry ------------------------------------
    internal static class Unlocks
    {
        internal const string AchCharacter = "DravaraEchoTogetherAtLast";   // defeat Providence and Mithrix in one run
        internal const string AchMastery = "DravaraEchoClearGameMonsoon";  // per-survivor clear GameMonsoon
        internal const string AchMemento = "DravaraEchoClearUltima";       // per-survivor clear Ultima
        internal const string AchGlaive = "DravaraEchoBossBlink";          // finish off a boss
        internal const string AchDeluge = "DravaraEchoSpecialMultikill";   // 8 special kills in a second
        internal const string AchMeteor = "DravaraEchoBigHit";             // 5000 dmg single hit

        /// <summary>
        /// These stay null until Init runs.
        /// </summary>
        internal static UnlockableDef Character, Mastery, Memento, Glaive, Deluge, Meteor;
        /// <summary>
        /// Unlocks count as enabled exactly when the unlock-all setting is off.
        /// </summary>
        internal static bool Enabled => !EchoProvidencePlugin.cUnlockAll.Value;

        /// <summary>
        /// The cachedName must equal the unlockable name in the RegisterAchievement attributes
        /// below, for example "Characters.DravaraEchoProvidence", or the achievement grants
        /// nothing.
        /// </summary>
        private static UnlockableDef Make(string id, string nameToken)
        {
            // Each definition is created at runtime and handed to R2API's content addition, with
            // its display name coming from the plugin's token prefix.
            var u = ScriptableObject.CreateInstance<UnlockableDef>();
            u.cachedName = id;
            u.nameToken = nameToken;
            R2API.ContentAddition.AddUnlockableDef(u);
            return u;
        }

        /// <summary>
        /// Keys use the upper-cased id, so "DravaraEchoBigHit" gives
        /// "ACHIEVEMENT_DRAVARAECHOBIGHIT_NAME".
        /// </summary>
        private static void Ach(string id, string name, string desc)
        {
            R2API.LanguageAPI.Add("ACHIEVEMENT_" + id.ToUpperInvariant() + "_NAME", name);
            R2API.LanguageAPI.Add("ACHIEVEMENT_" + id.ToUpperInvariant() + "_DESCRIPTION", desc);
        }

        internal static void Init()
        {
            Character = Make("Characters.DravaraEchoProvidence", EchoProvidencePlugin.TOK + "NAME");
            Mastery = Make("Skins.DravaraEchoProvidence.Bulwark", EchoProvidencePlugin.TOK + "SKIN_MASTERY");
            Memento = Make("Skins.DravaraEchoProvidence.Brother", EchoProvidencePlugin.TOK + "SKIN_BROTHER");
            Glaive = Make("Skills.DravaraEchoProvidence.WurmGlaive", EchoProvidencePlugin.TOK + "SECONDARY_GLAIVE_NAME");
            Deluge = Make("Skills.DravaraEchoProvidence.Deluge", EchoProvidencePlugin.TOK + "SPECIAL_DELUGE_NAME");
            Meteor = Make("Skills.DravaraEchoProvidence.Meteor", EchoProvidencePlugin.TOK + "SPECIAL_METEOR_NAME");

            Ach(AchCharacter, "Together at Last", "Defeat Providence and Mithrix in the same run.");
            Ach(AchMastery, "Echo of Providence: Mastery", "As the Echo of Providence, beat the game or obliterate on Monsoon.");
            Ach(AchMemento, "Echo of Providence: Memento Mori", "As the Echo of Providence, defeat Providence.");
            Ach(AchGlaive, "Echo of Providence: Serpent's Due", "As the Echo of Providence, finish off a boss with Blink Strike.");
            Ach(AchDeluge, "Echo of Providence: Shatterstorm", "As the Echo of Providence, kill 8 enemies within 1 second with your Special.");
            Ach(AchMeteor, "Echo of Providence: Judgement", "As the Echo of Providence, deal 5,000 damage in a single hit.");

            EchoProvidencePlugin.Log.LogInfo("[unlocks] " + (Enabled ? "enabled" : "disabled (UnlockAll)"));
        }

        /// <summary>
        /// Skill definition to the unlockable that gates it; a repeated Lock for the same skill
        /// replaces the earlier entry, and a null skill or unlockable is skipped.
        /// </summary>
        private static readonly Dictionary<SkillDef, UnlockableDef> forSkill = new Dictionary<SkillDef, UnlockableDef>();

        internal static void Lock(SkillDef def, UnlockableDef u)
        {
            if (def && u)
            {
                forSkill[def] = u;
            }
        }

        internal static UnlockableDef For(SkillDef def)
        {
            UnlockableDef u;
            // Returns null when unlocks are disabled, the skill is null, or the skill was never
            // locked.
            return (Enabled && def && forSkill.TryGetValue(def, out u)) ? u : null;
        }

        internal static void SetIcon(UnlockableDef u, Sprite s)
        {
            // The first icon set wins; a later call never replaces an existing icon.
            if (u && s && !u.achievementIcon)
            {
                u.achievementIcon = s;
            }
        }
        internal static void SetIcon(UnlockableDef u, Texture t)
        {
            // Only a Texture2D is accepted, turned into a sprite of the whole texture with a
            // centred pivot; other texture types are ignored.
            if (u && t is Texture2D tex && !u.achievementIcon)
            {
                u.achievementIcon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f));
            }
        }
        /// <summary>
        /// Gives BodyIndex.None while the body prefab is not yet set.
        /// </summary>
        internal static BodyIndex EchoIndex => EchoProvidencePlugin.bodyPrefab
            ? BodyCatalog.FindBodyIndex(EchoProvidencePlugin.bodyPrefab) : BodyIndex.None;
    }


    // -------- achievements -------------------------------------------------------

    // Defeat Providence AND Mithrix (Brother) in the same run.
    [RegisterAchievement(Unlocks.AchCharacter, "Characters.DravaraEchoProvidence", null, 10, typeof(EchoTogetherAtLastAchievement.Server))]
    public class EchoTogetherAtLastAchievement : BaseAchievement
    {
        public override void OnInstall()
        {
            base.OnInstall();
            // Server tracking starts as soon as the achievement is installed, with no body
            // requirement.
            SetServerTracked(true);
        }
        public override void OnUninstall()
        {
            SetServerTracked(false);
            base.OnUninstall();
        }

        private class Server : BaseServerAchievement
        {
            /// <summary>
            /// Remembers the run the two flags belong to, so a new run starts from nothing.
            /// </summary>
            private Run run;
            private bool providence, mithrix;
            private BodyIndex brotherHurt = BodyIndex.None;
            public override void OnInstall()
            {
                base.OnInstall();
                // Found by name; if no such body exists this stays None, and the None check in
                // OnDeath keeps unrelated deaths from matching it.
                brotherHurt = BodyCatalog.FindBodyIndex("BrotherHurtBody");
                EntityStates.Missions.ProvidenceBossEncounter.BossDeath.onProvidenceDefeatedServer += OnProvidence;
                GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            }
            public override void OnUninstall()
            {
                EntityStates.Missions.ProvidenceBossEncounter.BossDeath.onProvidenceDefeatedServer -= OnProvidence;
                GlobalEventManager.onCharacterDeathGlobal -= OnDeath;
                base.OnUninstall();
            }
            /// <summary>
            /// Both flags reset on the first event of a new run: Providence beaten in one run and
            /// Mithrix in the next grant nothing.
            /// </summary>
            private void SameRun() { if (run != Run.instance) { run = Run.instance; providence = mithrix = false; } }
            private void Check() { if (providence && mithrix) Grant(); }
            private void OnProvidence() { SameRun(); providence = true; Check(); }
            private void OnDeath(DamageReport r)
            {
                if (r is null || r.victimBodyIndex == BodyIndex.None) return;
                // Only deaths whose body index is BrotherHurtBody set the flag.
                if (r.victimBodyIndex != brotherHurt) return;   // mithrix, any phase
                SameRun(); mithrix = true; Check();
            }
        }
    }

    // Vanilla per-survivor mastery/memento achievements.
    [RegisterAchievement(Unlocks.AchMastery, "Skins.DravaraEchoProvidence.Bulwark", Unlocks.AchCharacter, 10, null)]
    public class EchoMasteryAchievement : BasePerSurvivorClearGameMonsoonAchievement
    {
        /// <summary>
        /// The vanilla base does the Monsoon clear check; this supplies the body that must have
        /// been played.
        /// </summary>
        protected override BodyIndex LookUpRequiredBodyIndex() => Unlocks.EchoIndex;
    }

    [RegisterAchievement(Unlocks.AchMemento, "Skins.DravaraEchoProvidence.Brother", Unlocks.AchCharacter, 10,
        typeof(EchoMementoMoriAchievement.Server))]
    public class EchoMementoMoriAchievement : BasePerSurvivorClearUltimaAchievement
    {
        protected override BodyIndex LookUpRequiredBodyIndex() => Unlocks.EchoIndex;
        /// <summary>
        /// An empty subclass, so the attribute above can name a server type nested in this
        /// achievement.
        /// </summary>
        protected class Server : BasePerSurvivorClearUltimaAchievement.BasePerSurvivorClearUltimaServerAchievement { }
    }

    public abstract class EchoServerTrackedAchievement : BaseAchievement
    {
        /// <summary>
        /// Server-side listeners for these achievements run only while the local user meets this
        /// body requirement, since tracking is switched on and off with it.
        /// </summary>
        protected override BodyIndex LookUpRequiredBodyIndex() => Unlocks.EchoIndex;
        protected override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            SetServerTracked(true);
        }
        protected override void OnBodyRequirementBroken()
        {
            SetServerTracked(false);
            base.OnBodyRequirementBroken();
        }
    }

    // Finish off a boss with a secondary-skill hit.
    [RegisterAchievement(Unlocks.AchGlaive, "Skills.DravaraEchoProvidence.WurmGlaive", Unlocks.AchCharacter, 3, typeof(EchoBossBlinkAchievement.Server))]
    public class EchoBossBlinkAchievement : EchoServerTrackedAchievement
    {
        private class Server : BaseServerAchievement
        {
            public override void OnInstall() { base.OnInstall(); GlobalEventManager.onCharacterDeathGlobal += OnDeath; }
            public override void OnUninstall() { GlobalEventManager.onCharacterDeathGlobal -= OnDeath; base.OnUninstall(); }
            private void OnDeath(DamageReport r)
            {
                // Only boss deaths with an attacking master count.
                if (r is null || !r.victimIsBoss || !r.attackerMaster) return;
                // The kill must belong to the master of the user this tracker serves.
                if (serverAchievementTracker.networkUser.master != r.attackerMaster) return;
                // Granted when the killing blow came from a Secondary skill.
                if (r.damageInfo is DamageInfo di && di.damageType.damageSource == DamageSource.Secondary)
                    Grant();
            }
        }
    }

    // Special kills >= 8 within one second.
    [RegisterAchievement(Unlocks.AchDeluge, "Skills.DravaraEchoProvidence.Deluge", Unlocks.AchCharacter, 3, typeof(EchoSpecialMultikillAchievement.Server))]
    public class EchoSpecialMultikillAchievement : EchoServerTrackedAchievement
    {
        private class Server : BaseServerAchievement
        {
            /// <summary>
            /// Timestamps of recent Special kills, oldest first.
            /// </summary>
            private readonly Queue<float> kills = new Queue<float>();
            public override void OnInstall() { base.OnInstall(); GlobalEventManager.onCharacterDeathGlobal += OnDeath; }
            public override void OnUninstall() { GlobalEventManager.onCharacterDeathGlobal -= OnDeath; base.OnUninstall(); }
            private void OnDeath(DamageReport r)
            {
                if (r is null || !r.attackerMaster) return;
                if (serverAchievementTracker.networkUser.master != r.attackerMaster) return;
                if (r.damageInfo is not DamageInfo di || di.damageType.damageSource != DamageSource.Special) return;
                // Uses the run's fixed time when a run exists, else Unity's fixed time.
                float now = Run.instance ? Run.instance.fixedTime : UnityEngine.Time.fixedTime;
                // Stamps older than one second are dropped from the front: kills at 0.0 through
                // 0.7 in steps of 0.1 give eight stamps and a grant, while a stamp exactly 1.0 s
                // old is kept because the test is strictly greater.
                kills.Enqueue(now);
                while (kills.Count > 0 && now - kills.Peek() > 1f) kills.Dequeue();
                if (kills.Count >= 8) Grant();
            }
        }
    }

    // Any single hit >= 5000.
    [RegisterAchievement(Unlocks.AchMeteor, "Skills.DravaraEchoProvidence.Meteor", Unlocks.AchCharacter, 3, typeof(EchoBigHitAchievement.Server))]
    public class EchoBigHitAchievement : EchoServerTrackedAchievement
    {
        private class Server : BaseServerAchievement
        {
            public override void OnInstall() { base.OnInstall(); GlobalEventManager.onServerDamageDealt += OnHit; }
            public override void OnUninstall() { GlobalEventManager.onServerDamageDealt -= OnHit; base.OnUninstall(); }
            private void OnHit(DamageReport r)
            {
                if (r is null || !r.attackerMaster) return;
                if (serverAchievementTracker.networkUser.master != r.attackerMaster) return;
                // Any damage source counts; only the size of the single hit matters.
                if (r.damageDealt >= 5000f) Grant();
            }
        }
    }
}
