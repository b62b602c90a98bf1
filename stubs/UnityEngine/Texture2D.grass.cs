// Stand-in for the engine's Texture2D: one pixel read back.
namespace UnityEngine
{
    public partial class Texture2D
    {
        public Color GetPixel(int x, int y)
        {
            return Read(y * width + x);
        }
    }
}
