// Stand-in for the game's BiomeHelpers class: a biome's slot in per-biome tables and back.
public static partial class BiomeHelpers
{
    private static readonly Heightmap.Biome[] s_biomes =
    {
        Heightmap.Biome.None, Heightmap.Biome.Meadows, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.BlackForest,
        Heightmap.Biome.Plains, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean, Heightmap.Biome.Mistlands
    };

    public static int ToIndex(Heightmap.Biome biome)
    {
        int index = System.Array.IndexOf(s_biomes, biome);
        return index < 0 ? 0 : index;
    }

    public static Heightmap.Biome ToBiome(Heightmap.BiomeIndex index)
    {
        return s_biomes[(int)index];
    }
}
