// Stand-in for the game's ZDOID struct: a ZDO's id (the peer that made it and a counter).
public partial struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}
