// Stand-in for the game's Humanoid class: a Character that players and humanoid creatures derive from.
public partial class Humanoid : Character
{
}
