// Stand-in for the game's items, inventories, item database and chests: a chest holds an inventory and has a
// privacy, a creator (its piece) and an owner (its ZDO).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 5f;
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public Attack m_attack = new();
            public Sprite[] m_icons = [];
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();
    }

    public ItemData m_itemData = new();
    ZNetView _nview;

    void Awake()
    {
        _nview = GetComponent<ZNetView>();
        if (_nview != null && _nview.IsValid()) m_itemData.m_stack = _nview.GetZDO().GetInt(ZDOVars.s_stack, m_itemData.m_stack);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = stack;
        if (_nview != null && _nview.IsValid()) _nview.GetZDO().Set(ZDOVars.s_stack, stack);
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> _items = [];
    public string m_name;

    public Inventory(string name) => m_name = name;

    public List<ItemDrop.ItemData> GetAllItems() => _items;
    public int CountItems(string name) => _items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Adds to the stack of that item, or starts one.</summary>
    public void AddItem(GameObject prefab, int amount)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        // Stacks grow without limit and take no slot. The game's inventory is a grid whose stacks
        // stop at each item's largest stack size, so adding there can fail but never fails here.
        var stack = _items.FirstOrDefault(i => i.m_shared.m_name == data.m_shared.m_name && !i.m_equipped);
        if (stack != null) stack.m_stack += amount;
        else _items.Add(new ItemDrop.ItemData { m_shared = data.m_shared, m_stack = amount, m_durability = data.m_durability, m_dropPrefab = prefab });
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in _items.Where(i => i.m_shared.m_name == name).ToList())
        {
            var n = Math.Min(amount, item.m_stack);
            RemoveItem(item, n);
            amount -= n;
            if (amount <= 0) return;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) _items.Remove(item);
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "$piece_chest";
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Piece m_piece;
    public Vagon m_wagon;
    public ZNetView m_nview;
    public bool m_inUse;
    Inventory _inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        _inventory = new Inventory(m_name);
    }

    public Inventory GetInventory() => _inventory;

    /// <summary>Opened by the local player.</summary>
    public bool IsInUse() => m_inUse;

    /// <summary>Who may open it: anyone for a public chest, else its maker (there are no groups here).</summary>
    public bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || m_piece != null && m_piece.GetCreator() == playerID;
}

public class Vagon : MonoBehaviour { }

public class Ship : MonoBehaviour { }

public class TombStone : MonoBehaviour { }
