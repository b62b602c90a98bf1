// Stand-in for the game's SE_Stats class: a status effect that changes regen. A bonus adds its extra to
// the multiplier, a penalty scales the multiplier, so the result depends on the order they are applied in.
public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;

    public override void ModifyHealthRegen(ref float regenMultiplier) => Apply(ref regenMultiplier, m_healthRegenMultiplier);

    public override void ModifyStaminaRegen(ref float staminaMultiplier) => Apply(ref staminaMultiplier, m_staminaRegenMultiplier);

    public override void ModifyEitrRegen(ref float eitrMultiplier) => Apply(ref eitrMultiplier, m_eitrRegenMultiplier);

    private static void Apply(ref float multiplier, float factor)
    {
        if (factor > 1f)
        {
            multiplier += factor - 1f;
        }
        else
        {
            multiplier *= factor;
        }
    }
}
