// Stand-in for the game's ZoneSystem class: the 64 m zones the world is cut into, and the sector
// index ZDOMan files each ZDO under.
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    // A zone's slot in ZDOMan.m_objectsBySector; a zone outside the grid gets an index past its end.
    public struct SectorIndex
    {
        public uint Sector;
    }

    // Zone (0, 0) is centred on the world origin.
    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize),
            Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    public static SectorIndex SectorToIndex(Vector2s zone)
    {
        int half = ZDOMan.SectorWidth / 2;
        int x = zone.x + half;
        int y = zone.y + half;
        bool inside = x >= 0 && y >= 0 && x < ZDOMan.SectorWidth && y < ZDOMan.SectorWidth;
        return new SectorIndex { Sector = inside ? (uint)(y * ZDOMan.SectorWidth + x) : uint.MaxValue };
    }
}
