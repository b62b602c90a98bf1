// Stand-in for the game's FileHelpers: the kinds of storage a save can live in.
public partial class FileHelpers
{
    public enum FileSource
    {
        Legacy,
    }
}
