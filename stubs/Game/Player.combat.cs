// Stand-in for the game's Player: a player is the one Character that counts as a player.
public partial class Player
{
    public override bool IsPlayer() => true;
}
