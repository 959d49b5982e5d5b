// Stand-in for the game's Inventory: a width-by-height grid of items with the searches and moves that the plugin patches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public class Inventory
{
    private readonly int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int width, int height) { m_width = width; m_height = height; }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    /// Items left outside a smaller grid stay in the list until something drops them.
    public void SetHeight(int height) { m_height = height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }

    private int Cells => m_width * m_height;
    private int Used => m_inventory.Count(i => i.m_gridPos.x < m_width && i.m_gridPos.y < m_height);
    private void Changed() { m_onChanged?.Invoke(); }

    /// First free cell row by row within the height, (-1, -1) when there is none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() { return Cells - Used; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() { return Used < Cells; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float SlotsUsedPercentage() { return 100f * Used / Cells; }

    private List<ItemDrop.ItemData> StacksOf(string name, int worldLevel)
    {
        return m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == worldLevel).ToList();
    }

    /// Room left on the stacks of that item.
    public int FindFreeStackSpace(string name, int worldLevel)
    {
        return StacksOf(name, worldLevel).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
    }

    /// A stack of zero or less means the item's whole stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + (Cells - Used) * item.m_shared.m_maxStackSize >= stack;
    }

    /// Tops up stacks of the same item first, then fills empty cells; refuses what does not fit whole.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        foreach (var other in StacksOf(item.m_shared.m_name, item.m_worldLevel))
        {
            int move = Math.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
            if (move <= 0) continue;
            other.m_stack += move;
            left -= move;
        }
        while (left > 0)
        {
            var pos = FindEmptySlot();
            if (pos.x < 0) break;
            var placed = item.Clone();
            placed.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            placed.m_gridPos = pos;
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return left == 0;
    }

    /// Everything in the original moves here, each item keeping its cell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_inventory.AddRange(original.m_inventory);
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    /// Take All: each item goes back to its own cell when that is free, else to an empty one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.m_inventory.ToList())
        {
            var pos = item.m_gridPos;
            if (pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) pos = FindEmptySlot();
            if (pos.x < 0) continue;
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        fromInventory.Changed();
        Changed();
    }
}
