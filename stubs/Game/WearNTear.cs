// Stand-in for the game's WearNTear: a building piece with new, worn and broken models, wet and
// snow renderers, and the debris it leaves when it breaks.
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public static List<WearNTear> s_allInstances = new List<WearNTear>();

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public MeshRenderer m_snow;
    public MeshRenderer m_snowWorn;
    public MeshRenderer m_snowBroken;
    // Parts that break off on their own; without any, the whole piece breaks into debris.
    public GameObject[] m_fragmentRoots;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    // Shows the model for the health fraction: new above 0.75, worn above 0.25, broken below;
    // a piece without a worn or broken model keeps the one it has.
    public void SetHealthVisual(float health)
    {
        bool broken = health < 0.25f && m_broken != null;
        bool worn = !broken && health < 0.75f && m_worn != null;
        if (m_new != null) m_new.SetActive(!broken && !worn);
        if (m_worn != null) m_worn.SetActive(worn);
        if (m_broken != null) m_broken.SetActive(broken);
    }

    public void RPC_CreateFragments(long sender)
    {
        if (m_fragmentRoots != null && m_fragmentRoots.Length > 0)
        {
            foreach (GameObject root in m_fragmentRoots)
            {
                root.SetActive(true);
                Destructible.CreateFragments(root, false);
            }
        }
        else
        {
            Destructible.CreateFragments(gameObject, true);
        }
    }
}
