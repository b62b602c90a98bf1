// Stand-in for the game's StatusEffect class: the base of every status effect; by itself it changes nothing.
public partial class StatusEffect
{
    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaMultiplier)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrMultiplier)
    {
    }
}
