using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Performance
{
    /// <summary>
    /// Answers <c>ClutterSystem.GetGroundInfo</c> from the heightmap's own height grid instead of the game's
    /// ground raycast: the heightmap holding the point, the surface height within 500 of it, the normal and the
    /// biome. The grass worker (GrassPatchJob.GetGroundInfo) reproduces exactly this answer.
    /// </summary>
    [PatchSide(Side.Client)]
    [ModDisableable]
    [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.GetGroundInfo))]
    internal static class ClutterGroundDataPatch
    {
        private const string FixName = "Fix Grass Ground Raycasts";

        private static readonly MethodInfo GetGroundInfoMethod = AccessTools.DeclaredMethod(typeof(ClutterSystem), nameof(ClutterSystem.GetGroundInfo));

        internal static FixToggle Enabled;

        internal static void BindConfig()
        {
            Enabled = ValConfig.BindFixToggle(typeof(ClutterGroundDataPatch), "Fixes - Performance", FixName, true,
                "Places grass on the ground read from the terrain's height grid instead of casting a ray for every blade.", false);
        }

        /// <summary>The fix is on and its hook is in place, so ground queries get the height grid's answer.</summary>
        internal static bool Answering
        {
            get { return Enabled != null && Enabled.Value && PatchHelper.HasHook(GetGroundInfoMethod, typeof(ClutterGroundDataPatch)); }
        }

        /// <summary>HearthBelow digs below the height grid, so the game's raycast stays while it is loaded.</summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return !HearthBelowCompat.Loaded;
        }

        [HarmonyPrefix]
        private static bool Prefix(Vector3 p, ref Vector3 point, ref Vector3 normal, ref Heightmap hmap, ref Heightmap.Biome biome, ref bool __result)
        {
            if (Enabled == null || !Enabled.Value)
            {
                return true;
            }

            Vector3 origin;
            hmap = HeightmapAt(p, out origin);
            float height;
            // The same bounds as the worker: a surface more than 500 above or below the point is no ground.
            if (hmap != null && HeightmapSampling.TryGetSurface(hmap, origin, p, out height, out normal)
                && height <= p.y + 500f && height >= p.y - 500f)
            {
                point = new Vector3(p.x, height, p.z);
                biome = hmap.GetBiome(point);
                __result = true;
                return false;
            }

            point = p;
            normal = Vector3.up;
            hmap = null;
            biome = Heightmap.Biome.Meadows;
            __result = false;
            return false;
        }

        /// <summary>The heightmap of the point's own zone when it holds the point, else the first that does.</summary>
        private static Heightmap HeightmapAt(Vector3 p, out Vector3 origin)
        {
            Heightmap hmap;
            if (HeightmapLookupPatch.TryGetCached(ZoneSystem.GetZonePos(ZoneSystem.GetZone(p)), out hmap, out origin))
            {
                float half = hmap.m_width * hmap.m_scale * 0.5f;
                if (p.x >= origin.x - half && p.x <= origin.x + half && p.z >= origin.z - half && p.z <= origin.z + half)
                {
                    return hmap;
                }
            }

            hmap = Heightmap.FindHeightmap(p);
            origin = hmap != null ? hmap.transform.position : Vector3.zero;
            return hmap;
        }
    }
}
