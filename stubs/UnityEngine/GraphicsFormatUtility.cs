// Stand-in for the engine's GraphicsFormatUtility: mapping between graphics formats and legacy texture formats.
namespace UnityEngine.Experimental.Rendering
{
    public static partial class GraphicsFormatUtility
    {
        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB)
        {
            switch (format)
            {
                case TextureFormat.RGBA32: return isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
                case TextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                // Only RGBA32 and RHalf are mapped in this stub; any other texture format gives
                // None, while Unity maps every texture format it knows.
                default: return GraphicsFormat.None;
            }
        }

        public static TextureFormat GetTextureFormat(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8G8B8A8_SRGB:
                case GraphicsFormat.R8G8B8A8_UNorm: return TextureFormat.RGBA32;
                case GraphicsFormat.R16_SFloat: return TextureFormat.RHalf;
                default: return default;
            }
        }

        public static bool IsSRGBFormat(GraphicsFormat format)
        {
            return format == GraphicsFormat.R8G8B8A8_SRGB;
        }
    }
}
