// Stand-in for Unity's netcode (Unity.Netcode) and Unity.Collections: the network manager with its client ids,
// named messages, buffers with a little-endian byte layout, and object ownership. Plain: nothing goes on a wire.
// What is sent goes to an outbox that the host reads; the host delivers what comes in with Deliver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable }

    // The host sets it up: as host, IsServer with LocalClientId 0; as a client, its own id.
    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton;

        public bool IsListening, IsServer;
        public ulong LocalClientId;
        public List<ulong> ConnectedClientsIds = new();
        public CustomMessagingManager CustomMessagingManager = new();
        public NetworkSpawnManager SpawnManager = new();
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        public readonly List<(string name, ulong target, byte[] bytes)> Outbox = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
            Outbox.Add((messageName, clientId, messageStream.ToArray()));

        // The host's part: a message from a peer arrives.
        public void Deliver(string messageName, ulong senderClientId, byte[] bytes)
        {
            if (handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
                handler(senderClientId, new FastBufferReader(bytes));
        }
    }

    // Fixed in size: a write past it throws, as the engine's safe writes do.
    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream;
        private readonly BinaryWriter writer;

        public FastBufferWriter(int size, Allocator allocator)
        {
            stream = new MemoryStream(new byte[size]);
            writer = new BinaryWriter(stream);
        }

        public void WriteValueSafe(in ulong value) => writer.Write(value);
        public void WriteValueSafe(in int value) => writer.Write(value);

        public void WriteValueSafe(in Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public byte[] ToArray() => stream.ToArray().Take((int)stream.Position).ToArray();

        public void Dispose() => writer.Dispose();
    }

    public sealed class FastBufferReader
    {
        private readonly BinaryReader reader;

        public FastBufferReader(byte[] bytes) => reader = new BinaryReader(new MemoryStream(bytes));

        public void ReadValueSafe(out ulong value) => value = reader.ReadUInt64();
        public void ReadValueSafe(out int value) => value = reader.ReadInt32();
        public void ReadValueSafe(out Vector3 value) => value = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId, OwnerClientId;
        public bool IsOwner => OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }
}
