// Stand-in for the game's ZLog class: the game's log, written to the engine's console.
using UnityEngine;

public static partial class ZLog
{
    public static void Log(object o) => Debug.Log(o);

    public static void LogWarning(object o) => Debug.LogWarning(o);
}
