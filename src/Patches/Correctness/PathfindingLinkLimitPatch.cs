/*
 * Replaces the engine's tile clean-up with a shorter-timeout sweep while navigation links run
 * high. A Harmony prefix on Pathfinding.TimeoutTiles recounts links at most once a second and sets
 * a shared pressure flag, with a gap between the on and off marks. While the flag is set and the
 * takeover check does not report the method taken over, it removes stale tiles itself and skips
 * the original; otherwise the original runs unchanged. The flag, the next-count time and the
 * scratch key list are static, so every Pathfinding instance shares them.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Correctness
{
    // The engine has 65,535 navigation links between path-finding tiles. Tiles nobody has used
    // for 60 s are removed anyway; while 45,000 or more links are in use this drops tiles unused
    // for 10 s instead, until fewer than 40,000 are in use.
    [PatchSideAttribute(Side.Both)]
    [ModDisableableAttribute]
    [HarmonyPatch(typeof(Pathfinding))]
    internal static class PathfindingLinkLimitPatch
    {
        private const string FixName = "Fix Pathfinding Link Limit";
        /// <summary>
        /// Pressure turns on at 45,000 links and only turns off below 40,000, so a count hovering
        /// near one mark does not switch the early drop on and off every second.
        /// </summary>
        private const int HighLinks = 45000;
        private const int LowLinks = 40000;
        /// <summary>
        /// Tile age in seconds beyond which tiles are dropped under pressure; the engine's own
        /// timeout is used instead when it is shorter.
        /// </summary>
        private const float PressureTimeout = 10f;
        /// <summary>
        /// Seconds between link recounts; a recount walks every tile, so it is not repeated on
        /// every call.
        /// </summary>
        private const float CountInterval = 1f;

        internal static FixToggle Enabled;
        /// <summary>
        /// Time.time at which the next recount is due; it starts at 0, so the first call always
        /// counts.
        /// </summary>
        private static float _nextCount;
        private static bool _pressure;
        /// <summary>
        /// Keeps the info message to one per session; later switches of the flag go to the debug
        /// log.
        /// </summary>
        private static bool _loggedPressure;

        /// <summary>
        /// Reused scratch list of keys to remove. Keys are collected first because a Dictionary
        /// cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<Vector3Int> Expired = new List<Vector3Int>();

        private static readonly TakeoverCheck Takeover = new TakeoverCheck(
            typeof(PathfindingLinkLimitPatch),
            AccessTools.DeclaredMethod(typeof(Pathfinding), nameof(Pathfinding.TimeoutTiles)),
            runOriginal: true,
            owners => "Path-finding tile clean-up is changed by " + owners + ", so '" + FixName +
                      "' leaves it to that mod.");

        internal static void BindConfig()
        {
            Enabled = ValConfig.BindFixToggle(typeof(PathfindingLinkLimitPatch), "Fixes - Correctness", FixName, true,
                "While the engine's 65,535 path-finding links are nearly used up, drops path-finding tiles " +
                "nobody has used for 10 s instead of 60 s, so creatures can still path between tiles.", false);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(nameof(Pathfinding.TimeoutTiles))]
        private static bool TimeoutTilesPrefix(Pathfinding __instance, bool __runOriginal)
        {
            // An earlier prefix has already skipped the original, so this one keeps it skipped and
            // does no work.
            if (!__runOriginal)
            {
                return false;
            }

            // Enabled is null until BindConfig has run; until then, or while the fix is off, the
            // engine's clean-up runs as normal.
            if (Enabled == null || !Enabled.Value)
            {
                return true;
            }

            float time = Time.time;
            // Example: with Time.time at 12.4 and _nextCount at 12.0, the links are counted and
            // the next count is due at 13.4; calls in between reuse the last flag.
            if (time >= _nextCount)
            {
                _nextCount = time + CountInterval;
                UpdatePressure(__instance);
            }

            // Returning false below skips the engine's clean-up, so DropUnusedTiles must do
            // everything the engine would do for stale tiles.
            if (!_pressure || Takeover.TakenOver)
            {
                return true;
            }

            DropUnusedTiles(__instance, time);
            return false;
        }

        private static void UpdatePressure(Pathfinding pathfinding)
        {
            // Queued link removals are added to the links held by every tile, giving the total
            // that is compared with the two marks.
            int links = pathfinding.m_linkRemoveQueue.Count;
            foreach (Pathfinding.NavMeshTile tile in pathfinding.m_tiles.Values)
            {
                links += tile.m_links1.Count + tile.m_links2.Count;
            }

            // While the flag is on, it stays on until the count falls under 40,000; while it is
            // off, it turns on only at 45,000. With 42,000 links, whichever state is current is
            // kept.
            bool pressure = _pressure ? links >= LowLinks : links >= HighLinks;
            if (pressure == _pressure)
            {
                return;
            }

            _pressure = pressure;
            int tiles = pathfinding.m_tiles.Count;
            // Only the first switch to on is logged as info; every later switch, on or off, is
            // logged at debug level.
            if (pressure && !_loggedPressure)
            {
                _loggedPressure = true;
                Logger.LogInfo(
                    "Path-finding is using " + links + " of the engine's 65,535 navigation links across " +
                    tiles + " tiles, so '" + FixName + "' drops tiles unused for " + PressureTimeout.ToString("0") +
                    " s until fewer than " + LowLinks + " are in use. Logged once per session.");
            }
            else
            {
                Logger.LogDebug("'" + FixName + "': " + links + " path-finding links in " + tiles +
                    " tiles, early tile drop " + (pressure ? "on." : "off."));
            }
        }

        private static void DropUnusedTiles(Pathfinding pathfinding, float time)
        {
            // The shorter timeout wins, so an engine timeout below 10 s still applies; an
            // m_tileTimeout of 60 gives 10.
            float age = Mathf.Min(pathfinding.m_tileTimeout, PressureTimeout);
            Dictionary<Vector3Int, Pathfinding.NavMeshTile> tiles = pathfinding.m_tiles;
            foreach (KeyValuePair<Vector3Int, Pathfinding.NavMeshTile> entry in tiles)
            {
                // The tile currently being built is never dropped, whatever its age.
                if (time - entry.Value.m_pokeTime > age && entry.Value != pathfinding.m_buildTile)
                {
                    Expired.Add(entry.Key);
                }
            }

            foreach (Vector3Int key in Expired)
            {
                Pathfinding.NavMeshTile tile = tiles[key];
                // Links are cleared before the tile leaves the dictionary, and a valid nav-mesh
                // instance is queued for removal rather than removed here.
                pathfinding.ClearLinks(tile);
                if (tile.m_instance.valid)
                {
                    pathfinding.m_tileRemoveQueue.Enqueue(tile.m_instance);
                }

                tiles.Remove(key);
            }

            // Emptying the shared list leaves it ready for the next sweep.
            Expired.Clear();
        }
    }
}
