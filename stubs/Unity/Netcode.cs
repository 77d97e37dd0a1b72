// Stand-in for Unity Netcode for GameObjects and Unity.Collections: one peer's manager, spawned objects, named messages with real bytes handed to a settable transport.
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode.Components
{
    // Stand-in namespace only: the add-on imports it and uses none of its types.
    internal static class NamespaceMarker { }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { UnreliableSequenced, ReliableSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        // Set by the host program (the example), as the game's connection would.
        public bool IsServer { get; set; }
        public bool IsListening { get; set; }
        public bool IsConnectedClient { get; set; }
        public ulong LocalClientId { get; set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();

        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public List<GameObject> NetworkPrefabs { get; } = new List<GameObject>();

        void Awake()
        {
            Singleton = this;
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        void OnDestroy() { if (Singleton == this) Singleton = null; }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab.GetComponent<NetworkObject>() == null) throw new Exception("Prefab " + prefab.name + " hat kein NetworkObject");
            NetworkPrefabs.Add(prefab);
        }
    }

    public class NetworkSpawnManager
    {
        internal ulong nextId = 1;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>Set by the host program: receives (message name, target client, bytes, delivery) of each sent message.</summary>
        public Action<string, ulong, byte[], NetworkDelivery> Transport;

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            // With no Transport set, the message is dropped without any error, unlike Netcode,
            // which sends it through the NetworkManager's network transport.
            Transport?.Invoke(name, clientId, messageStream.ToArray(), networkDelivery);
        }

        /// <summary>A message from the transport: reaches the handler registered under its name, with the sender's id.</summary>
        public void Receive(string name, ulong senderClientId, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate h))
            {
                using (FastBufferReader reader = new FastBufferReader(payload, Allocator.Temp)) h(senderClientId, reader);
            }
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) throw new Exception("NetworkManager lauscht nicht; Spawn nicht moeglich");
            if (!nm.IsServer) throw new Exception("Nur der Server darf Objekte spawnen");
            NetworkObjectId = nm.SpawnManager.nextId++;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        void OnDestroy()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (IsSpawned && nm != null) nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    public struct NetworkObjectReference
    {
        readonly ulong id;
        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsSpawned) throw new ArgumentException("NetworkObject ist nicht gespawnt");
            id = networkObject.NetworkObjectId;
        }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager = networkManager ?? NetworkManager.Singleton;
            networkObject = null;
            return networkManager != null && networkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject);
        }
    }

    // Copies of the struct share one buffer, as the engine's native buffer handle does.
    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream stream;
        readonly int capacity;

        /// <summary>
        /// The allocator argument is ignored here and a managed stream is used, whereas Netcode
        /// allocates native memory with it that Dispose must release.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            stream = new MemoryStream(size);
            capacity = Math.Max(size, maxSize);
        }

        public int Length => (int)stream.Length;

        public void WriteByteSafe(byte value) => WriteBytesSafe(new[] { value });

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            if (stream.Length + size > capacity) throw new OverflowException("Writing past the end of the buffer");
            stream.Write(value, offset, size);
        }

        public byte[] ToArray() => stream.ToArray();

        /// <summary>
        /// Dispose does nothing in this stub, unlike Netcode, where it frees the writer's native
        /// buffer.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] buffer;
        readonly int[] position;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            this.buffer = (byte[])buffer.Clone();
            position = new int[1];
        }

        public int Length => buffer.Length;

        public void ReadByteSafe(out byte value)
        {
            byte[] one = new byte[1];
            ReadBytesSafe(ref one, 1);
            value = one[0];
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (position[0] + size > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            Array.Copy(buffer, position[0], value, offset, size);
            position[0] += size;
        }

        public void Dispose() { }
    }
}
