// Stand-in for the game's SE_Shield class: absorbs hit damage until its capacity is used up.
public partial class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_damage;

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        float absorbed = System.Math.Min(total, m_absorbDamage - m_damage);
        m_damage += absorbed;
        hit.m_damage.Modify(1f - absorbed / total);
    }
}
