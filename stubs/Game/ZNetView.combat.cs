// Stand-in for the game's ZNetView: whether the object has network data and whether this peer owns it.
public partial class ZNetView
{
    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}
