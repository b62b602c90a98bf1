// Stand-in for the game's Player class: only the members the plugin calls.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    public bool m_teleporting;
    public long m_playerID;
    public CraftingStation m_currentStation;
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Inventory m_playerInventory = new Inventory();
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

    public bool IsTeleporting() => m_teleporting;

    public long GetPlayerID() => m_playerID;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    // To discover a recipe, every resource it lists must be a known material; to craft it, the
    // inventory must hold each resource's amount.
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource.m_resItem == null) continue;
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            if (discover ? !m_knownMaterial.Contains(name)
                : m_playerInventory.CountItems(name) < resource.m_amount * amount)
                return false;
        }
        return true;
    }
}
