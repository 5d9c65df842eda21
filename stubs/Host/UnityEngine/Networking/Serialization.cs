// Stand-in for the engine's networking layer: NetworkWriter and NetworkReader over a real byte buffer
// (little-endian; strings as a ushort byte count then UTF-8; a GameObject as its NetworkIdentity's netId),
// so what is written reads back in the same order. No sockets: bytes only move inside this process.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        readonly List<byte> buffer = new List<byte>();
        public short Position => (short)buffer.Count;
        public byte[] ToArray() => buffer.ToArray();

        void Put(ReadOnlySpan<byte> bytes) { foreach (var b in bytes) buffer.Add(b); }
        public void Write(byte value) => buffer.Add(value);
        public void Write(bool value) => buffer.Add(value ? (byte)1 : (byte)0);
        public void Write(short value) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteInt16LittleEndian(s, value); Put(s); }
        public void Write(ushort value) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, value); Put(s); }
        public void Write(int value) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, value); Put(s); }
        public void Write(uint value) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(s, value); Put(s); }
        public void Write(float value) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteSingleLittleEndian(s, value); Put(s); }
        public void Write(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter: string too long (" + bytes.Length + " bytes)");
            Write((ushort)bytes.Length);
            Put(bytes);
        }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(NetworkInstanceId value) => Write(value.Value);
        public void Write(GameObject value)
        {
            var id = value ? value.GetComponent<NetworkIdentity>() : null;
            Write(id ? id.netId : NetworkInstanceId.Invalid);
        }
        public void Write(MessageBase msg) => msg.Serialize(this);
    }

    public class NetworkReader
    {
        readonly byte[] buffer;
        int pos;
        public NetworkReader(byte[] buffer) { this.buffer = buffer ?? Array.Empty<byte>(); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public uint Position => (uint)pos;
        public int Length => buffer.Length;

        ReadOnlySpan<byte> Take(int n)
        {
            if (pos + n > buffer.Length) throw new IndexOutOfRangeException("NetworkReader: read of " + n + " bytes at " + pos + " is past the end (" + buffer.Length + ")");
            var s = new ReadOnlySpan<byte>(buffer, pos, n);
            pos += n;
            return s;
        }
        public byte ReadByte() => Take(1)[0];
        public bool ReadBoolean() => ReadByte() != 0;
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public string ReadString() { int n = ReadUInt16(); return Encoding.UTF8.GetString(Take(n)); }
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadUInt32());
        // The object spawned under the id read, or null when none is (or it was destroyed).
        public GameObject ReadGameObject() => NetworkServer.FindLocalObject(ReadNetworkId());
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var m = new TMsg(); m.Deserialize(this); return m; }
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }
}
