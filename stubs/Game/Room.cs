// Stand-in for the game's Room class: marks the objects of a dungeon room.
using UnityEngine;

public partial class Room : MonoBehaviour
{
}
