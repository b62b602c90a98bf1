// Stand-in for the game's ZDOExtraData class: the keyed values of every ZDO, by ZDO id (only the
// Vector3 values the plugin reads).
using System.Collections.Generic;
using UnityEngine;

public static partial class ZDOExtraData
{
    public static Dictionary<ZDOID, Dictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, Dictionary<int, Vector3>>();

    public static void Set(ZDOID id, int hash, Vector3 value)
    {
        if (!s_vec3.TryGetValue(id, out Dictionary<int, Vector3> values))
        {
            s_vec3[id] = values = new Dictionary<int, Vector3>();
        }
        values[hash] = value;
    }

    // True when the ZDO held the value.
    public static bool RemoveVec3(ZDOID id, int hash)
    {
        return s_vec3.TryGetValue(id, out Dictionary<int, Vector3> values) && values.Remove(hash);
    }
}
