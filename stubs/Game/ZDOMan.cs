// Stand-in for the game's ZDOMan class: every ZDO of the world, by id and by zone sector, and the
// loading of a saved world's chunks.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    // Zones per side of the sector grid, centred on zone (0, 0).
    public const int SectorWidth = 512;

    public static ZDOMan instance;

    // This peer's id.
    public static long s_sessionID = 1;

    public uint m_nextUid = 1;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_prefab = prefab, m_position = position, m_owner = s_sessionID };
        AddZDO(zdo);
        return zdo;
    }

    public void AddZDO(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        uint sector = ZoneSystem.SectorToIndex(ZoneSystem.GetZone(zdo.m_position)).Sector;
        if (sector >= m_objectsBySector.Length) return;
        (m_objectsBySector[sector] ?? (m_objectsBySector[sector] = new List<ZDO>())).Add(zdo);
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        uint sector = ZoneSystem.SectorToIndex(ZoneSystem.GetZone(zdo.m_position)).Sector;
        if (sector < m_objectsBySector.Length) m_objectsBySector[sector]?.Remove(zdo);
    }

    // A chunk is a count followed by that many saved ZDOs.
    public void LoadChunks(ZPackage pkg, Version.World version)
    {
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            ZDO zdo = new ZDO();
            zdo.Load(pkg, version);
            AddZDO(zdo);
        }
    }
}
