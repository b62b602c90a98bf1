// Stand-in for the game's ZPackage class: a byte buffer that values are written to and read back
// from in the same order (the saved world's chunks among them).
using System.IO;
using UnityEngine;

public partial class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(int value) => m_writer.Write(value);

    public void Write(long value) => m_writer.Write(value);

    public void Write(uint value) => m_writer.Write(value);

    public void Write(float value) => m_writer.Write(value);

    public void Write(Vector3 value)
    {
        m_writer.Write(value.x);
        m_writer.Write(value.y);
        m_writer.Write(value.z);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();

    public long ReadLong() => m_reader.ReadInt64();

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}
