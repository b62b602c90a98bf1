// Stand-in for the game's CraftingStation class: the station a player stands at.
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
}
