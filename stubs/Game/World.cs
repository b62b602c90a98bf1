// Stand-in for the game's World: the identity of a world (name, seed, id, generator version).
public partial class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion;
}
