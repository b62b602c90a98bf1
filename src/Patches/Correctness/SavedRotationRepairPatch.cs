/*
 * Checks each object's stored rotation as world data loads and, when the fix is on, adds half a
 * degree to Y angles that are one half-degree short of a multiple of 22.5 degrees. A prefix on
 * ZDOMan.LoadChunks resets the counters and collects the prefab hashes of every registered prefab
 * with a Piece component. The ZDO.Load postfix uses that set to repair or count matches, and a
 * postfix on LoadChunks logs the totals. Objects carrying the exact-rotation marker are skipped.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Correctness
{
    // Building pieces whose Y angle sits exactly half a degree short of the game's rotation steps
    // (22, 67, 112 ... degrees), as saves before Valheim 1.0.30 left them, are turned back by
    // half a degree when the world loads. Without the fix they are only counted and logged.
    [PatchSideAttribute(Side.Server)]
    [ModDisableableAttribute]
    [HarmonyPatch(typeof(ZDOMan))]
    internal static class SavedRotationRepairPatch
    {
        /// <summary>
        /// Both are in half-degree units: 45 is the 22.5 degree step and 720 is a full turn.
        /// </summary>
        private const int StepsPerPlacement = 45;
        private const int StepsPerTurn = 720;
        private static readonly int ExactRotationKey = "VCP_ExactRotation".GetStableHashCode();

        /// <summary>
        /// Prefab hashes of building pieces, rebuilt before each chunk load; ZDO.Load calls outside
        /// a chunk load see the last set built, or an empty one.
        /// </summary>
        private static HashSet<int> _pieces = new HashSet<int>();

        private static int _repaired;
        private static int _unrepaired;

        internal static FixToggle Enabled;

        internal static void BindConfig()
        {
            Enabled = ValConfig.BindFixToggle(typeof(SavedRotationRepairPatch), "Fixes - Correctness",
                "Repair Saved Rotations", false,
                "Turns building pieces that a save before Valheim 1.0.30 left half a degree off back " +
                "when the world loads, including any a 1 degree building mod placed at those angles " +
                "(22, 67, 112 ... degrees); the world load logs how many pieces sit there.", false);
        }

        private static bool LooksShifted(Vector3 saved)
        {
            // Only pure Y rotations qualify; any X or Z tilt rules the piece out.
            if (saved.x != 0 || saved.z != 0)
            {
                return false;
            }

            // Example: y 67 gives step 134, and 135 % 45 == 0, so it matches. A y of 67.25 fails
            // the exact half-degree test, and negative or full-turn angles fall outside 0 to 719.
            int step = (int)(saved.y * 2);
            return step >= 0 && step < StepsPerTurn && saved.y * 2 == step &&
                   (step + 1) % StepsPerPlacement == 0;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Load))]
        private static void ZdoLoadPostfix(ZDO __instance, Version.World version)
        {
            if ((int)version < 40)
            {
                return;
            }

            // A piece stored with its exact rotation is left as it is.
            if (ZDOExtraData.RemoveVec3(__instance.m_uid, ExactRotationKey))
            {
                return;
            }

            Vector3 rotation = __instance.m_rotation;
            // Non-piece prefabs at these angles are neither counted nor changed.
            if (!LooksShifted(rotation) || !_pieces.Contains(__instance.GetPrefab()))
            {
                return;
            }

            // With the fix off, matches are only counted for the log.
            if (!Enabled.Value)
            {
                ++_unrepaired;
                return;
            }

            // Adds one half-degree step and wraps at a full turn: 67 becomes 67.5, and 359.5 (step
            // 719) becomes 0.
            rotation.y = ((int)(rotation.y * 2) + 1) % StepsPerTurn * 0.5f;
            __instance.m_rotation = rotation;
            ++_repaired;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(ZDOMan.LoadChunks))]
        private static void LoadChunksPrefix()
        {
            // The counters restart for every chunk load, so each log reports only that load.
            _repaired = 0;
            _unrepaired = 0;

            // The set is built separately and then swapped in; with no scene, it stays empty and
            // no loaded object counts as a piece.
            HashSet<int> pieces = new HashSet<int>();
            if (ZNetScene.instance != null)
            {
                foreach (KeyValuePair<int, GameObject> entry in ZNetScene.instance.m_namedPrefabs)
                {
                    if (entry.Value != null && entry.Value.GetComponent<Piece>() != null)
                    {
                        pieces.Add(entry.Key);
                    }
                }
            }

            _pieces = pieces;
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(ZDOMan.LoadChunks))]
        private static void LoadChunksPostfix()
        {
            // Each total is logged only when it is above zero, so a load without matches stays
            // silent.
            if (_repaired > 0)
            {
                Logger.LogInfo("Repair Saved Rotations: turned " + _repaired +
                    " building piece(s) back by the half degree an earlier save took off.");
            }

            if (_unrepaired > 0)
            {
                Logger.LogInfo(_unrepaired + " building piece(s) sit exactly half a degree short of the " +
                    "game's rotation steps, as saves before Valheim 1.0.30 left them. " +
                    "Turn on 'Repair Saved Rotations' to turn them back.");
            }
        }
    }
}
