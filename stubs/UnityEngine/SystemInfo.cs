// Stand-in for the engine's SystemInfo: the graphics device facts, settable by the host (GraphicsDeviceType.Null for -nographics).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
        public static bool supportsComputeShaders { get; set; } = true;
    }
}
