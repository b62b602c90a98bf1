// Stand-in for the game's ZNet: the reference position the world is loaded and lit around.
using UnityEngine;

public partial class ZNet
{
    // Where this peer is taken to be; whoever runs the session sets it.
    public Vector3 m_referencePosition;

    public Vector3 GetReferencePosition()
    {
        return m_referencePosition;
    }
}
