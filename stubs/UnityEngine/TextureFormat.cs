// Stand-in for the engine's TextureFormat: the legacy texture formats the map textures use (0 is no format).
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        RHalf = 15,
    }
}
