// Stand-in for the game's Version class (world part): the save format version of a world.
public partial class Version
{
    // Save format numbers; the stand-in names none of them.
    public enum World
    {
    }
}
