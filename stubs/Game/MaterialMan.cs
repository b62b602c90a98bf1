// Stand-in for the game's MaterialMan: shader values set per object, kept in one property container
// per object and written to that object's renderers as a property block.
using System.Collections.Generic;
using UnityEngine;

public partial class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    // Containers by the object's instance id.
    public Dictionary<int, PropertyContainer> m_blocks = new Dictionary<int, PropertyContainer>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // With update false the value waits for the container's next UpdateBlock.
    public void SetValue<T>(GameObject go, int nameID, T value, bool update = true)
    {
        int id = go.GetInstanceID();
        if (!m_blocks.TryGetValue(id, out PropertyContainer c))
            m_blocks[id] = c = new PropertyContainer(go);
        c.m_shaderProperties[nameID] = new ShaderProperty<T>(value);
        if (update)
            c.UpdateBlock();
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_blocks.TryGetValue(go.GetInstanceID(), out PropertyContainer c) && c.m_shaderProperties.Remove(nameID))
            c.UpdateBlock();
    }

    public partial class PropertyContainer
    {
        public List<Renderer> m_assignedRenderers = new List<Renderer>();
        public Dictionary<int, ShaderPropertyBase> m_shaderProperties = new Dictionary<int, ShaderPropertyBase>();
        public MaterialPropertyBlock m_propertyBlock = new MaterialPropertyBlock();

        public PropertyContainer(GameObject go)
        {
            m_assignedRenderers.AddRange(go.GetComponentsInChildren<Renderer>(true));
        }

        // Writes the values to every assigned renderer; with none left, the renderers lose their block.
        public void UpdateBlock()
        {
            m_propertyBlock.Clear();
            foreach (KeyValuePair<int, ShaderPropertyBase> kv in m_shaderProperties)
                kv.Value.Apply(m_propertyBlock, kv.Key);
            foreach (Renderer r in m_assignedRenderers)
                if (r != null)
                    r.SetPropertyBlock(m_shaderProperties.Count > 0 ? m_propertyBlock : null);
        }
    }

    public abstract partial class ShaderPropertyBase
    {
        public abstract void Apply(MaterialPropertyBlock block, int nameID);
    }

    public partial class ShaderProperty<T> : ShaderPropertyBase
    {
        private T m_value;

        public ShaderProperty(T value)
        {
            m_value = value;
        }

        public T Get() => m_value;

        public override void Apply(MaterialPropertyBlock block, int nameID)
        {
            if (m_value is float f) block.SetFloat(nameID, f);
            else if (m_value is Color c) block.SetColor(nameID, c);
            else if (m_value is Vector4 v) block.SetVector(nameID, v);
        }
    }
}
