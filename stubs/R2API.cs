// Small working replacement for R2API, the modding library: content added to the lists the game's
// catalogues read (RoR2.ContentManager), language tokens stored for RoR2.Language, prefab clones kept
// out of the scene, modded damage types carried by attacks onto DamageInfo, and network messages
// delivered in-process (one process is server and client).
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class Modules
    {
        public static readonly string[] ModuleGuids =
        {
            "com.bepis.r2api", "com.bepis.r2api.content_management", "com.bepis.r2api.prefab", "com.bepis.r2api.language",
            "com.bepis.r2api.damagetype", "com.bepis.r2api.networking",
        };
    }

    public static class ContentAddition
    {
        public static bool AddBody(GameObject b) => Add(ContentManager.bodyPrefabs, b);
        public static bool AddMaster(GameObject m) => Add(ContentManager.masterPrefabs, m);
        public static bool AddProjectile(GameObject p) => Add(ContentManager.projectilePrefabs, p);
        public static bool AddEffect(GameObject e) => Add(ContentManager.effectPrefabs, e);
        public static bool AddSurvivorDef(SurvivorDef s) => Add(ContentManager.survivorDefs, s);
        public static bool AddSkillDef(RoR2.Skills.SkillDef s) => Add(ContentManager.skillDefs, s);
        public static bool AddSkillFamily(RoR2.Skills.SkillFamily f) => Add(ContentManager.skillFamilies, f);
        public static bool AddBuffDef(BuffDef b) => Add(ContentManager.buffDefs, b);
        public static bool AddUnlockableDef(UnlockableDef u) => Add(ContentManager.unlockableDefs, u);
        public static EntityStates.SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityStates.EntityState
        {
            wasAdded = !ContentManager.entityStateTypes.Contains(typeof(T));
            if (wasAdded) ContentManager.entityStateTypes.Add(typeof(T));
            return new EntityStates.SerializableEntityStateType(typeof(T));
        }
        static bool Add<T>(List<T> list, T item) where T : UnityEngine.Object
        {
            if (!item || list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string token, string text) => Language.customTokens[token] = text;
    }

    public static class PrefabAPI
    {
        /// A copy of the hierarchy that stays out of the scene, as a prefab; registerNetwork gives it a
        /// NetworkIdentity the way a networked prefab needs one.
        public static GameObject InstantiateClone(this GameObject g, string name, bool registerNetwork = true)
        {
            var c = (GameObject)UnityEngine.Object.Clone(g, null, null, null, true);
            c.name = name;
            if (registerNetwork && !c.GetComponent<NetworkIdentity>()) c.AddComponent<NetworkIdentity>();
            return c;
        }
    }

    public static class DamageAPI
    {
        public enum ModdedDamageType { }
        static int reserved;
        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)(++reserved);
        public static void AddModdedDamageType(this BlastAttack a, ModdedDamageType t) => a.moddedDamageTypes.Add((int)t);
        public static void AddModdedDamageType(this OverlapAttack a, ModdedDamageType t) => a.moddedDamageTypes.Add((int)t);
        public static bool HasModdedDamageType(this DamageInfo d, ModdedDamageType t) => d.moddedDamageTypes.Contains((int)t);
    }
}

namespace R2API.Networking
{
    using R2API.Networking.Interfaces;
    /// <summary>
    /// Only Clients is defined here, while R2API's flag enum also has Server and Senders, so code
    /// that sends to those destinations cannot use this stub.
    /// </summary>
    public enum NetworkDestination : byte { Clients = 1 }
    public static class NetworkingAPI
    {
        static readonly HashSet<Type> registered = new HashSet<Type>();
        public static bool RegisterMessageType<T>() where T : INetMessage, new() => registered.Add(typeof(T));
        internal static bool IsRegistered(Type t) => registered.Contains(t);
    }
    public static class NetMessageExtensions
    {
        /// Serialises the message, then a fresh copy is read back and received: the in-process delivery.
        public static void Send(this INetMessage m, NetworkDestination d)
        {
            if (!NetworkingAPI.IsRegistered(m.GetType())) throw new InvalidOperationException("Message type not registered: " + m.GetType());
            var w = new NetworkWriter();
            m.Serialize(w);
            var copy = (INetMessage)Activator.CreateInstance(m.GetType(), true);
            copy.Deserialize(new NetworkReader(w));
            copy.OnReceived();
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject { void Serialize(NetworkWriter w); void Deserialize(NetworkReader r); }
    public interface INetMessage : ISerializableObject { void OnReceived(); }
}

namespace MonoMod.RuntimeDetour { internal class Namespace { } }
