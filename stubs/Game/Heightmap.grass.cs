// Stand-in for the game's Heightmap class: the paint mask, ocean depths and corner biomes grass placement reads.
using UnityEngine;

public partial class Heightmap
{
    // A biome's slot in per-biome tables; 0 is no biome.
    public enum BiomeIndex
    {
        None,
        Meadows,
        Swamp,
        Mountain,
        BlackForest,
        Plains,
        AshLands,
        DeepNorth,
        Ocean,
        Mistlands
    }

    public partial struct CornerBiome
    {
        public Biome Biome;
    }

    // (width + 1)^2 texels: red, green or blue above half marks cleared ground, alpha is the vegetation value.
    public Texture2D m_paintMask;

    // The ocean depth at the four corners and the biome at each: south-west, south-east, north-west, north-east.
    public float[] m_oceanDepth = new float[4];
    public CornerBiome[] m_cornerBiomes = new CornerBiome[4];

    // Paints the whole mask at once.
    public void SetPaintMask(Color[] pixels)
    {
        if (m_paintMask == null) m_paintMask = new Texture2D(m_width + 1, m_width + 1, TextureFormat.RGBA32, false, true);
        m_paintMask.SetPixels(pixels);
        m_paintMask.Apply();
    }

    // One biome where all four corners agree; otherwise the corner weighted most at the point. The water
    // arguments are not used by this stand-in.
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        Biome[] c = { m_cornerBiomes[0].Biome, m_cornerBiomes[1].Biome, m_cornerBiomes[2].Biome, m_cornerBiomes[3].Biome };
        if (c[0] == c[1] && c[0] == c[2] && c[0] == c[3]) return c[0];
        float size = m_width * m_scale;
        Vector3 delta = point - transform.position;
        float x = delta.x / size + 0.5f;
        float y = delta.z / size + 0.5f;
        float[] weights = new float[10];
        weights[BiomeHelpers.ToIndex(c[0])] += CornerWeight(x, y, 0f, 0f);
        weights[BiomeHelpers.ToIndex(c[1])] += CornerWeight(x, y, 1f, 0f);
        weights[BiomeHelpers.ToIndex(c[2])] += CornerWeight(x, y, 0f, 1f);
        weights[BiomeHelpers.ToIndex(c[3])] += CornerWeight(x, y, 1f, 1f);
        int best = 0;
        float score = -99999f;
        for (int i = 1; i < weights.Length; i++)
        {
            if (weights[i] > score)
            {
                best = i;
                score = weights[i];
            }
        }
        return BiomeHelpers.ToBiome((BiomeIndex)best);
    }

    private static float CornerWeight(float x, float y, float cx, float cy)
    {
        float d = 1.414f - Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
        return d * d * d;
    }

    // The corner depths blended by the nearest vertex's place in the grid.
    public float GetOceanDepth(Vector3 worldPos)
    {
        Vector3 p = worldPos - transform.position;
        int x = Mathf.FloorToInt(p.x / m_scale + 0.5f) + m_width / 2;
        int y = Mathf.FloorToInt(p.z / m_scale + 0.5f) + m_width / 2;
        float tx = x / (float)m_width;
        float ty = y / (float)m_width;
        return DUtils.Lerp(DUtils.Lerp(m_oceanDepth[3], m_oceanDepth[2], tx), DUtils.Lerp(m_oceanDepth[0], m_oceanDepth[1], tx), ty);
    }

    public float GetVegetationMask(Vector3 worldPos)
    {
        return MaskTexel(worldPos).a;
    }

    public bool IsCleared(Vector3 worldPos)
    {
        Color c = MaskTexel(worldPos);
        return c.r > 0.5f || c.g > 0.5f || c.b > 0.5f;
    }

    // The texel whose centre is nearest, clamped to the mask's edge.
    private Color MaskTexel(Vector3 worldPos)
    {
        worldPos.x -= 0.5f;
        worldPos.z -= 0.5f;
        Vector3 p = worldPos - transform.position;
        int half = (m_width + 1) / 2;
        int x = Mathf.FloorToInt(p.x / m_scale + 0.5f + half);
        int y = Mathf.FloorToInt(p.z / m_scale + 0.5f + half);
        x = Mathf.Clamp(x, 0, m_paintMask.width - 1);
        y = Mathf.Clamp(y, 0, m_paintMask.height - 1);
        return m_paintMask.GetPixel(x, y);
    }
}
