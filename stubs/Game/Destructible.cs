// Stand-in for the game's Destructible: here only the debris maker WearNTear shares.
using UnityEngine;

public partial class Destructible : MonoBehaviour
{
    // One falling copy of each active renderer under the root (only those on screen when
    // visibleOnly), each removed after 2 or 3 seconds.
    public static void CreateFragments(GameObject rootObject, bool visibleOnly = true)
    {
        foreach (MeshRenderer r in rootObject.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (!r.gameObject.activeInHierarchy || (visibleOnly && !r.isVisible))
                continue;
            MeshFilter filter = r.gameObject.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
                continue;
            GameObject fragment = new GameObject();
            fragment.transform.position = filter.transform.position;
            fragment.transform.rotation = filter.transform.rotation;
            fragment.transform.localScale = filter.transform.lossyScale * 0.9f;
            fragment.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            fragment.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            fragment.AddComponent<Rigidbody>();
            fragment.AddComponent<TimedDestruction>().Trigger(Random.Range(2, 4));
        }
    }
}
