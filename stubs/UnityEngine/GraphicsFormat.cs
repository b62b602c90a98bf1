// Stand-in for the engine's GraphicsFormat, GraphicsFormatUsage and TextureCreationFlags: the formats a texture's raw bytes are laid out in.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_UNorm = 4,
        R8G8B8A8_SRGB = 8,
        R16_SFloat = 45,
    }

    public enum GraphicsFormatUsage
    {
        None = 0,
        Sample = 1,
    }

    public enum TextureCreationFlags
    {
        None = 0,
        MipChain = 1,
    }
}
