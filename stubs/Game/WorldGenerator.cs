// Stand-in for the game's WorldGenerator: a small deterministic world made from the seed (smooth noise for the
// land, biomes by height and distance from the center); not the game's terrain.
using UnityEngine;

public partial class WorldGenerator
{
    public static WorldGenerator instance;

    private readonly int _seed;

    public WorldGenerator(World world)
    {
        _seed = world.m_seed;
    }

    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
    }

    // Land below oceanLevel is ocean; unless waterAlwaysOcean, shallow water along the coast keeps the land's biome.
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float land = Land(wx, wy);
        if (land < (waterAlwaysOcean ? oceanLevel : oceanLevel - 0.05f)) return Heightmap.Biome.Ocean;
        if (land > 0.45f) return Heightmap.Biome.Mountain;
        if (Mathf.Sqrt(wx * wx + wy * wy) < 2000f) return Heightmap.Biome.Meadows;
        return Noise(wx * 0.0007f + 57.3f, wy * 0.0007f) > 0.5f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Plains;
    }

    // The height in meters; the map asks without the fine detail (noDetail). The stand-in world paints no mask.
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool noDetail = false)
    {
        mask = default;
        float height = Land(wx, wy) * (biome == Heightmap.Biome.Mountain ? 200f : 60f);
        if (!noDetail) height += (Noise(wx * 0.05f, wy * 0.05f + 91.1f) - 0.5f) * 2f;
        return height;
    }

    // About -1 (deep sea) to 1 (peaks): two octaves of smooth noise.
    private float Land(float wx, float wy)
    {
        return (Noise(wx * 0.001f, wy * 0.001f) - 0.5f) * 1.4f + (Noise(wx * 0.004f + 31.7f, wy * 0.004f) - 0.5f) * 0.6f;
    }

    // Value noise in 0..1: a hash of the seed and the lattice point, blended smoothly between lattice points.
    private float Noise(float x, float y)
    {
        int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
        float fx = x - ix, fy = y - iy;
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        return Mathf.Lerp(Mathf.Lerp(Hash(ix, iy), Hash(ix + 1, iy), fx), Mathf.Lerp(Hash(ix, iy + 1), Hash(ix + 1, iy + 1), fx), fy);
    }

    private float Hash(int x, int y)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + y * 668265263 + _seed * 1274126177);
            h = (h ^ (h >> 13)) * 1274126177u;
            return (h ^ (h >> 16)) / (float)uint.MaxValue;
        }
    }
}
