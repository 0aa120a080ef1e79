// Stand-in for Valheim's items and building data (assembly_valheim, global namespace): Inventory, ItemDrop
// (+ItemData, +SharedData), ObjectDB, Piece (+Requirement) and PieceTable. Written from what LoxWagon calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A grid of width x height slots; each item stack takes one slot.</summary>
public partial class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public float SlotsUsedPercentage() => m_width * m_height == 0 ? 0f : 100f * m_inventory.Count / (m_width * m_height);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);
    void Changed() => m_onChanged?.Invoke();

    // Fills the stacks of the same item first, then free slots; returns what did not fit.
    int Put(ItemDrop.ItemData like, int amount)
    {
        int max = Math.Max(1, like.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == like.m_shared.m_name && i.m_stack < max))
        {
            int n = Math.Min(amount, max - stack.m_stack);
            stack.m_stack += n; amount -= n;
            if (amount == 0) return 0;
        }
        while (amount > 0 && HaveEmptySlot())
        {
            ItemDrop.ItemData item = like.Clone();
            item.m_stack = Math.Min(amount, max); amount -= item.m_stack;
            m_inventory.Add(item);
        }
        return amount;
    }

    /// <summary>Adds amount of the item prefab; false if not all of it fits (what fits is kept).</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData like = drop.m_itemData.Clone();
        like.m_dropPrefab = prefab;
        int left = Put(like, amount);
        Changed();
        return left == 0;
    }

    /// <summary>Removes up to amount of the named item, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n; amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Moves up to amount of one stack of another inventory into this one; false if nothing moved.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount)
    {
        if (fromInventory == null || item == null || fromInventory == this || !fromInventory.m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        int moved = amount - Put(item, amount);
        if (moved > 0) fromInventory.RemoveItem(item, moved);
        Changed();
        return moved > 0;
    }
    /// <summary>Moves every stack of the other inventory that fits into this one.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList()) MoveItemToThis(fromInventory, item, item.m_stack);
    }
    /// <summary>Moves the other inventory's stacks of items this one already holds; returns how many items moved.</summary>
    public int StackAll(Inventory fromInventory, bool message)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
        {
            if (GetItem(item.m_shared.m_name) == null) continue;
            int before = item.m_stack;
            MoveItemToThis(fromInventory, item, item.m_stack);
            moved += before - item.m_stack; // a stack that moved whole is left at 0
        }
        if (message && moved > 0 && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_stackall " + moved);
        return moved;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "");
            pkg.Write(item.m_stack);
        }
    }
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, Shield, Utility, Tool }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public float GetWeight() => m_shared.m_weight * m_stack;
        /// <summary>A copy of the stack; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public PieceTable m_buildPieces;
        }
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    /// <summary>Cache of the pieces the items' tools build; dropped whenever a piece table changes.</summary>
    List<Piece> m_buildPieces;

    public void Awake() { instance = this; UpdateRegisters(); }
    void OnDestroy() { if (instance == this) instance = null; }

    void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null) continue;
            m_itemByHash[Utils.GetPrefabName(item).GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = item;
        }
        m_buildPieces = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;

    /// <summary>Every piece that a tool among the items can build.</summary>
    public List<Piece> GetBuildPieces()
    {
        if (m_buildPieces == null)
            m_buildPieces = m_items.Where(i => i != null).Select(i => i.GetComponent<ItemDrop>()).Where(d => d != null && d.m_itemData.m_shared.m_buildPieces != null)
                .SelectMany(d => d.m_itemData.m_shared.m_buildPieces.m_pieces).Where(p => p != null).Select(p => p.GetComponent<Piece>()).Where(p => p != null).Distinct().ToList();
        return m_buildPieces;
    }
}

public partial class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    void Awake() => s_allPieces.Add(this);
    void OnDestroy() => s_allPieces.Remove(this);
    /// <summary>The pieces standing in the world (awake, with a network identity: not prefabs or placement ghosts) within radius of a point.</summary>
    public static List<Piece> GetAllPiecesInRadius(Vector3 p, float radius) =>
        s_allPieces.Where(x => x != null && x.isActiveAndEnabled && (x.GetComponent<ZNetView>() == null || x.GetComponent<ZNetView>().IsValid())
            && Vector3.Distance(x.transform.position, p) < radius).ToList();
}

/// <summary>The pieces a build tool offers, one of them selected.</summary>
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    int m_selected;

    public bool SetSelected(Piece piece)
    {
        int i = m_pieces.FindIndex(p => p != null && p.GetComponent<Piece>() == piece);
        if (i < 0) return false;
        m_selected = i;
        return true;
    }
    public Piece GetSelectedPiece() => m_selected < m_pieces.Count && m_pieces[m_selected] != null ? m_pieces[m_selected].GetComponent<Piece>() : null;
}
