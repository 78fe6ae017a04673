// Stand-in for the game's ZPackage: a real little-endian binary buffer (not the game's code).
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes and reads through one MemoryStream shared by a BinaryWriter and a BinaryReader, so a read
/// starts wherever the stream now stands. The byte-array constructor rewinds to 0, but after
/// writing, a caller must SetPos before reading. Byte arrays and nested packages carry an int
/// length prefix, strings use BinaryWriter's own prefix, and null is written as empty.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        stream = new MemoryStream();
        writer = new BinaryWriter(stream, Encoding.UTF8);
        reader = new BinaryReader(stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
    }

    public void Write(int data) => writer.Write(data);
    public void Write(uint data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);
    public void Write(float data) => writer.Write(data);
    public void Write(double data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(string data) => writer.Write(data ?? "");
    public void Write(byte[] data) { writer.Write(data.Length); writer.Write(data); }
    public void Write(ZPackage package) => Write(package.GetArray());
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Vector2i v) { writer.Write(v.x); writer.Write(v.y); }
    public void Write(Quaternion q) { writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); }

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() { int count = reader.ReadInt32(); return reader.ReadBytes(count); }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() { long user = reader.ReadInt64(); uint id = reader.ReadUInt32(); return new ZDOID(user, id); }
    public Vector3 ReadVector3() { float x = reader.ReadSingle(), y = reader.ReadSingle(), z = reader.ReadSingle(); return new Vector3(x, y, z); }
    public Vector2i ReadVector2i() { int x = reader.ReadInt32(), y = reader.ReadInt32(); return new Vector2i(x, y); }
    public Quaternion ReadQuaternion() { float x = reader.ReadSingle(), y = reader.ReadSingle(), z = reader.ReadSingle(), w = reader.ReadSingle(); return new Quaternion(x, y, z, w); }

    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) => stream.Position = pos;
    public int Size() { writer.Flush(); return (int)stream.Length; }
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
}

/// <summary>The game's two-int grid coordinate (zones, inventory slots).</summary>
public struct Vector2i : System.IEquatable<Vector2i>
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object? obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    /// <summary>A stable string hash (FNV-1a over the UTF-16 units): the same value in every process and run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}
