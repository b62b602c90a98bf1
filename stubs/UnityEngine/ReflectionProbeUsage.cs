// Stand-in for the engine's ReflectionProbeUsage (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}
