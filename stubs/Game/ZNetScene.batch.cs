// Stand-in for the game's ZNetScene class (leaving a world): every networked object goes.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene
{
    public void Shutdown()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
            if (view != null)
                Object.Destroy(view.gameObject);
        m_instances.Clear();
    }
}
