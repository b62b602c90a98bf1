// Stand-in for the game's HitData class: a hit's damage and who dealt it.
public partial class HitData
{
    public DamageTypes m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;

    public bool HaveAttacker() => m_attacker != null;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_nonPlayer;

        public float GetTotalDamage() => m_damage + m_nonPlayer;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_nonPlayer *= multiplier;
        }
    }
}
