/*
 * Takes a full snapshot of one heightmap on the thread that owns it, then answers placement's
 * questions from its own arrays. Copy decides whether a map can be snapshotted. The constructor
 * copies the heights, flattens the paint mask into an alpha array and a cleared array, and keeps
 * the ocean corner depths and the corner biomes. Each lookup turns a world position into grid,
 * mask or 0..1 coordinates relative to Origin, with its own rounding for each kind. Outside the
 * constructor no method writes instance state. GetBiome's only scratch data is a per-thread
 * buffer.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimCommunityPatch
{
    // A copy of a heightmap's heights, paint mask, ocean depths and corner biomes, so the
    // questions grass placement asks of the land can be answered away from the game's thread.

    internal sealed class GrassTerrain
    {
        internal readonly Vector3 Origin;
        internal readonly int Width;
        internal readonly float Scale;
        /// <summary>
        /// Half the side length in world units; for example, width 64 and scale 1 give 32.
        /// </summary>
        internal readonly float Half;

        private readonly float[] _heights;
        private readonly int _maskWidth;
        private readonly int _maskHeight;
        private readonly float[] _maskAlpha;
        private readonly bool[] _maskCleared;
        private readonly float[] _ocean;
        private readonly Heightmap.Biome[] _corners;

        /// <summary>
        /// ThreadStatic gives each thread its own scratch buffer. It starts null on every thread,
        /// so GetBiome creates it on first use.
        /// </summary>
        [ThreadStatic] private static float[] _weights;

        private GrassTerrain(Heightmap hmap, Vector3 origin)
        {
            Origin = origin;
            Width  = hmap.m_width;
            Scale  = hmap.m_scale;
            Half   = hmap.m_width * hmap.m_scale * 0.5f;

            // The constructor copies every array, so later edits to the game's heightmap do not
            // reach this snapshot.
            _heights = hmap.m_heights.ToArray();

            // The texture's pixels have to be read here, on the thread that may touch it.
            Texture2D mask = hmap.m_paintMask;
            _maskWidth  = mask.width;
            _maskHeight = mask.height;
            Color[] pixels = mask.GetPixels();
            _maskAlpha   = new float[pixels.Length];
            _maskCleared = new bool[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                _maskAlpha[i]   = c.a;
                // A texel counts as cleared when any one of the red, green or blue channels is
                // above 0.5. Alpha is kept separately as the vegetation value.
                _maskCleared[i] = c.r > 0.5f || c.g > 0.5f || c.b > 0.5f;
            }

            _ocean   = (float[])hmap.m_oceanDepth.Clone();
            _corners = new Heightmap.Biome[4];
            for (int i = 0; i < 4; i++)
            {
                _corners[i] = hmap.m_cornerBiomes[i].Biome;
            }
        }

        internal static GrassTerrain Copy(Heightmap hmap, Vector3 origin)
        {
            // Copy returns null for any of these cases, so every caller must handle null before
            // asking questions.
            if (hmap == null || hmap.m_isDistantLod || hmap.m_paintMask == null || !HeightmapSampling.IsBuilt(hmap))
            {
                // Distant-LOD or unbuilt maps have no full-resolution data to copy.
                return null;
            }
            return new GrassTerrain(hmap, origin);
        }

        internal bool Contains(Vector3 point)
        {
            // The test is inclusive on all four edges of the square of side Width*Scale around
            // Origin. A point exactly on a border shared with a neighbour therefore counts for
            // both maps.
            return point.x >= Origin.x - Half && point.x <= Origin.x + Half &&
                   point.z >= Origin.z - Half && point.z <= Origin.z + Half;
        }

        // The surface height and normal at the position, from the copied heights.
        internal bool TryGetSurface(Vector3 position, out float height, out Vector3 normal)
        {
            return HeightmapSampling.TryGetSurface(_heights, Width, Scale, Origin, position, out height, out normal);
        }

        // When all four corners name one biome that is the answer; otherwise the corners are
        // weighted by distance and the heaviest wins.
        internal Heightmap.Biome GetBiome(Vector3 point)
        {
            if (_corners[0] == _corners[1] && _corners[0] == _corners[2] && _corners[0] == _corners[3])
            {
                return _corners[0];
            }

            // The buffer has room for ten biome indices. Both loops start at 1, so slot 0 is
            // neither cleared nor read.
            float[] weights = _weights ?? (_weights = new float[10]);
            float x, y;
            WorldToNormalizedHM(point, out x, out y);

            for (int i = 1; i < weights.Length; i++)
            {
                weights[i] = 0f;
            }
            // Corners 0 to 3 sit at (0,0), (1,0), (0,1) and (1,1) in the normalized square. When
            // two corners share a biome, their weights add up.
            weights[BiomeHelpers.ToIndex(_corners[0])] += CornerWeight(x, y, 0f, 0f);
            weights[BiomeHelpers.ToIndex(_corners[1])] += CornerWeight(x, y, 1f, 0f);
            weights[BiomeHelpers.ToIndex(_corners[2])] += CornerWeight(x, y, 0f, 1f);
            weights[BiomeHelpers.ToIndex(_corners[3])] += CornerWeight(x, y, 1f, 1f);

            int best = 0;
            float score = -99999f;
            // The comparison is strictly greater, so on a tie the lowest index wins. At the exact
            // centre each corner weighs about 0.354, so the first biome in index order is chosen.
            for (int i = 1; i < weights.Length; i++)
            {
                if (weights[i] > score)
                {
                    best = i;
                    score = weights[i];
                }
            }
            return BiomeHelpers.ToBiome((Heightmap.BiomeIndex)best);
        }

        // The ocean depth blended between the four corner values.
        internal float GetOceanDepth(Vector3 worldPos)
        {
            int x, y;
            WorldToVertex(worldPos, out x, out y);

            float tx = x / (float)Width; // {m_width}, not one over it.
            float ty = y / (float)Width;

            // tx blends along x and ty between the two blended rows. At vertex (0,0), tx = ty = 0,
            // so the result is _ocean[3].
            float topDepth   = DUtils.Lerp(_ocean[3], _ocean[2], tx);
            float bottomDepth = DUtils.Lerp(_ocean[0], _ocean[1], tx);
            return DUtils.Lerp(topDepth, bottomDepth, ty);
        }

        internal float GetVegetationMask(Vector3 worldPos)
        {
            // The half-unit shift before mapping moves the lookup onto the mask's texel grid. Both
            // mask readers apply the same shift.
            worldPos.x -= 0.5f;
            worldPos.z -= 0.5f;
            int x, y;
            WorldToVertexMask(worldPos, out x, out y);
            return _maskAlpha[MaskIndex(x, y)];
        }

        internal bool IsCleared(Vector3 worldPos)
        {
            worldPos.x -= 0.5f;
            worldPos.z -= 0.5f;
            int x, y;
            WorldToVertexMask(worldPos, out x, out y);
            return _maskCleared[MaskIndex(x, y)];
        }

        private int MaskIndex(int x, int y)
        {
            // Indices are clamped, so a position outside the map reads the nearest border texel
            // instead of throwing.
            if (x < 0) x = 0; else if (x >= _maskWidth) x = _maskWidth - 1;
            if (y < 0) y = 0; else if (y >= _maskHeight) y = _maskHeight - 1;
            return y * _maskWidth + x;
        }

        private void WorldToVertex(Vector3 worldPos, out int x, out int y)
        {
            Vector3 p = worldPos - Origin;
            int halfWidth = Width / 2;
            // Rounds to the nearest vertex. With Width 64 and Scale 1, the origin maps to
            // floor(0.5) + 32 = 32.
            x = Mathf.FloorToInt(p.x / Scale + 0.5f) + halfWidth;
            y = Mathf.FloorToInt(p.z / Scale + 0.5f) + halfWidth;
        }

        // The paint mask is one texel wider than the heightmap's width.
        private void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
        {
            Vector3 p = worldPos - Origin;
            int halfWidth = (Width + 1) / 2;
            // The offset is added before flooring. With Width 64, (64+1)/2 is 32 in integer
            // division; a shifted origin gives -0.5 + 0.5 + 32, which floors to 32.
            x = Mathf.FloorToInt(p.x / Scale + 0.5f + halfWidth);
            y = Mathf.FloorToInt(p.z / Scale + 0.5f + halfWidth);
        }

        private void WorldToNormalizedHM(Vector3 worldPos, out float x, out float y)
        {
            float sz = Width * Scale;
            Vector3 delta = worldPos - Origin;
            x = delta.x / sz + 0.5f;
            y = delta.z / sz + 0.5f;
        }

        private static float CornerWeight(float x, float y, float rx, float ry)
        {
            float dx = x - rx;
            float dy = y - ry;
            float raw = Mathf.Sqrt(dx * dx + dy * dy);
            // The weight falls from about 2.83 at the corner itself (1.414 cubed) to about 0 at
            // the opposite corner, so nearer corners count for far more.
            float d = 1.414f - raw;
            return d * d * d;
        }
    }
}
