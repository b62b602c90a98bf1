// Stand-in for the game's ZNetScene class (world part): the spawned object of each ZDO, spawning
// objects for saved ZDOs and destroying networked objects with their ZDOs.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene
{
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public ZNetView FindInstance(ZDO zdo)
    {
        return m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    // Spawns the ZDO's prefab at its place; the new object's ZNetView takes this ZDO.
    public GameObject CreateObject(ZDO zdo)
    {
        if (!m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab)) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), Quaternion.Euler(zdo.m_rotation));
        ZNetView.m_initZDO = null;
        return go;
    }

    // The object goes, and its ZDO with it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        Object.Destroy(go);
    }
}
