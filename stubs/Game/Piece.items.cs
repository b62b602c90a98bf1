// Stand-in for the game's Piece class: the resource entry recipes list.
public partial class Piece
{
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_upgraderResource;
    }
}
