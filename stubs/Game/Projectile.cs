// Stand-in for the game's Projectile class: what a projectile spawns where it hits.
using System.Collections.Generic;
using UnityEngine;

public partial class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
}
