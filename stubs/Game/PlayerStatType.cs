// Stand-in for the game's PlayerStatType enum: the stats the chest discovery fix names, and the
// default a chest meant to count nothing is left with.
public enum PlayerStatType
{
    BirchTreesFelled,
    Dislikes,
    TreasureChestsNormal,
    TreasureChestsRare,
    TreasureChestsEpic,
}
