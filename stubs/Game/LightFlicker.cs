// Stand-in for the game's LightFlicker: a light that flickers and goes out after its lifetime.
using UnityEngine;

public partial class LightFlicker : MonoBehaviour
{
    // Seconds the light lasts; 0 means it does not go out by itself.
    public float m_ttl;
}
