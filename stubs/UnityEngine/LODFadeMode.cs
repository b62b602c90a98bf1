// Stand-in for the engine's LODFadeMode (UnityEngine).
namespace UnityEngine
{
    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }
}
