// Stand-in for the game's Container class: a chest counting its discovery in the player's stats.
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public PlayerStatType m_discoverStat;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<int>("RPC_Discovered", RPC_Discovered);
    }

    // Opening the chest counts its discover stat unless the chest's owner has recorded this
    // player as its discoverer; the request asks the owner to record it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (player == null) return false;
        int key = player.GetPlayerID().ToString().GetStableHashCode();
        if (!m_nview.GetZDO().GetBool(key))
        {
            player.m_stats.TryGetValue(m_discoverStat, out float count);
            player.m_stats[m_discoverStat] = count + 1f;
            m_nview.InvokeRPC("discovered", key);
        }
        return true;
    }

    public void RPC_Discovered(long sender, int keyHash)
    {
        m_nview.GetZDO().Set(keyHash, true);
    }
}
