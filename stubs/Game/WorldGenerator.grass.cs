// Stand-in for the game's WorldGenerator: how wooded a place is, for clutter that grows only in or out of forest.
using UnityEngine;

public partial class WorldGenerator
{
    // About 0 (open land) to 1 (deep forest); in this stand-in it does not depend on the world seed.
    public static float GetForestFactor(Vector3 pos)
    {
        return Utils.Fbm(pos * 0.01f, 3, 1.6f, 0.7f);
    }
}
