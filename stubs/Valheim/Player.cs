// Stand-in for the game's local player and inventory: the requirement check reads a piece's
// resources against the inventory, placing consumes them and instantiates the piece, and every
// inventory change calls OnInventoryChanged. Not the game's character: no movement, input or combat.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public enum RequirementMode { CanBuild, IsKnown }

    public static Player m_localPlayer;
    public bool m_isLoading;
    private readonly Inventory m_inventory;

    public Player() { m_inventory = new Inventory(OnInventoryChanged); }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement r in piece.m_resources)
            if (r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
                return false;
        return true;
    }

    /// <summary>The placed piece, or null when the inventory lacks its requirements.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject TryPlacePiece(Piece piece, Vector3 position)
        => HaveRequirements(piece, RequirementMode.CanBuild) ? PlacePiece(piece, position) : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject PlacePiece(Piece piece, Vector3 position)
    {
        foreach (Piece.Requirement r in piece.m_resources)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        return Instantiate(piece.gameObject, position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnInventoryChanged() { }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly Action m_onChanged;

    public Inventory(Action onChanged) { m_onChanged = onChanged; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds to a stack of the same item, or starts one from the item's prefab.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount, bool cheated = false)
    {
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        ItemDrop.ItemData item = m_inventory.Find(i => i.m_shared == shared && i.m_cheated == cheated);
        if (item == null)
        {
            item = new ItemDrop.ItemData { m_shared = shared, m_stack = 0, m_cheated = cheated, m_dropPrefab = prefab };
            m_inventory.Add(item);
        }
        item.m_stack += amount;
        m_onChanged();
        return item;
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0 || i.m_shared.m_name != name) continue;
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack == 0) m_inventory.Remove(i);
        }
        m_onChanged();
    }
}
