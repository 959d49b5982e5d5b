// Stand-in for the game's Humanoid and Player: the inventory, worn items, unique keys, loading, spawning and the hotbar keys.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    /// One worn item per item type, so a second helmet replaces the first.
    private readonly Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData> m_worn = new Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData>();

    public Inventory GetInventory() { return m_inventory; }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && m_worn.TryGetValue(item.m_shared.m_itemType, out var worn) && worn == item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.GetAllItems().Contains(item)) return false;
        if (m_worn.TryGetValue(item.m_shared.m_itemType, out var worn) && worn != item) UnequipItem(worn, triggerEquipEffects);
        m_worn[item.m_shared.m_itemType] = item;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item)) m_worn.Remove(item.m_shared.m_itemType);
    }

    public void UnequipAllItems()
    {
        foreach (var item in m_worn.Values.ToList()) UnequipItem(item, false);
    }

    /// An equipable item is put on, or taken off when it is already worn.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null || !item.IsEquipable()) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// Drops whatever lies outside the inventory's grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        var outside = m_inventory.GetAllItems().Where(i => i.m_gridPos.x >= m_inventory.GetWidth() || i.m_gridPos.y >= m_inventory.GetHeight()).ToList();
        foreach (var item in outside)
        {
            UnequipItem(item, false);
            m_inventory.GetAllItems().Remove(item);
        }
        if (outside.Count > 0) m_inventory.m_onChanged?.Invoke();
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// Equip actions waiting to run. This stand-in equips at once, so only a test fills it.
    public List<ItemDrop.ItemData> m_actionQueue = new List<ItemDrop.ItemData>();
    private bool m_isLoading;
    private readonly Dictionary<string, string> m_uniqueKeys = new Dictionary<string, string>();

    private void Awake() { m_inventory.m_onChanged += OnInventoryChanged; }

    public bool IsDead() { return false; }
    public bool InCutscene() { return false; }
    public bool IsTeleporting() { return false; }
    public bool IsEquipActionQueued(ItemDrop.ItemData item) { return m_actionQueue.Contains(item); }

    public bool TryGetUniqueKeyValue(string key, out string value) { return m_uniqueKeys.TryGetValue(key, out value); }
    public void AddUniqueKeyValue(string key, string value) { m_uniqueKeys[key] = value; }

    /// Restores a saved character: its inventory's height and items. The player is loading until it spawns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(Inventory saved)
    {
        m_isLoading = true;
        m_inventory.SetHeight(saved.GetHeight());
        m_inventory.GetAllItems().AddRange(saved.GetAllItems());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSpawned()
    {
        m_isLoading = false;
        DropInvalidItems();
    }

    /// Sizes the inventory to the rows that the unique key invrows gives, 4 without it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize()
    {
        int rows = TryGetUniqueKeyValue("invrows", out var text) && int.TryParse(text, out var n) ? n : 4;
        m_inventory.SetHeight(rows);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInventoryChanged() { }

    /// Hotbar number n uses the item in column n - 1 of the first row.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(m_inventory, item, false);
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        for (int n = 1; n <= 8; n++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + (n - 1))) UseHotbarItem(n);
    }
}
