// Stand-in for the game's SE_React class: a status effect that strikes back at each hit that gets
// through, here by recording the damage it reacted to.
using System.Collections.Generic;

public partial class SE_React : StatusEffect
{
    public List<float> m_reactedTo = new List<float>();

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        if (total > 0f)
        {
            m_reactedTo.Add(total);
        }
    }
}
