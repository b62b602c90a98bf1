// Stand-in for the engine's IndexFormat (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
