// Stand-in for Unity's legacy networking (UnityEngine.Networking): one process plays the server;
// spawning hands out network ids, writers and readers really encode and decode bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public bool IsEmpty() => Value == 0;
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object other) => other is NetworkInstanceId id && Equals(id);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public struct NetworkHash128
    {
        internal ulong low, high;
        public bool IsValid() => low != 0 || high != 0;
        public override string ToString() => high.ToString("x16") + low.ToString("x16");
    }

    public class NetworkConnection
    {
        public int connectionId;
        public string address = "localhost";
        public NetworkConnection(int connectionId) { this.connectionId = connectionId; }
    }

    public class NetworkIdentity : Behaviour
    {
        public NetworkInstanceId netId { get; internal set; }
        public NetworkHash128 assetId;
        public bool isServer { get; internal set; }
        public bool isPingable = true;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() is NetworkIdentity id && id ? id.netId : default;
        /// <summary>
        /// True for every behaviour while NetworkServer.active, spawned or not; in UNET, isServer
        /// comes from the object's own NetworkIdentity having been spawned on the server.
        /// </summary>
        public bool isServer => NetworkServer.active;
    }

    public static class NetworkServer
    {
        private static uint lastNetId;
        /// <summary>True while this process hosts the game; a test sets it false to act as a client.</summary>
        public static bool active { get; set; }

        public static void Spawn(GameObject obj)
        {
            if (!active || !obj) return;
            // Every NetworkIdentity below the object, inactive ones too, gets an id here and
            // nothing is sent to clients; UNET also sends spawn messages.
            foreach (NetworkIdentity identity in obj.GetComponentsInChildren<NetworkIdentity>(true))
            {
                if (identity.netId.IsEmpty()) identity.netId = new NetworkInstanceId(++lastNetId);
                identity.isServer = true;
            }
        }

        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public static class ClientScene
    {
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        public static void RegisterPrefab(GameObject prefab)
        {
            NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>();
            if (!identity.assetId.IsValid())
            {
                ulong hash = 1469598103934665603UL;
                foreach (char c in prefab.name) hash = (hash ^ c) * 1099511628211UL;
                identity.assetId = new NetworkHash128 { low = hash, high = (ulong)prefab.GetInstanceID() };
            }
            prefabs[identity.assetId.ToString()] = prefab;
        }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream, Encoding.UTF8); }
        public short Position => (short)stream.Position;
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(ulong value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(byte value) => writer.Write(value);
        /// <summary>
        /// BinaryWriter prefixes the string with a variable-length count, so the bytes differ from
        /// UNET, which writes a 16-bit length.
        /// </summary>
        public void Write(string value) => writer.Write(value ?? string.Empty);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        private readonly byte[] buffer;
        private readonly BinaryReader reader;
        public NetworkReader(byte[] buffer)
        {
            this.buffer = buffer;
            reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8);
        }
        public int Length => buffer.Length;
        public uint Position => (uint)reader.BaseStream.Position;
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public ulong ReadUInt64() => reader.ReadUInt64();
        public bool ReadBoolean() => reader.ReadBoolean();
        public float ReadSingle() => reader.ReadSingle();
        public byte ReadByte() => reader.ReadByte();
        public string ReadString() => reader.ReadString();
    }
}
