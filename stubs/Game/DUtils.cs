// Stand-in for the game's DUtils class: plain math helpers.
public static partial class DUtils
{
    // Not clamped.
    public static float Lerp(float a, float b, float t)
    {
        return a + (b - a) * t;
    }
}
