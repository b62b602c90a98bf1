/*
 * Copies every placement setting of one clutter entry into plain fields. Placement can then read
 * them off the main thread, and SameAs can later compare the copy with the live entry. From also
 * reads the InstanceRenderer scale from the prefab, because the prefab cannot be queried later off
 * the main thread. SameAs returns true only when every copied setting still matches, so a false
 * result tells the caller to take a new snapshot.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimCommunityPatch
{
    // A snapshot of a clutter entry's settings, so placement can read them off the main thread
    // and tell later whether the game's entry has changed.

    internal sealed class GrassClutterSpec
    {
        internal bool Enabled;
        internal Heightmap.Biome Biome;
        internal bool Instanced;
        internal GameObject Prefab;
        /// <summary>
        /// The InstanceRenderer's m_scale for an enabled instanced entry; every other entry gets
        /// Vector3.one.
        /// </summary>
        internal Vector3 RendererScale;
        internal int Amount;
        internal bool OnUncleared;
        internal bool OnCleared;
        internal float MinVegetation, MaxVegetation;
        internal float ScaleMin, ScaleMax;
        internal float MaxTilt, MinTilt;
        internal float MaxAlt, MinAlt;
        internal bool SnapToWater;
        internal bool TerrainTilt;
        internal float RandomOffset;
        internal float MinOceanDepth, MaxOceanDepth;
        internal bool InForest;
        internal float ForestThresholdMin, ForestThresholdMax;
        internal float FractalScale, FractalOffset;
        internal float FractalThresholdMin, FractalThresholdMax;

        /// <summary>
        /// Reads all of its values from the game's entry, so it belongs on the thread that can use
        /// the prefab's components.
        /// </summary>
        internal static GrassClutterSpec From(ClutterSystem.Clutter c)
        {
            Vector3 scale = Vector3.one;
            // A disabled or non-instanced entry skips the lookup and never returns null. The
            // lookup runs only when both m_instanced and m_enabled are true.
            if (c.m_instanced && c.m_enabled)
            {
                // An enabled instanced entry needs its prefab's InstanceRenderer for the scale.
                InstanceRenderer ir = c.m_prefab != null ? c.m_prefab.GetComponent<InstanceRenderer>() : null;
                // When an enabled instanced entry has no prefab, or a prefab without an
                // InstanceRenderer, From returns no snapshot at all, so callers must handle null.
                if (ir == null) return null;
                scale = ir.m_scale;
            }
            return new GrassClutterSpec
            {
                Enabled = c.m_enabled, Biome = c.m_biome, Instanced = c.m_instanced, Prefab = c.m_prefab,
                RendererScale = scale,
                Amount = c.m_amount, OnUncleared = c.m_onUncleared, OnCleared = c.m_onCleared,
                MinVegetation = c.m_minVegetation, MaxVegetation = c.m_maxVegetation,
                ScaleMin = c.m_scaleMin, ScaleMax = c.m_scaleMax,
                MaxTilt = c.m_maxTilt, MinTilt = c.m_minTilt, MaxAlt = c.m_maxAlt, MinAlt = c.m_minAlt,
                SnapToWater = c.m_snapToWater, TerrainTilt = c.m_terrainTilt,
                RandomOffset = c.m_randomOffset, MinOceanDepth = c.m_minOceanDepth, MaxOceanDepth = c.m_maxOceanDepth,
                InForest = c.m_inForest, ForestThresholdMin = c.m_forestTresholdMin, ForestThresholdMax = c.m_forestTresholdMax,
                FractalScale = c.m_fractalScale, FractalOffset = c.m_fractalOffset,
                FractalThresholdMin = c.m_fractalTresholdMin, FractalThresholdMax = c.m_fractalTresholdMax,
            };
        }

        /// <summary>The game's entry still holds the same settings as this snapshot.</summary>
        internal bool SameAs(ClutterSystem.Clutter c)
        {
            // Prefab is compared with ReferenceEquals, so a different object counts as a change
            // even when Unity's == would call them equal. Floats are compared exactly, so a NaN
            // setting never matches. RendererScale is not part of this check.
            return Enabled == c.m_enabled && Biome == c.m_biome && Instanced == c.m_instanced
                && ReferenceEquals(Prefab, c.m_prefab) && Amount == c.m_amount
                && OnUncleared == c.m_onUncleared && OnCleared == c.m_onCleared
                && MinVegetation == c.m_minVegetation && MaxVegetation == c.m_maxVegetation
                && ScaleMin == c.m_scaleMin && ScaleMax == c.m_scaleMax
                && MaxTilt == c.m_maxTilt && MinTilt == c.m_minTilt
                && MaxAlt == c.m_maxAlt && MinAlt == c.m_minAlt
                && SnapToWater == c.m_snapToWater && TerrainTilt == c.m_terrainTilt
                && RandomOffset == c.m_randomOffset && MinOceanDepth == c.m_minOceanDepth
                && MaxOceanDepth == c.m_maxOceanDepth && InForest == c.m_inForest
                && ForestThresholdMin == c.m_forestTresholdMin && ForestThresholdMax == c.m_forestTresholdMax
                && FractalScale == c.m_fractalScale && FractalOffset == c.m_fractalOffset
                && FractalThresholdMin == c.m_fractalTresholdMin && FractalThresholdMax == c.m_fractalTresholdMax;
        }
    }
}
