// Stand-in for the game's assets (namespace RoR2): blank placeholders, registered by address in AssetStore,
// holding just the components and child names that the plug-in reads (no art). Meshes are boxes of eight
// vertices, textures 4x4 ramps, materials plain with the properties the plug-in reads (their shader lists them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterSpeech;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public static class Assets
    {
        const string B = "RoR2/Base/", D = "RoR2/DLC4/", Std = "Hopoo Games/Deferred/Standard", Cloud = "Hopoo Games/FX/Cloud Remap";
        static readonly Color Malachite = new Color(0.2f, 0.95f, 0.5f), Lunar = new Color(0.35f, 0.55f, 1f), Gold = new Color(1f, 0.75f, 0.25f);

        /// The game's own bodies the catalogue knows: the bosses the dialogue and achievements name, and a plain monster.
        static readonly string[] bodies = { B + "Brother/BrotherBody.prefab", B + "Brother/BrotherHurtBody.prefab",
            "RoR2/DLC2/FalseSonBoss/FalseSonBossBody.prefab", "RoR2/DLC2/FalseSonBoss/FalseSonBossBodyBrokenLunarShard.prefab", B + "Lemurian/LemurianBody.prefab" };

        /// The game's masters the catalogue knows: the plain monster's.
        static readonly string[] masters = { B + "Lemurian/LemurianMaster.prefab" };

        static IEnumerable<(string key, Func<UnityEngine.Object> make)> Addresses()
        {
            yield return (bodies[0], () => Monster("BrotherBody", "BROTHER", 1.2f, 4f, 1000f, 16f, Lunar, typeof(BrotherSpeechDriver)));
            yield return (bodies[1], () => Monster("BrotherHurtBody", "BROTHER", 1.2f, 4f, 1400f, 16f, Lunar, typeof(BrotherSpeechDriver)));
            yield return (bodies[2], () => Monster("FalseSonBossBody", "FALSESONBOSS", 1.5f, 5f, 1200f, 18f, Gold, typeof(FalseSonBossSpeechDriver)));
            yield return (bodies[3], () => Monster("FalseSonBossBodyBrokenLunarShard", "FALSESONBOSS", 1.5f, 5f, 1600f, 18f, Gold, typeof(FalseSonBossSpeechDriver)));
            yield return (bodies[4], () => Monster("LemurianBody", "LEMURIAN", 1f, 2.5f, 80f, 12f, new Color(0.9f, 0.5f, 0.3f)));
            yield return (masters[0], () => Master("LemurianMaster", Get<GameObject>(bodies[4])));
            yield return (D + "ProvBody.prefab", ProvBody);
            yield return (D + "ProvFinalBody.prefab", ProvFinalBody);
            yield return (D + "ReaperBossAssailSlashMalachiteProjectile.prefab", () => Slash("ReaperBossAssailSlashMalachite", Malachite));
            yield return (D + "Reaper/ReaperAssailSlashProjectile.prefab", () => Slash("ReaperAssailSlash", new Color(0.6f, 0.3f, 1f)));
            yield return (D + "MalachiteSunderProjectile.prefab", () => Slash("MalachiteSunder", Malachite));
            yield return (D + "LilReaper/BigSlashProjectile.prefab", () => Slash("BigSlash", new Color(0.6f, 0.3f, 1f)));
            yield return (D + "SwordSwipe2.asset", () => Skill("SwordSwipe2", "SwordSwipe2Melee", "Weapon", 0f));
            yield return (D + "GhastlyPursuitDash.asset", () => Skill("GhastlyPursuitDash", "GhastlyPursuitDash", "Body", 8f));
            yield return (D + "Ult.asset", () => Skill("Ult", "FinalPulse", "Body", 30f));
            foreach (var n in new[] { "BlinkIn", "BlinkOut", "DashImpact", "DownSwing", "SplitStart", "SplitEnd", "SmashExplosion", "MeteorImpact" })
                yield return (D + "Providence" + n + ".prefab", () => Effect("Providence" + n, Malachite));
            yield return (D + "ProvidencePillar.prefab", () => Visual("ProvidencePillar", new Vector3(0f, 2f, 0f), new Vector3(1.5f, 4f, 1.5f), Mat("matProvidencePillar", Std, ("_Color", Malachite), ("_EmColor", Malachite))));
            yield return (D + "matProvidenceTrail.mat", () => FxMat("matProvidenceTrail", Malachite));
            yield return (D + "matProvidenceGhost.mat", () => Mat("matProvidenceGhost", Cloud, ("_TintColor", Malachite), ("_Boost", 1.2f)));
            yield return (D + "matProvidenceOverlay.mat", () => Mat("matProvidenceOverlay", Cloud, ("_TintColor", Malachite), ("_ExternalAlpha", 1f)));
            yield return (D + "HallowingShrineBase.prefab", Shrine);
            yield return (D + "ChampRushPortal.prefab", () => Visual("ChampRushPortal", new Vector3(0f, 5.7f, 0f), new Vector3(8f, 11.4f, 0.5f), FxMat("matChampRushPortal", new Color(0.6f, 0.3f, 1f)), typeof(NetworkIdentity), typeof(BoxCollider)));
            yield return (D + "GildedWurmLaserBody.prefab", Wurm);
            yield return (D + "matWorm1Body.mat", () => Mat("matWorm1Body", Std, ("_Color", Gold), ("_EmColor", Gold * 0.5f), ("_FresnelRamp", Tex("texWormRamp", Gold)), ("_Fade", 1f)));
            yield return (B + "UI/StandardCrosshair.prefab", () => Prefab("StandardCrosshair"));
            yield return (B + "Loader/LoaderBody.prefab", () => CameraBody("LoaderBody"));
            yield return (B + "Huntress/HuntressTrackingIndicator.prefab", Indicator);
            yield return (B + "Merc/OmniImpactVFXSlashMerc.prefab", () => Effect("OmniImpactVFXSlashMerc", new Color(0.45f, 0.8f, 1f)));
            yield return (B + "Merc/nseMercSwordImpact.asset", () => { var s = ScriptableObject.CreateInstance<NetworkSoundEventDef>(); s.name = "nseMercSwordImpact"; s.eventName = "Play_merc_sword_impact"; return s; });
            yield return (B + "Titan/matTitanGold.mat", () => Mat("matTitanGold", Std, ("_Color", Gold), ("_EmColor", Gold), ("_MainTex", Tex("texTitanGold", Gold))));
            yield return (B + "Vagrant/VagrantNovaAreaIndicator.prefab", () => { var g = Visual("VagrantNovaAreaIndicator", Vector3.zero, Vector3.one * 2f, FxMat("matVagrantNovaAreaIndicator", new Color(0.75f, 0.45f, 1f)), typeof(DestroyOnTimer)); g.transform.GetChild(0).localScale = Vector3.one * 0.5f; return g; });
            yield return (B + "Brother/LunarShardGhost.prefab", () => { var g = Visual("LunarShardGhost", Vector3.zero, new Vector3(0.3f, 0.3f, 1.2f), FxMat("matLunarShard", Lunar), typeof(ProjectileGhostController)); Particles(g.transform, "LunarShardTrail", Vector3.zero, Lunar); return g; });
        }

        /// Registers every address the stand-in holds; an address already there keeps what it loaded.
        public static void Register()
        {
            // The game's own language tokens that the plug-in's lines are shown with.
            foreach (var (k, v) in new[] { ("BROTHER_BODY_NAME", "Mithrix"), ("FALSESONBOSS_BODY_NAME", "False Son"), ("LEMURIAN_BODY_NAME", "Lemurian"),
                ("PROV_DIALOGUE_FORMAT", "Providence: {0}"), ("BROTHER_DIALOGUE_FORMAT", "Mithrix: {0}"), ("FALSESONBOSS_DIALOGUE_FORMAT", "False Son: {0}"),
                ("BROTHER_SEE_1", "Come, brother."), ("FALSESONBOSS_SEE_1", "You will not pass.") })
                if (!Language.customTokens.ContainsKey(k)) Language.customTokens[k] = v;
            foreach (var (key, make) in Addresses()) if (!AssetStore.Has(key)) AssetStore.Register(key, make);
        }

        internal static IEnumerable<GameObject> GameBodies()
        {
            Register();
            return bodies.Select(k => (GameObject)AssetStore.Get(k)).ToList();
        }

        internal static IEnumerable<GameObject> GameMasters()
        {
            Register();
            return masters.Select(k => (GameObject)AssetStore.Get(k)).ToList();
        }

        // ---- builders ----
        static GameObject Prefab(string name, params Type[] comps)
        {
            var g = new GameObject(name, true);
            foreach (var t in comps) g.AddComponent(t);
            return g;
        }
        static GameObject Child(Transform parent, string name, Vector3 at, params Type[] comps)
        {
            var g = Prefab(name, comps);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            return g;
        }
        static T Get<T>(string key) where T : UnityEngine.Object => (T)AssetStore.Get(key);
        static void Set(object o, string field, object v) => o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v);

        static Mesh Box(string name, Vector3 size, Vector3 center = default)
        {
            var m = new Mesh
            {
                name = name,
                vertices = Enumerable.Range(0, 8).Select(i => center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))).ToArray(),
                triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 },
            };
            m.RecalculateBounds();
            return m;
        }
        /// A 4x4 ramp from black to the colour.
        static Texture2D Tex(string name, Color c)
        {
            var t = new Texture2D(4, 4) { name = name, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(Enumerable.Range(0, 16).Select(i => Color.Lerp(Color.black, c, (i % 4 + 1) / 4f)).ToArray());
            return t;
        }
        static Sprite Icon(string name) => Sprite.Create(Tex(name, Color.gray), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        /// A material with the given properties set, its shader listing them.
        static Material Mat(string name, string shader, params (string key, object value)[] props)
        {
            var sh = new Shader { name = shader };
            var m = new Material(sh) { name = name };
            foreach (var (k, v) in props)
            {
                if (v is Color c) m.SetColor(k, c); else if (v is Texture t) m.SetTexture(k, t); else m.SetFloat(k, (float)v);
                sh.properties.Add((k, v is Color ? ShaderPropertyType.Color : v is Texture ? ShaderPropertyType.Texture : ShaderPropertyType.Float));
            }
            return m;
        }
        static Material FxMat(string name, Color c) => Mat(name, Cloud, ("_TintColor", c), ("_RemapTex", Tex("texRamp" + name, c)));

        static GameObject MeshChild(Transform parent, string name, Vector3 at, Vector3 size, Material mat)
        {
            var g = Child(parent, name, at, typeof(MeshFilter), typeof(MeshRenderer));
            g.GetComponent<MeshFilter>().sharedMesh = Box(name, size);
            g.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return g;
        }
        /// A prefab whose look is one mesh child (named after it).
        static GameObject Visual(string name, Vector3 at, Vector3 size, Material mat, params Type[] comps)
        {
            var g = Prefab(name, comps);
            MeshChild(g.transform, name + "Mesh", at, size, mat);
            return g;
        }
        static GameObject Particles(Transform parent, string name, Vector3 at, Color c)
        {
            var g = Child(parent, name, at, typeof(ParticleSystem), typeof(ParticleSystemRenderer));
            var main = g.GetComponent<ParticleSystem>().main;
            main.startColor = c; main.startSize = 1.5f;
            g.GetComponent<ParticleSystemRenderer>().sharedMaterial = FxMat("mat" + name, c);
            return g;
        }
        /// An effect spawned through EffectManager: EffectComponent and a particle system of the colour.
        static GameObject Effect(string name, Color c)
        {
            var g = Prefab(name, typeof(EffectComponent));
            g.GetComponent<EffectComponent>().applyScale = true;
            Particles(g.transform, "Particles", Vector3.zero, c);
            return g;
        }
        static GameObject CameraBody(string name)
        {
            var g = Prefab(name, typeof(CameraTargetParams));
            var p = ScriptableObject.CreateInstance<CharacterCameraParams>(); p.name = "ccpStandard";
            g.GetComponent<CameraTargetParams>().cameraParams = p;
            return g;
        }
        static SkillDef Skill(string name, string state, string machine, float cd)
        {
            var s = ScriptableObject.CreateInstance<SkillDef>();
            s.name = s.skillName = name;
            s.skillNameToken = "PROVIDENCE_" + name.ToUpperInvariant() + "_NAME";
            s.icon = Icon("tex" + name + "Icon");
            s.activationState = new SerializableEntityStateType("EntityStates.Providence." + state);
            s.activationStateMachineName = machine;
            s.baseRechargeInterval = cd;
            return s;
        }
        static EntityStateMachine Machine(GameObject g, string name, Type init, Type main)
        {
            var m = g.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.initialStateType = new SerializableEntityStateType(init);
            m.mainStateType = new SerializableEntityStateType(main);
            return m;
        }

        /// A character body: what a spawned body needs, a capsule standing on the root (motor fields to match),
        /// and a model under ModelBase with a hurt box on the entityPrecise layer.
        static GameObject Body(string name, string token, float radius, float height, float hp, float damage, out Transform model, string mdl = null)
        {
            var g = Prefab(name, typeof(NetworkIdentity), typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent), typeof(CharacterMotor),
                typeof(CharacterDirection), typeof(InputBankTest), typeof(SkillLocator), typeof(KinematicCharacterMotor), typeof(CapsuleCollider), typeof(ModelLocator));
            var b = g.GetComponent<CharacterBody>();
            b.baseNameToken = token + "_BODY_NAME";
            b.baseMaxHealth = hp; b.levelMaxHealth = hp * 0.3f; b.baseDamage = damage; b.levelDamage = damage * 0.2f; b.baseArmor = 20f;
            var cap = g.GetComponent<CapsuleCollider>();
            cap.radius = radius; cap.height = height; cap.center = new Vector3(0f, height / 2f, 0f);
            var kcc = g.GetComponent<KinematicCharacterMotor>();
            Set(kcc, "CapsuleRadius", radius); Set(kcc, "CapsuleHeight", height); Set(kcc, "CapsuleYOffset", height / 2f);
            var death = g.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = Machine(g, "Body", typeof(GenericCharacterMain), typeof(GenericCharacterMain));
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            var mb = Child(g.transform, "ModelBase", Vector3.zero).transform;
            model = Child(mb, mdl ?? "mdl" + name.Replace("Body", ""), Vector3.zero, typeof(CharacterModel), typeof(HurtBoxGroup)).transform;
            var ml = g.GetComponent<ModelLocator>();
            ml.modelBaseTransform = mb; ml.modelTransform = model;
            model.GetComponent<CharacterModel>().body = b;   // set on the prefab, as the game's are
            g.GetComponent<CharacterDirection>().targetTransform = mb;
            var hbGo = Child(model, "HurtBox", Vector3.zero, typeof(CapsuleCollider), typeof(HurtBox));
            hbGo.layer = LayerIndex.entityPrecise.intVal;
            var hc = hbGo.GetComponent<CapsuleCollider>();
            hc.radius = radius; hc.height = height; hc.center = cap.center;
            var hb = hbGo.GetComponent<HurtBox>(); var group = model.GetComponent<HurtBoxGroup>();
            hb.healthComponent = g.GetComponent<HealthComponent>(); hb.hurtBoxGroup = group; hb.isBullseye = true;
            group.hurtBoxes = new[] { hb }; group.mainHurtBox = hb;
            return g;
        }
        static void Show(Transform model, Renderer r) =>
            model.GetComponent<CharacterModel>().baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On } };

        /// A plain monster body with one box renderer; a speech driver marks a boss.
        static GameObject Monster(string name, string token, float radius, float height, float hp, float damage, Color c, Type speech = null)
        {
            // Bodies built here get an empty SkillLocator with no GenericSkill, and a model with
            // no Animator or ChildLocator, so they cannot attack or animate. The game's Mithrix,
            // False Son and Lemurian bodies carry their skills and animated models.
            var g = Body(name, token, radius, height, hp, damage, out var model);
            Show(model, MeshChild(model, name.Replace("Body", "Mesh"), new Vector3(0f, height / 2f, 0f), new Vector3(radius * 2f, height, radius * 2f), Mat("mat" + name, Std, ("_Color", c))).GetComponent<Renderer>());
            // the core (where aim and homing go) at mid-body
            g.GetComponent<CharacterBody>().overrideCoreTransform = Child(g.transform, "Core", new Vector3(0f, height / 2f, 0f)).transform;
            if (speech == null) return g;
            g.AddComponent(speech);
            var b = g.GetComponent<CharacterBody>();
            b.isChampion = true; b.hullClassification = HullClassification.Golem;
            return g;
        }
        static GameObject Master(string name, GameObject body)
        {
            // The master holds only NetworkIdentity and CharacterMaster, with no BaseAI or AI
            // skill drivers, so its body stands idle. The game's LemurianMaster carries its AI.
            var master = Prefab(name, typeof(NetworkIdentity), typeof(CharacterMaster));
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            return master;
        }
        /// A summon card: a master prefab spawning a small clone body.
        static CharacterSpawnCard Card(string name)
        {
            var body = Monster(name + "Body", "PROVIDENCE_SHADOWCLONE", 0.8f, 4f, 600f, 12f, Malachite);
            body.AddComponent<DeathRewards>();
            var master = Master(name + "Master", body);
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "csc" + name; card.prefab = master;
            return card;
        }

        // The boss's rig: bone, parent, local position (a 10 m figure). Left-side entries are mirrored to the right.
        static readonly (string bone, string parent, Vector3 at)[] rig =
        {
            ("root", null, Vector3.zero), ("root2", "root", Vector3.zero), ("pelvis", "root2", new Vector3(0f, 4.6f, 0f)),
            ("spine_01", "pelvis", new Vector3(0f, 0.6f, 0f)), ("spine_02", "spine_01", new Vector3(0f, 0.6f, 0f)), ("spine_03", "spine_02", new Vector3(0f, 0.6f, 0f)),
            ("spine_04", "spine_03", new Vector3(0f, 0.6f, 0f)), ("spine_05", "spine_04", new Vector3(0f, 0.6f, 0f)),
            ("neck_01", "spine_05", new Vector3(0f, 0.6f, 0f)), ("head", "neck_01", new Vector3(0f, 0.6f, 0f)),
            ("clavicle_l", "spine_05", new Vector3(0.4f, 0.3f, 0f)), ("upperarm_l", "clavicle_l", new Vector3(0.9f, 0f, 0f)),
            ("lowerarm_l", "upperarm_l", new Vector3(1.4f, 0f, 0f)), ("hand_l", "lowerarm_l", new Vector3(1.3f, 0f, 0f)),
            ("thigh_l", "pelvis", new Vector3(0.6f, -0.2f, 0f)), ("calf_l", "thigh_l", new Vector3(0f, -2.1f, 0f)),
            ("foot_l", "calf_l", new Vector3(0f, -2f, 0f)), ("ball_l", "foot_l", new Vector3(0f, -0.3f, 0.5f)),
            ("cape_l_00_jnt", "spine_04", new Vector3(0.5f, 0f, -0.6f)), ("cape_l_01_jnt", "cape_l_00_jnt", new Vector3(0f, -1.5f, -0.1f)),
            ("cape_l_02_jnt", "cape_l_01_jnt", new Vector3(0f, -1.5f, 0f)),
        };
        static readonly (string name, string bone)[] located =
        {
            ("Root", "root"), ("Root2", "root2"), ("Pelvis", "pelvis"), ("Chest", "spine_04"), ("Head", "head"), ("ThighL", "thigh_l"), ("ThighR", "thigh_r"),
            ("CalfL", "calf_l"), ("CalfR", "calf_r"), ("FootL", "foot_l"), ("FootR", "foot_r"), ("UpperArmL", "upperarm_l"), ("UpperArmR", "upperarm_r"), ("HandR", "hand_r"),
        };
        static readonly string[] fullBodyStates =
        {
            "BufferEmpty", "PrimaryStrikeRight", "PrimaryStrikeLeft", "PrimaryWindupRight", "Dash Forward, Enter", "Dash Forward, Loop", "Dash Forward, Exit",
            "Down Slam, Slash", "Down Slam, Smash", "Down Slam, Exit", "Down Slam, Recovery", "Teleport In", "Teleport Out", "Teleport In, Smash",
            "FinalCharge, Start", "FinalCharge, Pulse", "Summon Clone, Start", "Summon Clone, Exit",
        };

        /// The boss the survivor is cloned from.
        static GameObject ProvBody()
        {
            var g = Body("ProvBody", "PROVIDENCE", 2f, 10f, 2800f, 16f, out var model, "mdlProvidence");
            var b = g.GetComponent<CharacterBody>();
            b.subtitleNameToken = "PROVIDENCE_BODY_SUBTITLE";
            b.isChampion = true; b.hullClassification = HullClassification.BeetleQueen;
            b.baseMoveSpeed = 10f; b.baseJumpPower = 25f; b.baseArmor = 30f; b.bodyColor = Malachite;
            b.bodyFlags = CharacterBody.BodyFlags.IgnoreFallDamage | CharacterBody.BodyFlags.ResistantToAOE | CharacterBody.BodyFlags.ImmuneToExecutes | CharacterBody.BodyFlags.Ungrabbable;
            b.portraitIcon = Tex("texProvidenceIcon", Malachite);
            b.aimOriginTransform = Child(g.transform, "AimOrigin", new Vector3(0f, 9f, 0f)).transform;
            g.GetComponent<CharacterMotor>().mass = 1000f;
            var bodyMachine = EntityStateMachine.FindByCustomName(g, "Body");
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(SpawnTeleporterState));
            g.GetComponent<CharacterDeathBehavior>().idleStateMachine = new[] { Machine(g, "Weapon", typeof(Idle), typeof(Idle)) };

            // Four boss slots, each a family of the boss's skill.
            GenericSkill Slot(string slot, SkillDef def)
            {
                var gs = g.AddComponent<GenericSkill>();
                gs.skillName = slot;
                var fam = ScriptableObject.CreateInstance<SkillFamily>();
                fam.name = "Prov" + slot + "Family";
                fam.variants = new[] { new SkillFamily.Variant { skillDef = def } };
                Set(gs, "_skillFamily", fam);
                return gs;
            }
            var sl = g.GetComponent<SkillLocator>();
            sl.primary = Slot("Primary", Get<SkillDef>(D + "SwordSwipe2.asset"));
            sl.secondary = Slot("Secondary", Skill("BladeLunge", "BladeLunge", "Body", 4f));
            sl.utility = Slot("Utility", Get<SkillDef>(D + "GhastlyPursuitDash.asset"));
            sl.special = Slot("Special", Get<SkillDef>(D + "Ult.asset"));

            g.AddComponent<ProvidenceController>().shadowCloneCard = Card("ProvShadowClone");
            g.AddComponent<DeathRewards>().goldReward = 500;
            g.AddComponent<ProvidenceSuckerController>();
            var soh = g.AddComponent<SetStateOnHurt>(); soh.canBeHitStunned = soh.canBeStunned = soh.canBeFrozen = false;
            var cam = g.AddComponent<CameraTargetParams>();
            cam.cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>(); cam.cameraParams.name = "ccpProvidence";

            // The model: rig, skinned mesh, animator, child locator, footsteps, the sword's hit box, the cape's dynamic bones.
            var bones = new Dictionary<string, Transform>();
            var armature = Child(model, "ProvidenceArmature", Vector3.zero).transform;
            foreach (var (bone, parent, at) in rig.Concat(rig.Where(r => r.bone.Contains("_l")).Select(r => (r.bone.Replace("_l", "_r"), r.parent.Replace("_l", "_r"), new Vector3(-r.at.x, r.at.y, r.at.z)))))
                bones[bone] = Child(parent == null ? armature : bones[parent], bone, at).transform;
            var smr = Child(model, "ProvidenceMesh", Vector3.zero, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = Box("ProvidenceMesh", new Vector3(4f, 10f, 2f), new Vector3(0f, 5f, 0f));
            smr.bones = bones.Values.ToArray(); smr.rootBone = bones["pelvis"];
            smr.sharedMaterial = Mat("matProvidence", Std, ("_Color", Color.white), ("_EmColor", Malachite), ("_MainTex", Tex("texProvidence", Malachite)));
            Show(model, smr);

            var ctrl = new RuntimeAnimatorController
            {
                name = "animProvidence",
                layers = new[] { "Base Layer", "Body", "FullBody, Override", "Gesture, Override" },
                floatParameters = new[] { "walkSpeed", "SwordSwipe.playbackRate", "GhastlyPursuit.playbackRate", "DownSlam.playbackRate", "Teleport.playbackRate", "FinalCharge.playbackRate" },
                animationClips = new[] { ("idle", 2f), ("run", 0.8f), ("sprint", 0.6f), ("dash_strike_right", 1.1f), ("dash_strike_left", 1.1f), ("down_slam", 1.5f), ("final_charge", 2f) }
                    .Select(c => new AnimationClip { name = c.Item1, length = c.Item2 }).ToArray(),
            };
            ctrl.states[1] = new HashSet<string> { "Idle", "Run", "Sprint", "Death" };
            ctrl.states[2] = new HashSet<string>(fullBodyStates);
            ctrl.states[3] = new HashSet<string> { "BufferEmpty" };
            model.gameObject.AddComponent<Animator>().runtimeAnimatorController = ctrl;
            model.gameObject.AddComponent<ChildLocator>().Set(located.Select(p => new ChildLocator.NameTransformPair { name = p.name, transform = bones[p.bone] }).ToArray());
            var fs = model.gameObject.AddComponent<FootstepHandler>();
            fs.baseFootstepString = "Play_boss_providence_step";
            fs.footstepDustPrefab = Effect("GenericFootstepDust", Color.gray);
            var hitBox = Child(model, "SwordHitbox", new Vector3(0f, 5f, 4f), typeof(HitBox));
            hitBox.transform.localScale = new Vector3(6f, 6f, 8f);
            var hbg = model.gameObject.AddComponent<HitBoxGroup>();
            hbg.groupName = "Sword"; hbg.hitBoxes = new[] { hitBox.GetComponent<HitBox>() };
            foreach (var side in new[] { "l", "r" }) model.gameObject.AddComponent<DynamicBone>().m_Root = bones["cape_" + side + "_00_jnt"];
            return g;
        }

        /// The final phase's body: the donor of the pulse and the summon settings.
        static GameObject ProvFinalBody()
        {
            var g = Prefab("ProvFinalBody", typeof(NetworkIdentity), typeof(ProvidenceController));
            var pc = g.GetComponent<ProvidenceController>();
            pc.pulseRadius = 60f; pc.pulseForce = 3000f; pc.pulseLiftForce = 1500f; pc.pulseCurse = 5; pc.pulseCurseEffectVisualRadius = 40f;
            pc.pulseBaseProjectileCount = 8; pc.pulseProjectileLayerCount = 3; pc.pulseProjectileSpawnOffset = 2f;
            pc.pulseProjectileDamageCoefficient = 1.5f; pc.pulseProjectileSpeed = 30f; pc.pulseProjectileForce = 500f;
            pc.pulseEffectPrefab = Effect("ProvidencePulseEffect", Malachite);
            pc.pulseCurseEffectPrefab = Effect("ProvidencePulseCurseEffect", Malachite);
            pc.pulseProjectilePrefab = Projectile("ProvidencePulseProjectile", Visual("ProvidencePulseGhost", Vector3.zero, Vector3.one, FxMat("matProvidencePulse", Malachite), typeof(ProjectileGhostController)), 30f);
            pc.shadowCloneDummyCard = pc.shadowCloneDummyLasorCard = Card("ProvShadowCloneDummy");
            return g;
        }

        static GameObject Projectile(string name, GameObject ghost, float speed, params Type[] comps)
        {
            var g = Prefab(name, new[] { typeof(NetworkIdentity), typeof(ProjectileController), typeof(ProjectileDamage), typeof(ProjectileSimple) }.Concat(comps).ToArray());
            g.GetComponent<ProjectileController>().ghostPrefab = ghost;
            var ps = g.GetComponent<ProjectileSimple>();
            ps.desiredForwardSpeed = speed; ps.lifetime = 3f;
            return g;
        }
        /// A slash projectile (the boss's malachite slash and its kin): an overlap attack with its impact effect,
        /// a hit box off the flight axis, and the steering and targeting the survivor's copy drops.
        static GameObject Slash(string name, Color c)
        {
            var ghost = Visual(name + "Ghost", new Vector3(0.5f, 1f, 0f), new Vector3(8f, 2f, 0.5f), FxMat("mat" + name, c), typeof(ProjectileGhostController));
            Particles(ghost.transform, "SlashSparks", new Vector3(0.5f, 1f, 0f), c);
            var g = Projectile(name + "Projectile", ghost, 60f, typeof(ProjectileOverlapAttack), typeof(HitBoxGroup),
                typeof(ProjectileSteerTowardTarget), typeof(ProjectileDirectionalTargetFinder), typeof(ProjectileTargetComponent));
            g.GetComponent<ProjectileOverlapAttack>().impactEffect = Effect("OmniImpactVFX" + name, c);
            var hb = Child(g.transform, "Hitbox", new Vector3(0.5f, 1f, 0.5f), typeof(HitBox));
            hb.transform.localScale = new Vector3(8f, 2f, 2f);
            var grp = g.GetComponent<HitBoxGroup>();
            grp.groupName = "Slash"; grp.hitBoxes = new[] { hb.GetComponent<HitBox>() };
            return g;
        }
        static GameObject Indicator()
        {
            var g = Prefab("HuntressTrackingIndicator");
            var s = Child(g.transform, "Sprite", Vector3.zero, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            s.sprite = Icon("texHuntressTrackingIndicator"); s.color = new Color(1f, 0.35f, 0.3f, 0.9f);
            s.sharedMaterial = FxMat("matHuntressTrackingIndicator", new Color(1f, 0.35f, 0.3f));
            return g;
        }
        /// The Hallowing shrine, with the flame the soul orbs are made from.
        static GameObject Shrine()
        {
            var g = Visual("HallowingShrineBase", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f), Mat("matHallowingShrine", Std, ("_Color", Color.gray)), typeof(NetworkIdentity), typeof(BoxCollider));
            Particles(g.transform, "SoulFlame", new Vector3(0f, 2.5f, 0f), Malachite).AddComponent<Light>().color = Malachite;
            return g;
        }
        /// The Gilded Wurm: a model whose skinned mesh is bent along a spine of Head and Neck1..16 (~190 m long).
        static GameObject Wurm()
        {
            var g = Prefab("GildedWurmLaserBody", typeof(NetworkIdentity), typeof(CharacterBody), typeof(ModelLocator));
            var model = Child(g.transform, "mdlGildedWurm", Vector3.zero, typeof(CharacterModel)).transform;
            g.GetComponent<ModelLocator>().modelTransform = model;
            var bones = new List<Transform>();
            for (var i = 0; i < 17; i++) bones.Add(Child(i == 0 ? model : bones[i - 1], i == 0 ? "Head" : "Neck" + i, i == 0 ? new Vector3(0f, 4f, 0f) : new Vector3(0f, 0f, -12f)).transform);
            var smr = Child(model, "WormMesh", Vector3.zero, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = Box("WormMesh", new Vector3(8f, 8f, 200f), new Vector3(0f, 4f, -96f));
            smr.bones = bones.ToArray(); smr.rootBone = bones[0];
            smr.sharedMaterial = Get<Material>(D + "matWorm1Body.mat");
            Show(model, smr);
            return g;
        }
    }
}

/// The game's spring bone (the boss's cape chains carry it): the plug-in sets its floats by name.
public class DynamicBone : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// This stub holds only the fields set by name and has no update of its own, so the cape chains
    /// never swing. The real DynamicBone simulates its chain every frame and has many more
    /// settings.
    /// </summary>
    public UnityEngine.Transform m_Root;
    public float m_Damping = 0.1f, m_Elasticity = 0.1f, m_Stiffness = 0.1f, m_Inert;
}
