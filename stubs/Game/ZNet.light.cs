// Stand-in for the game's ZNet: the reference position the world is loaded and lit around.
using UnityEngine;

public partial class ZNet
{
    // Where this peer is taken to be; the game moves it after the player, so it lags behind a teleport.
    public Vector3 m_referencePosition;

    public Vector3 GetReferencePosition()
    {
        return m_referencePosition;
    }
}
