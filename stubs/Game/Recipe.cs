// Stand-in for the game's Recipe class: only the members the plugin reads.
public partial class Recipe
{
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}
