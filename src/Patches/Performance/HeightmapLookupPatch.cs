using System.Collections.Generic;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Performance
{
    /// <summary>
    /// The heightmap found for each zone and its position, kept so later lookups for the zone skip the search
    /// through every heightmap and the transform read.
    /// </summary>
    internal static class HeightmapLookupPatch
    {
        private static readonly Dictionary<Vector3, KeyValuePair<Heightmap, Vector3>> Cache = new Dictionary<Vector3, KeyValuePair<Heightmap, Vector3>>();

        /// <summary>The heightmap at the zone's centre and its position, or false when the zone has none.</summary>
        internal static bool TryGetCached(Vector3 zonePos, out Heightmap heightmap, out Vector3 position)
        {
            // A destroyed heightmap compares equal to null, so its entry is looked up afresh.
            if (!Cache.TryGetValue(zonePos, out KeyValuePair<Heightmap, Vector3> entry) || entry.Key == null)
            {
                Heightmap found = Heightmap.FindHeightmap(zonePos);
                if (found == null)
                {
                    Cache.Remove(zonePos);
                    heightmap = null;
                    position = Vector3.zero;
                    return false;
                }

                entry = new KeyValuePair<Heightmap, Vector3>(found, found.transform.position);
                Cache[zonePos] = entry;
            }

            heightmap = entry.Key;
            position = entry.Value;
            return true;
        }
    }
}
