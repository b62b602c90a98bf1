// Stand-in for the game's Character class: health, death, star level, hits and the list of loaded characters.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, Monsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction = Faction.Monsters;
    public EffectList m_deathEffects = new EffectList();
    public ZNetView m_nview;
    public SEMan m_seman;
    public int m_level = 1;

    private float m_maxHealth = 100f;
    private float m_health = 100f;
    private bool m_dead;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    public void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;

    public int GetLevel() => m_level;

    public float GetHealth() => m_health;

    public void SetHealth(float health) => m_health = health;

    public float GetMaxHealth() => m_maxHealth;

    public void SetMaxHealth(float health) => m_maxHealth = health;

    public bool IsDead() => m_dead;

    // The owner applies a hit: the status effects see it first (a shield may absorb some), then
    // what is left comes off the health, and a character with none left dies.
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsDead())
        {
            return;
        }
        m_seman.OnDamaged(hit, hit.GetAttacker());
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            m_dead = true;
        }
    }
}
