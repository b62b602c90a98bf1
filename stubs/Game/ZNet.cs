// Stand-in for the game's ZNet: the network session of this peer (whether it hosts the world, and the world it is in).
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // The world of the current session, set when the peer enters it (for a client, the server's world).
    public static World World;

    // Whether this peer hosts the world, and whether it does so without a local player (set by whoever starts the session).
    public bool m_isServer;
    public bool m_isDedicated;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public bool IsDedicated()
    {
        return m_isDedicated;
    }
}
