// Stand-in for the game's ItemDrop class: only the members the plugin calls.
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A dropped item inside a base area does not despawn.
    public bool IsInsideBase()
    {
        return EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.PlayerBase, 0f) != null;
    }

    public partial class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();

        public partial class SharedData
        {
            public string m_name = "";
        }
    }
}
