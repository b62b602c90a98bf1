// Stand-in for the game's ZDOMan: its per-frame update, which keeps peers' copies of the ZDOs in step
// (nothing to do in a one-peer world).
public partial class ZDOMan
{
    public void Update(float dt)
    {
    }
}
