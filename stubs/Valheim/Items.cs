// A plain stand-in for the game: items, inventories, recipes and the two prefab registers
// (ObjectDB and ZNetScene). Patched methods are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public bool m_requiresReload;
    public float m_attackStamina = 20f;
    public Attack Clone() => (Attack)MemberwiseClone();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, TwoHandedWeapon }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Crossbow }

        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public float m_weight = 1f, m_maxDurability = 100f;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_variants, m_value;
            public bool m_teleportable = true, m_useDurability = true, m_canBeReparied = true;
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public AnimationState m_animationState;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public HitData.DamageTypes m_damages;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Fills stacks of the same item up to their size, then starts new ones.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        // This inventory has no grid and never runs full, unlike the game's, and stacks are
        // matched by name alone, so items of different quality share one stack.
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        int max = Math.Max(1, data.m_shared.m_maxStackSize);
        ItemDrop.ItemData first = null;
        while (amount > 0)
        {
            var stack = m_inventory.Find(i => i.m_shared.m_name == data.m_shared.m_name && i.m_stack < max);
            if (stack == null)
            {
                stack = data.Clone();
                stack.m_stack = 0;
                stack.m_dropPrefab = prefab;
                m_inventory.Add(stack);
            }
            int add = Math.Min(amount, max - stack.m_stack);
            stack.m_stack += add;
            amount -= add;
            first ??= stack;
        }
        return first;
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour { }

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs)
            if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var go) ? go : null;
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // These hashes differ from the game's own GetStableHashCode, so a hash taken from the
            // game finds nothing in these registers.
            uint h = 2166136261;
            foreach (var c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}
