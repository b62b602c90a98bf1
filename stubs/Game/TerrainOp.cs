// Stand-in for the game's TerrainOp class: the settings of a terrain edit (only levelling here).
using UnityEngine;

public partial class TerrainOp : MonoBehaviour
{
    public partial class Settings
    {
        // The ground within the radius is levelled to the operation's height plus the offset.
        public float m_levelOffset;
        public float m_levelRadius = 2f;
    }
}
