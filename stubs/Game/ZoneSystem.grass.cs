// Stand-in for the game's ZoneSystem class: where a zone lies.
using UnityEngine;

public partial class ZoneSystem
{
    // The zone's centre at ground level.
    public static Vector3 GetZonePos(Vector2s zone)
    {
        return new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);
    }
}
