// Stand-in for the game's TimedDestruction: destroys its object once its timeout has passed.
using UnityEngine;

public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private float m_timer = -1f;

    public void Trigger(float timeout)
    {
        m_timeout = timeout;
        m_timer = 0f;
    }

    // Counts the game time down from Trigger and destroys the object when it runs out.
    public void Update()
    {
        if (m_timer < 0f)
        {
            return;
        }
        m_timer += Time.deltaTime;
        if (m_timer >= m_timeout)
        {
            Object.Destroy(gameObject);
        }
    }
}
