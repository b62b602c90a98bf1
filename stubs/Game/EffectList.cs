// Stand-in for the game's EffectList: a list of effect prefabs spawned together.
using UnityEngine;

public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    // Spawns every enabled prefab at the spot.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        var created = new System.Collections.Generic.List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data.m_enabled && data.m_prefab != null)
            {
                created.Add(Object.Instantiate(data.m_prefab, basePos, baseRot));
            }
        }
        return created.ToArray();
    }
}
