// Stand-in for the engine's Time: plain settable statics; whoever drives the game sets them.
namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }
    }
}
