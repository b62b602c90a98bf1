// Stand-in for the game's SEMan class: a character's status effects, handed hits and regen in their held order.
using System.Collections.Generic;

public partial class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            statusEffect.OnDamaged(hit, attacker);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            statusEffect.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            statusEffect.ModifyStaminaRegen(ref staminaMultiplier);
        }
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            statusEffect.ModifyEitrRegen(ref eitrMultiplier);
        }
    }
}
