// Stand-in for the game's ReflectionUpdate: re-renders the environment reflection probe every interval.
using UnityEngine;

public partial class ReflectionUpdate : MonoBehaviour
{
    public static ReflectionUpdate instance;

    // Two probes take turns: the new render grows in over the transition while the last one still shows.
    public ReflectionProbe m_probe1;
    public ReflectionProbe m_probe2;
    public Vector3 m_size = new Vector3(2000f, 1000f, 2000f);
    public float m_interval = 3f;
    public float m_transitionDuration = 3f;

    public float m_updateTimer;
    public int m_renderID;
    public ReflectionProbe m_current;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer > m_interval)
        {
            m_updateTimer = 0f;
            UpdateReflection();
        }
        if (m_current != null)
        {
            m_current.size = m_size * Mathf.Clamp01(m_updateTimer / m_transitionDuration);
        }
    }

    public void UpdateReflection()
    {
        Vector3 position = ZNet.instance.GetReferencePosition();
        m_current = m_current == m_probe1 ? m_probe2 : m_probe1;
        m_current.transform.position = position;
        m_renderID = m_current.RenderProbe();
    }
}
