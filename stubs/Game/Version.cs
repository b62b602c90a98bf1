// Stand-in for the game's Version: the version of the running game.
public partial class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(0, 1, 0);
}
