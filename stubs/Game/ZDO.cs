// Stand-in for the game's ZDO class: a networked object's saved data.
using System.Collections.Generic;

public partial class ZDO
{
    public Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    public void Set(int hash, bool value) => m_bools[hash] = value;

    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out bool value) ? value : defaultValue;
}
