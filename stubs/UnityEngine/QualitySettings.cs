// Stand-in for the engine's QualitySettings: the LOD settings, set by whoever drives the game.
namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
    }
}
