// Stand-in for the game's Game class: the object whose Start begins a world session.
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;

    // The engine calls Start before the object's first frame; the host calls it when a world starts.
    public void Start()
    {
        instance = this;
    }
}
