// Stand-in for the game's own start-up and run set-up (namespace RoR2): once the plug-ins are loaded the
// catalogues are built and the local user's profile gets its achievements; a run spawns the chosen
// survivor with the skin and skill variants its profile allows, and placeholder monsters.
using System;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class GameHost
    {
        public static event Action<string> onMessage;
        internal static void Say(string m) { onMessage?.Invoke(m); Debug.Log(m); }

        /// The game finishes loading: catalogues from the registered content, the profile's achievements.
        public static LocalUser Boot()
        {
            Catalogs.Init();
            var user = new LocalUser();
            LocalUserManager.readOnlyLocalUsersList.Clear();
            LocalUserManager.readOnlyLocalUsersList.Add(user);
            AchievementManager.Install(user);
            return user;
        }
    }

    public partial class Run
    {
        public CharacterBody player { get; private set; }

        /// Starts a run with the survivor (by SurvivorDef name), the skin and each slot's variant index.
        /// A locked survivor, skin or variant falls back to the default, as character select allows.
        public static Run Begin(string survivorName, int skin = 0, int[] variants = null, DifficultyIndex difficulty = DifficultyIndex.Hard)
        {
            if (instance) Destroy(instance.gameObject);
            var run = new GameObject("Run").AddComponent<Run>();
            run.selectedDifficulty = difficulty;
            if (survivorName == null) return run;
            var user = LocalUserManager.GetFirstLocalUser();
            var profile = user?.userProfile ?? new UserProfile();
            bool Open(UnlockableDef u, string what) { if (profile.HasUnlockable(u)) return true; GameHost.Say(what + " is locked"); return false; }
            var sd = SurvivorCatalog.FindSurvivorDef(survivorName);
            if (!sd) { GameHost.Say($"survivor {survivorName} is missing"); return run; }
            if (!Open(sd.unlockableDef, "survivor " + survivorName)) return run;
            var master = new GameObject(survivorName + "Master").AddComponent<CharacterMaster>();
            master.bodyPrefab = sd.bodyPrefab; master.teamIndex = TeamIndex.Player;
            var nu = master.gameObject.AddComponent<NetworkUser>();
            nu.master = master; nu.localUser = user;
            if (user != null) user.currentNetworkUser = nu;
            run.users.Add(nu);

            // the choices are set before the body's Start
            var body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            body.isPlayerControlled = true;
            var msc = ModelSkin(body);
            if (msc && skin > 0 && skin < msc.skins.Length && Open(msc.skins[skin].unlockableDef, "skin " + msc.skins[skin].name)) body.skinIndex = (uint)skin;
            var slots = body.GetComponent<SkillLocator>();
            var gs = new[] { slots.primary, slots.secondary, slots.utility, slots.special };
            for (int i = 0; i < gs.Length && variants != null && i < variants.Length; i++)
            {
                if (!gs[i] || !gs[i].skillFamily || variants[i] <= 0 || variants[i] >= gs[i].skillFamily.variants.Length) continue;
                var v = gs[i].skillFamily.variants[variants[i]];
                if (Open(v.unlockableDef, "skill " + v.skillDef.skillName)) gs[i].SetBaseSkill(v.skillDef);
            }
            run.player = body;
            AchievementManager.BodyChanged();
            return run;
        }

        static ModelSkinController ModelSkin(CharacterBody b) => b.modelLocator && b.modelLocator.modelTransform ? b.modelLocator.modelTransform.GetComponent<ModelSkinController>() : null;

        /// Spawns a game body by its catalogue name on the monster team.
        public CharacterBody SpawnMonster(string bodyName, Vector3 pos, bool boss = false)
        {
            var prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) throw new ArgumentException("No body " + bodyName);
            var master = new GameObject(bodyName + "Master").AddComponent<CharacterMaster>();
            master.bodyPrefab = prefab; master.teamIndex = TeamIndex.Monster; master.isBoss = boss;
            var face = new Vector3(-pos.x, 0f, -pos.z);   // towards the origin, where the player starts
            var body = master.SpawnBody(pos, Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face : Vector3.forward));
            body.isBoss = boss;
            return body;
        }
    }
}
