// Stand-in for the game's ZDO class (world part): id, prefab, place, owner and int values, and how
// a ZDO is written to and read from a saved world's chunks.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    // Euler angles in degrees.
    public Vector3 m_rotation;
    // The owning peer's id; 0 while no peer owns it.
    public long m_owner;
    public Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;

    public bool HasOwner() => m_owner != 0;

    // Owned by this peer.
    public bool IsOwner() => m_owner != 0 && m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long owner) => m_owner = owner;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;

    public void Set(int hash, int value) => m_ints[hash] = value;

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_ints.Count);
        foreach (KeyValuePair<int, int> entry in m_ints)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }
        ZDOExtraData.s_vec3.TryGetValue(m_uid, out Dictionary<int, Vector3> vec3);
        pkg.Write(vec3?.Count ?? 0);
        foreach (KeyValuePair<int, Vector3> entry in vec3 ?? new Dictionary<int, Vector3>())
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }
    }

    // Reads what Save wrote; the Vector3 values go to ZDOExtraData under this ZDO's id.
    public void Load(ZPackage pkg, Version.World version)
    {
        m_uid = pkg.ReadZDOID();
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadVector3();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            int hash = pkg.ReadInt();
            m_ints[hash] = pkg.ReadInt();
        }
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            int hash = pkg.ReadInt();
            ZDOExtraData.Set(m_uid, hash, pkg.ReadVector3());
        }
    }
}
