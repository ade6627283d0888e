// Stand-in for the game's types that the plugin reads and patches: a creature's level, its drops
// and their roll, and an item's type.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private int m_level = 1;

    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public float m_chance = 1f;
        /// <summary>
        /// The game's drop has a minimum and maximum amount; this stub gives one fixed amount.
        /// </summary>
        public int m_amount = 1;
    }

    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        return m_drops.FindAll(d => Random.value < d.m_chance).ConvertAll(d => new KeyValuePair<GameObject, int>(d.m_prefab, d.m_amount));
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            Material,
            Trophy
        }

        public class SharedData
        {
            public ItemType m_itemType;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}
