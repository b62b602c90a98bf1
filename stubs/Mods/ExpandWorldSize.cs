// Stand-in for the Expand World Size plugin: its plugin class, which hooks the map generation when woken, and
// its map generation, which fills the map's pixels on a worker thread and uploads them on the main thread.
// Only what the map cache fix reads.
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ExpandWorldSize
{
    [BepInPlugin("expand_world_size", "Expand World Size", "1.0.0")]
    public partial class ExpandWorldSizePlugin : BaseUnityPlugin
    {
        // Woken by the loader: its prefix goes on Minimap.GenerateWorldMap under its own Harmony id, its guid.
        private void Awake()
        {
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(Minimap), nameof(Minimap.GenerateWorldMap)),
                prefix: new HarmonyMethod(typeof(MapGeneration), nameof(MapGeneration.GenerateWorldMapPrefix)));
        }
    }

    public static partial class MapGeneration
    {
        // Set for the call of Minimap.GenerateWorldMap made once a fill is uploaded, so that call generates nothing.
        public static bool DoFakeGenerate;

        private static CancellationTokenSource _cancel;

        // The plugin's prefix on Minimap.GenerateWorldMap (its Harmony id is the plugin's guid): it replaces
        // the game's generation with its own fill.
        public static bool GenerateWorldMapPrefix(Minimap __instance)
        {
            if (DoFakeGenerate)
            {
                DoFakeGenerate = false;
                return false;
            }
            Minimap map = __instance;
            int size = map.m_textureSize;
            var biome = new Color32[size * size];
            var mask = new Color32[size * size];
            var heightColors = new Color[size * size];
            var heights = new float[size * size];
            _cancel?.Cancel();
            _cancel = new CancellationTokenSource();
            Generate(map, size, map.m_pixelSize, biome, mask, heightColors, heights, _cancel.Token).ContinueWith(task =>
            {
                if (task.Status == TaskStatus.RanToCompletion)
                    ThreadingHelper.Instance.StartSyncInvoke(() => Upload(map, biome, mask, heightColors));
            });
            return false;
        }

        public static Task Generate(Minimap map, int size, float pixelSize, Color32[] biome, Color32[] mask, Color[] heightColors,
            float[] heights, CancellationToken token)
        {
            return Task.Run(() =>
            {
                WorldGenerator generator = WorldGenerator.instance;
                int half = size / 2;
                for (int y = 0; y < size; y++)
                {
                    token.ThrowIfCancellationRequested();
                    float wy = (y - half) * pixelSize + pixelSize / 2f;
                    for (int x = 0; x < size; x++)
                    {
                        float wx = (x - half) * pixelSize + pixelSize / 2f;
                        Heightmap.Biome b = generator.GetBiome(wx, wy, 0.02f, false);
                        float height = generator.GetBiomeHeight(b, wx, wy, out _, false, true);
                        int i = y * size + x;
                        biome[i] = map.GetPixelColor(b);
                        mask[i] = map.GetMaskColor(wx, wy, height, b);
                        heights[i] = height;
                        heightColors[i] = new Color(height, 0f, 0f);
                    }
                }
            }, token);
        }

        // On the main thread: the fill goes into the textures, then Minimap.GenerateWorldMap is called once more with
        // DoFakeGenerate set, so that whatever hooks it sees the finished map.
        private static void Upload(Minimap map, Color32[] biome, Color32[] mask, Color[] heightColors)
        {
            if (map == null) return;
            map.m_mapTexture.SetPixels32(biome);
            map.m_forestMaskTexture.SetPixels32(mask);
            map.m_heightTexture.SetPixels(heightColors);
            map.m_mapTexture.Apply();
            map.m_forestMaskTexture.Apply();
            map.m_heightTexture.Apply();
            DoFakeGenerate = true;
            map.GenerateWorldMap();
        }
    }
}
