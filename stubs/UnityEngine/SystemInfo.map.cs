// Stand-in for the engine's SystemInfo: which graphics formats the device can sample (those Texture2D keeps bytes for).
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage)
        {
            return usage == GraphicsFormatUsage.Sample && Texture2D.BytesPerPixel(format) > 0;
        }
    }
}
