// Stand-in for the game's Piece class: the component that makes a prefab a building piece.
using UnityEngine;

public partial class Piece : MonoBehaviour
{
}
