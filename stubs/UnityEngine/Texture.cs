// Stand-in for the engine's Texture: the base of textures, with a size.
namespace UnityEngine
{
    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
}
