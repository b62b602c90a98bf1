// Stand-in for the game's BaseAI class: who a creature counts as its enemy.
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    // Characters of different factions are enemies; those of one faction are not.
    public static bool IsEnemy(Character a, Character b)
    {
        return a.m_faction != b.m_faction;
    }
}
