// Stand-in for the game's Minimap: the world map's three textures (colors, forest mask, heights), generated
// pixel by pixel from the world generator, and the game's own copy of the map of a world it hosts.
using System.IO;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;

    // The stand-in's map is smaller than the game's, so that a run generates it quickly.
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;

    public Texture2D m_mapTexture;
    public Texture2D m_forestMaskTexture;
    public Texture2D m_heightTexture;

    private void Awake()
    {
        instance = this;
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        m_forestMaskTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false, true);
        m_heightTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RHalf, false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The map is centered on the world's origin; each pixel shows the world at its center. Once filled, the map is saved.
    public void GenerateWorldMap()
    {
        int size = m_textureSize, half = size / 2;
        var colors = new Color[size * size];
        var masks = new Color[size * size];
        var heights = new Color[size * size];
        WorldGenerator generator = WorldGenerator.instance;
        for (int y = 0; y < size; y++)
        {
            float wy = (y - half) * m_pixelSize + m_pixelSize / 2f;
            for (int x = 0; x < size; x++)
            {
                float wx = (x - half) * m_pixelSize + m_pixelSize / 2f;
                Heightmap.Biome biome = generator.GetBiome(wx, wy, 0.02f, false);
                float height = generator.GetBiomeHeight(biome, wx, wy, out _, false, true);
                int i = y * size + x;
                colors[i] = GetPixelColor(biome);
                masks[i] = GetMaskColor(wx, wy, height, biome);
                heights[i] = new Color(height, 0f, 0f);
            }
        }
        m_mapTexture.SetPixels(colors);
        m_forestMaskTexture.SetPixels(masks);
        m_heightTexture.SetPixels(heights);
        m_mapTexture.Apply();
        m_forestMaskTexture.Apply();
        m_heightTexture.Apply();
        SaveMapTextureDataToDisk();
    }

    public Color GetPixelColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return new Color(0.57f, 0.65f, 0.36f);
            case Heightmap.Biome.BlackForest: return new Color(0.42f, 0.46f, 0.32f);
            case Heightmap.Biome.Plains: return new Color(0.82f, 0.75f, 0.45f);
            case Heightmap.Biome.Mountain: return Color.white;
            default: return new Color(0.2f, 0.35f, 0.6f);
        }
    }

    // Red marks forest, green the plains' fields, blue land under water; alpha is unused.
    public Color GetMaskColor(float wx, float wy, float height, Heightmap.Biome biome)
    {
        float forest = biome == Heightmap.Biome.BlackForest ? 1f : biome == Heightmap.Biome.Meadows ? 0.5f : 0f;
        return new Color(forest, biome == Heightmap.Biome.Plains ? 1f : 0f, height < 0f ? 1f : 0f, 0f);
    }

    // The game keeps its own copy of the map only for a world it hosts, beside that world's save data.
    public void SaveMapTextureDataToDisk()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        Directory.CreateDirectory(Path.GetDirectoryName(HostedMapPath()));
        using (var writer = new BinaryWriter(File.Create(HostedMapPath())))
            foreach (Texture2D texture in new[] { m_mapTexture, m_forestMaskTexture, m_heightTexture })
            {
                byte[] data = texture.GetRawTextureData();
                writer.Write(data.Length);
                writer.Write(data);
            }
    }

    public bool TryLoadMinimapTextureData()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !File.Exists(HostedMapPath())) return false;
        using (var reader = new BinaryReader(File.OpenRead(HostedMapPath())))
            foreach (Texture2D texture in new[] { m_mapTexture, m_forestMaskTexture, m_heightTexture })
            {
                texture.LoadRawTextureData(reader.ReadBytes(reader.ReadInt32()));
                texture.Apply();
            }
        return true;
    }

    private static string HostedMapPath()
    {
        return Path.Combine(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "worlds"), ZNet.World.m_name + ".mapdata");
    }
}
