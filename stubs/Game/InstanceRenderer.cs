// Stand-in for the game's InstanceRenderer class: draws one mesh at many matrices; only the members the plugin calls.
using UnityEngine;

public partial class InstanceRenderer : MonoBehaviour
{
    // The most instances one draw call takes; later ones are dropped.
    private const int MaxInstances = 1023;

    public Vector3 m_scale = Vector3.one;
    public float m_lodMaxDistance = 100f;
    public Matrix4x4[] m_instances;
    public int m_instanceCount;

    public void AddInstance(Vector3 pos, Quaternion rot, float scale)
    {
        AddInstance(Matrix4x4.TRS(pos, rot, m_scale * scale));
    }

    // The buffer grows as instances come, up to the draw call's limit.
    public void AddInstance(Matrix4x4 m)
    {
        if (m_instanceCount >= MaxInstances) return;
        if (m_instances == null || m_instanceCount >= m_instances.Length)
        {
            System.Array.Resize(ref m_instances, Mathf.Min(MaxInstances, m_instanceCount == 0 ? 16 : m_instanceCount * 2));
        }
        m_instances[m_instanceCount++] = m;
    }
}
