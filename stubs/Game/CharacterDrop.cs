// Stand-in for the game's CharacterDrop class: what a creature drops when it dies. Rare drops (a chance of
// up to 0.3 after star scaling) count down instead of rolling, one countdown per item and scaled chance.
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    public static Dictionary<int, int> s_pseudoCounter = new Dictionary<int, int>();

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    public partial class Drop
    {
        public GameObject m_prefab;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> dropList = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            float chance = drop.m_chance;
            if (drop.m_levelMultiplier)
            {
                chance *= level;
            }
            bool countsDown = chance <= 0.3f;
            if (countsDown && !CountDown(drop, chance))
            {
                continue;
            }
            if (!countsDown && Random.value > chance)
            {
                continue;
            }
            dropList.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, 1));
        }
        return dropList;
    }

    // One kill off the countdown for this item at this chance; it drops when the countdown runs out,
    // and a new one starts.
    private static bool CountDown(Drop drop, float chance)
    {
        int key = drop.m_prefab.name.GetStableHashCode() + (int)(chance * 1000f);
        int range = (int)(1f / chance * 2f);
        if (!s_pseudoCounter.TryGetValue(key, out int left))
        {
            left = Random.Range(0, range + 2);
        }
        left--;
        if (left > 0)
        {
            s_pseudoCounter[key] = left;
            return false;
        }
        s_pseudoCounter[key] = Random.Range(0, range + 2);
        return true;
    }
}
