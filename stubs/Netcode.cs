// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, Unity.Netcode.Components): this process is the host.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public const ulong ServerClientId = 0;

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsConnectedClient => IsClient;
        public bool IsListening => IsServer || IsClient;
        public ulong LocalClientId { get; private set; }
        public readonly List<GameObject> Prefabs = new List<GameObject>();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyList<ulong> ConnectedClientsIds => new List<ulong>(ConnectedClients.Keys);

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        internal ulong nextObjectId = 1;

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        /// <summary>
        /// Only sets the host flags and raises OnClientConnectedCallback for the local client,
        /// synchronously. No transport starts and no other client can ever connect, unlike
        /// Netcode's StartHost.
        /// </summary>
        public bool StartHost()
        {
            Singleton = this;
            IsServer = IsHost = IsClient = true;
            LocalClientId = ServerClientId;
            ConnectedClients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            foreach (var obj in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                if (obj != null) obj.Despawn(true);
            foreach (var id in new List<ulong>(ConnectedClients.Keys))
                OnClientDisconnectCallback?.Invoke(id);
            ConnectedClients.Clear();
            IsServer = IsHost = IsClient = false;
        }

        public void AddNetworkPrefab(GameObject prefab) { if (!Prefabs.Contains(prefab)) Prefabs.Add(prefab); }

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        /// <summary>
        /// Failures throw InvalidOperationException here. Netcode throws NotServerException when
        /// the caller is not the server and SpawnStateException when the object is already spawned.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn objects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            NetworkObjectId = nm.nextObjectId++;
            OwnerClientId = clientId;
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            nm.SpawnManager.SpawnedObjectsList.Add(this);
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.NetworkObject == this) b.OnNetworkSpawn();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            Unregister();
            if (destroy) Destroy(gameObject);
        }

        private void Unregister()
        {
            var nm = NetworkManager.Singleton;
            IsSpawned = false;
            if (nm != null)
            {
                nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
                nm.SpawnManager.SpawnedObjectsList.Remove(this);
            }
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.NetworkObject == this) b.OnNetworkDespawn();
        }


        /// <summary>
        /// Only sets the owner id, with no server or spawned check and no ownership callbacks.
        /// Netcode's ChangeOwnership requires the server and raises OnGainedOwnership and
        /// OnLostOwnership.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        private void OnDestroy()
        {
            if (IsSpawned) Unregister();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject netObj;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject
        {
            get
            {
                if (netObj == null) netObj = GetComponentInParent<NetworkObject>();
                return netObj;
            }
        }
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkObject != null ? NetworkObject.IsOwner : NetworkManager.Singleton != null;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject) : this(gameObject == null ? null : gameObject.GetComponent<NetworkObject>()) { }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager = networkManager ?? NetworkManager.Singleton;
            networkObject = null;
            return networkManager != null && networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject obj) => new NetworkObjectReference(obj);
        public static implicit operator NetworkObjectReference(GameObject obj) => new NetworkObjectReference(obj);
        public static implicit operator NetworkObject(NetworkObjectReference r) => r.TryGet(out var o) ? o : null;
        public static implicit operator GameObject(NetworkObjectReference r) => r.TryGet(out var o) ? o.gameObject : null;
    }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        private T value;

        /// <summary>
        /// The read and write permissions are ignored, so any code may set Value. Netcode refuses a
        /// client's write when it lacks write permission.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            // OnValueChanged fires at once, in this process only; no value is sent to any other
            // client.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T prev = this.value;
                this.value = value;
                OnValueChanged?.Invoke(prev, value);
            }
        }
    }

    /// <summary>
    /// Nothing reads these RPC attributes, so a method marked ServerRpc or ClientRpc runs as a
    /// plain local call and RequireOwnership is never checked. Netcode rewrites such calls into
    /// network messages.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// With no transport, a message addressed to any client id but the local one is dropped.
        /// The local client gets its message at once through Deliver.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId == manager.LocalClientId) Deliver(messageName, messageStream);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in clientIds)
                if (id == manager.LocalClientId) Deliver(messageName, messageStream);
        }

        /// <summary>
        /// Only this process's registered handler receives the message, because no other client
        /// exists.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Deliver(messageName, messageStream);
        }

        // The message reaches the handler at once, as sent from this client.
        private void Deliver(string name, FastBufferWriter stream)
        {
            if (!handlers.TryGetValue(name, out var handler)) return;
            var reader = new FastBufferReader(stream, Allocator.Temp);
            handler(manager.LocalClientId, reader);
        }
    }

    internal sealed class ByteBuffer
    {
        public byte[] Data;
        public int Position;
        public int Length;
        public int MaxCapacity;
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly ByteBuffer buf;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buf = new ByteBuffer { Data = new byte[Math.Max(size, 0)], MaxCapacity = Math.Max(size, maxSize) };
        }

        public int Position => buf.Position;
        public int Length => Math.Max(buf.Length, buf.Position);

        public bool TryBeginWrite(int bytes)
        {
            int need = buf.Position + bytes;
            if (need <= buf.Data.Length) return true;
            if (need > buf.MaxCapacity) return false;
            int cap = Math.Max(need, Math.Min(buf.MaxCapacity, Math.Max(8, buf.Data.Length * 2)));
            Array.Resize(ref buf.Data, cap);
            return true;
        }

        private Span<byte> Take(int n)
        {
            if (!TryBeginWrite(n)) throw new OverflowException("Writing past the end of the buffer");
            var s = new Span<byte>(buf.Data, buf.Position, n);
            buf.Position += n;
            if (buf.Position > buf.Length) buf.Length = buf.Position;
            return s;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.Write(Take(Unsafe.SizeOf<T>()), in value);

        public void WriteValueSafe<T>(T[] value) where T : unmanaged
        {
            WriteValueSafe(value.Length);
            MemoryMarshal.AsBytes(new ReadOnlySpan<T>(value)).CopyTo(Take(value.Length * Unsafe.SizeOf<T>()));
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            if (oneByteChars) foreach (char c in s) WriteByteSafe((byte)c);
            else foreach (char c in s) WriteValueSafe(c);
        }

        public void WriteByteSafe(byte value) => Take(1)[0] = value;

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            new ReadOnlySpan<byte>(value, offset, size).CopyTo(Take(size));
        }

        public byte[] ToArray()
        {
            var a = new byte[Length];
            Array.Copy(buf.Data, a, a.Length);
            return a;
        }

        /// <summary>
        /// Frees nothing, so the buffer stays usable after Dispose, and the reader's Dispose does
        /// the same. Netcode releases the native memory here.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly ByteBuffer buf;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (length < 0) length = buffer.Length - offset;
            var data = new byte[length];
            Array.Copy(buffer, offset, data, 0, length);
            buf = new ByteBuffer { Data = data, Length = length, MaxCapacity = length };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset) { }

        public int Position => buf.Position;
        public int Length => buf.Length;

        public bool TryBeginRead(int bytes) => buf.Position + bytes <= buf.Length;

        private ReadOnlySpan<byte> Take(int n)
        {
            if (!TryBeginRead(n)) throw new OverflowException("Reading past the end of the buffer");
            var s = new ReadOnlySpan<byte>(buf.Data, buf.Position, n);
            buf.Position += n;
            return s;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int n);
            value = new T[n];
            Take(n * Unsafe.SizeOf<T>()).CopyTo(MemoryMarshal.AsBytes(new Span<T>(value)));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint n);
            var sb = new StringBuilder((int)n);
            for (uint i = 0; i < n; i++)
            {
                if (oneByteChars) { ReadByteSafe(out byte b); sb.Append((char)b); }
                else { ReadValueSafe(out char c); sb.Append(c); }
            }
            s = sb.ToString();
        }

        public void ReadByteSafe(out byte value) => value = Take(1)[0];

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => Take(size).CopyTo(new Span<byte>(value, offset, size));

        public byte[] ToArray()
        {
            var a = new byte[buf.Length];
            Array.Copy(buf.Data, a, a.Length);
            return a;
        }

        public void Dispose() { }
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>
    /// Empty, so no position, rotation or scale is synchronized, unlike Netcode's NetworkTransform.
    /// </summary>
    public class NetworkTransform : NetworkBehaviour { }
}
