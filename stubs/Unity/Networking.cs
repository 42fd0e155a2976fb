// Stand-in for Unity's networking (UnityEngine.Networking) and Addressables (UnityEngine.AddressableAssets):
// a single process that is server, host and client at once; writers and readers are real byte streams;
// assets are served by address from AssetStore, which the game stand-in fills with placeholders.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// Always true in this stub; in Unity it is true only while a server is running.
        /// </summary>
        public static bool active = true;
    }

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value;
        public NetworkInstanceId(uint v) { Value = v; }
        public bool IsEmpty() => Value == 0;
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public class NetworkIdentity : Behaviour
    {
        static uint next;
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        NetworkInstanceId id;
        public bool localPlayerAuthority { get; set; }
        /// <summary>
        /// Here an id is taken from a counter on first read, and the object is entered in spawned
        /// at that moment; in Unity the server assigns netId when it spawns the object.
        /// </summary>
        public NetworkInstanceId netId { get { if (id.IsEmpty()) { id = new NetworkInstanceId(++next); spawned[id.Value] = this; } return id; } }
        void OnDestroy() { spawned.Remove(id.Value); }
        public static GameObject Find(NetworkInstanceId i) => spawned.TryGetValue(i.Value, out var ni) && ni ? ni.gameObject : null;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
    }

    public class NetworkWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(ms); }
        public byte[] ToArray() { w.Flush(); return ms.ToArray(); }
        public void Write(int v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(byte v) => w.Write(v);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(NetworkInstanceId id) => w.Write(id.Value);
    }
    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] data) { r = new BinaryReader(new MemoryStream(data)); }
        public NetworkReader(NetworkWriter w) : this(w.ToArray()) { }
        public int ReadInt32() => r.ReadInt32();
        public float ReadSingle() => r.ReadSingle();
        public byte ReadByte() => r.ReadByte();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        internal T result; internal Exception error;
        public T WaitForCompletion() { if (error != null) throw error; return result; }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    /// The asset database: the game registers assets (or factories) by address.
    public static class AssetStore
    {
        internal static readonly Dictionary<string, Func<Object>> factories = new Dictionary<string, Func<Object>>();
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        public static void Register(string key, Func<Object> make) { factories[key] = make; loaded.Remove(key); }
        public static void Remove(string key) { factories.Remove(key); loaded.Remove(key); }
        public static bool Has(string key) => factories.ContainsKey(key);
        internal static Object Get(string key)
        {
            if (loaded.TryGetValue(key, out var o) && o) return o;
            if (!factories.TryGetValue(key, out var f)) return null;
            return loaded[key] = f();
        }
    }

    public static class Addressables
    {
        /// <summary>
        /// Resolves synchronously during this call, so the handle is already complete; Unity's
        /// Addressables load in the background.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            var k = key as string ?? key?.ToString();
            var o = k == null ? null : AssetStore.Get(k);
            if (o is T t) return new AsyncOperationHandle<T> { result = t };
            if (o is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)))
                return new AsyncOperationHandle<T> { result = (T)(object)go.GetComponent(typeof(T)) };
            return new AsyncOperationHandle<T> { error = new InvalidKeyException("No Location found for Key=" + k) };
        }
    }
    public class InvalidKeyException : Exception { public InvalidKeyException(string m) : base(m) { } }

    [Serializable]
    public class AssetReference
    {
        public string AssetGUID;
        public AssetReference(string guid) { AssetGUID = guid; }
        public object RuntimeKey => AssetGUID;
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
    }
    [Serializable]
    public class AssetReferenceT<T> : AssetReference where T : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}
