// Stand-in for the engine's MonoBehaviour: the base of scripts; the engine calls their Awake/OnDestroy (see GameObject).
namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
    }
}
