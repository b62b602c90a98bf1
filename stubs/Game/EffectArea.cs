// Stand-in for the game's EffectArea class: trigger areas such as a base's, found through physics.
using System;
using UnityEngine;

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        PlayerBase = 2,
    }

    public Type m_type;

    public static Collider[] m_tempColliders = new Collider[128];
    public static int s_characterMask = ~0;

    // The nearest area of the type whose trigger reaches the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        int found = Physics.OverlapSphereNonAlloc(p, radius, m_tempColliders, s_characterMask);
        EffectArea nearest = null;
        float best = float.MaxValue;
        for (int i = 0; i < found; i++)
        {
            EffectArea area = m_tempColliders[i].GetComponent<EffectArea>();
            if (area == null || (area.m_type & type) == 0) continue;
            float distance = Vector3.Distance(area.transform.position, p);
            if (distance < best)
            {
                best = distance;
                nearest = area;
            }
        }
        return nearest;
    }
}
