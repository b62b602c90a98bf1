// Stand-in for the engine's Material: a shader, a render queue and named properties.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        private Dictionary<int, object> m_Props = new Dictionary<int, object>();
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) : this(source.shader) { CopyFrom(source); name = source.name; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        // A property exists once it was given a value.
        public bool HasProperty(int nameID) => m_Props.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => m_Props[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;

        public void SetTexture(int nameID, Texture value) => m_Props[nameID] = value;
        public Texture GetTexture(int nameID) => m_Props.TryGetValue(nameID, out object v) ? v as Texture : null;

        private Vector2 m_MainTextureScale = Vector2.one;
        public Vector2 mainTextureScale
        {
            get => m_MainTextureScale;
            // In Unity this scale belongs to the main texture property; in this stub it is a
            // separate field, and setting it only adds a null _MainTex entry when there is none.
            set { m_MainTextureScale = value; if (!HasProperty(MainTex)) SetTexture(MainTex, null); }
        }

        private void CopyFrom(Material m)
        {
            m_Props = new Dictionary<int, object>(m.m_Props);
            m_MainTextureScale = m.m_MainTextureScale;
            renderQueue = m.renderQueue;
        }

        protected override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.m_Props = new Dictionary<int, object>(m_Props);
            return copy;
        }
    }
}
