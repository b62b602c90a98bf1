// Stand-in for the game's Utils: the camera the game draws through.
using UnityEngine;

public static partial class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}
