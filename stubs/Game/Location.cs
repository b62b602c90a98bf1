// Stand-in for the game's Location class: marks the objects of a placed location such as a ruin.
using UnityEngine;

public partial class Location : MonoBehaviour
{
}
