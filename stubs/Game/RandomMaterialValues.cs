// Stand-in for the game's RandomMaterialValues: a script a building piece may carry; nothing of it is used.
using UnityEngine;

public partial class RandomMaterialValues : MonoBehaviour
{
}
