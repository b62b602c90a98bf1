// Stand-in for the game's Pathfinding class: the navigation mesh tiles built around agents, the
// links between them, and the clean-up of tiles nobody uses.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public partial class Pathfinding : MonoBehaviour
{
    public partial class NavMeshTile
    {
        public Vector3Int m_tile;
        // When an agent last used the tile.
        public float m_pokeTime = -1000f;
        public NavMeshDataInstance m_instance;
        public List<NavMeshLinkInstance> m_links1 = new List<NavMeshLinkInstance>();
        public List<NavMeshLinkInstance> m_links2 = new List<NavMeshLinkInstance>();
    }

    public static Pathfinding instance;

    public float m_tileTimeout = 60f;
    public Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    public NavMeshTile m_buildTile;
    // Instances and links waiting to be taken out of the engine's navigation mesh.
    public Queue<NavMeshDataInstance> m_tileRemoveQueue = new Queue<NavMeshDataInstance>();
    public Queue<NavMeshLinkInstance> m_linkRemoveQueue = new Queue<NavMeshLinkInstance>();

    public void Awake()
    {
        instance = this;
    }

    // Drops every tile nobody has used for m_tileTimeout seconds, with its links.
    public void TimeoutTiles()
    {
        float now = Time.time;
        List<Vector3Int> expired = new List<Vector3Int>();
        foreach (KeyValuePair<Vector3Int, NavMeshTile> entry in m_tiles)
        {
            if (now - entry.Value.m_pokeTime > m_tileTimeout) expired.Add(entry.Key);
        }
        foreach (Vector3Int key in expired)
        {
            NavMeshTile tile = m_tiles[key];
            ClearLinks(tile);
            if (tile.m_instance.valid) m_tileRemoveQueue.Enqueue(tile.m_instance);
            m_tiles.Remove(key);
        }
    }

    // The tile's links go to the remove queue.
    public void ClearLinks(NavMeshTile tile)
    {
        foreach (NavMeshLinkInstance link in tile.m_links1) m_linkRemoveQueue.Enqueue(link);
        foreach (NavMeshLinkInstance link in tile.m_links2) m_linkRemoveQueue.Enqueue(link);
        tile.m_links1.Clear();
        tile.m_links2.Clear();
    }
}
