// Stand-in for the game's VisEquipment class: the cloth colliders a worn cape collides with.
using System.Collections.Generic;
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    // Filled from the saved object before Awake runs; an old save may hold entries of other types.
    public List<MagicaCloth2.ColliderComponent> m_clothColliders = new List<MagicaCloth2.ColliderComponent>();

    // The game sets up the worn items' attach points here; the plugin needs none of that.
    private void Awake()
    {
    }
}
