// Stand-in for the game's SpawnAbility class: the prefabs an ability spawns.
using UnityEngine;

public partial class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab;
}
