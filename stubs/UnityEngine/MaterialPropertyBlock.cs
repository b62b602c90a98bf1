// Stand-in for the engine's MaterialPropertyBlock: per-renderer shader values by property id.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public void Clear() => _values.Clear();
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;

        // A copy, as Renderer.SetPropertyBlock takes one.
        internal MaterialPropertyBlock Copy()
        {
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            foreach (KeyValuePair<int, object> kv in _values) b._values[kv.Key] = kv.Value;
            return b;
        }
    }
}
