// Stand-in for the engine's LayerMask: a layer name table; the engine's built-in names, and each other name gets the next free user layer when first asked for.
namespace UnityEngine
{
    public partial struct LayerMask
    {
        private static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        public static int NameToLayer(string name)
        {
            lock (s_Names)
            {
                int free = -1;
                for (int i = 0; i < 32; i++)
                {
                    if (s_Names[i] == name) return i;
                    if (free < 0 && i >= 8 && s_Names[i] == "") free = i;
                }
                if (free >= 0 && !string.IsNullOrEmpty(name)) s_Names[free] = name;
                return free;
            }
        }
    }
}
