// Stand-in for the game's Player: teleporting, with the loading screen shown while a distant teleport lasts.
using UnityEngine;

public partial class Player
{
    // How long a distant teleport keeps the loading screen up while the area around the target loads.
    public const float TeleportLoadSeconds = 2f;

    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public float m_teleportTimer;

    // A near teleport moves the player at once; a distant one waits in the loading screen.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        if (!distantTeleport)
        {
            transform.position = pos;
            transform.rotation = rot;
            return true;
        }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // Run every frame: a distant teleport lands once the target area has had time to load.
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer >= TeleportLoadSeconds)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_teleporting = false;
        }
    }
}
