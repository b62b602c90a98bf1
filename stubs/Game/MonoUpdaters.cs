// Stand-in for the game's MonoUpdaters: the object whose LateUpdate runs once a frame after
// every Update; the game's own late updates that run there are not needed here.
using UnityEngine;

public partial class MonoUpdaters : MonoBehaviour
{
    public void LateUpdate()
    {
    }
}
