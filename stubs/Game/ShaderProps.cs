// Stand-in for the game's ShaderProps: shader property ids by name.
using UnityEngine;

public static partial class ShaderProps
{
    public static readonly int _Color = Shader.PropertyToID("_Color");
    public static readonly int _EmissionColor = Shader.PropertyToID("_EmissionColor");
    public static readonly int _RippleDistance = Shader.PropertyToID("_RippleDistance");
    public static readonly int _ValueNoise = Shader.PropertyToID("_ValueNoise");
}
