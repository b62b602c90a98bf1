// Stand-in for the game's ZNetView: whether the object is a placement ghost, not a placed object.
public partial class ZNetView
{
    public bool m_ghost;
}
