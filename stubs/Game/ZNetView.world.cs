// Stand-in for the game's ZNetView class (world part): how a spawned object gets its ZDO, and its
// ownership.
using UnityEngine;

public partial class ZNetView
{
    // The saved ZDO that ZNetScene.CreateObject is spawning an object for.
    public static ZDO m_initZDO;

    // An object spawned for a saved ZDO takes that ZDO; any other object of a prefab the scene
    // networks gets a new one, as a newly placed object does. Prefabs themselves get none.
    public void Awake()
    {
        ZDO zdo = m_initZDO;
        m_initZDO = null;
        ZNetScene scene = ZNetScene.instance;
        if (scene == null || ZDOMan.instance == null) return;
        if (zdo == null)
        {
            string name = gameObject.name;
            int clone = name.IndexOf("(Clone)");
            int prefab = (clone < 0 ? name : name.Substring(0, clone)).GetStableHashCode();
            if (!scene.m_namedPrefabs.ContainsKey(prefab)) return;
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
        }
        m_zdo = zdo;
        scene.m_instances[zdo] = this;
    }

    public bool HasOwner() => m_zdo.HasOwner();

    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());
}
