using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BRATAVIK.Byrding
{
    /// <summary>
    /// Where things live, and the rule that keeps the two views of the inventory apart: the bag only ever
    /// uses what is inside <see cref="Geometry.VisibleRows(Player)"/>; everything below belongs to the gear slots.
    /// </summary>
    internal static class Geometry
    {
        /// <summary>
        /// Rows the bag gets when the player has no stored row count, or when there is no player
        /// yet.
        /// </summary>
        public const int DefaultVisibleRows = 4;
        /// <summary>
        /// Upper bound for a stored row count; anything larger is clamped down to this.
        /// </summary>
        public const int MaxVisibleRows = 9;

        /// <summary>
        /// -1 means nothing is cached, so the next VisibleRows call re-reads the stored value.
        /// </summary>
        private static int _cachedVisibleRows = -1;
        /// <summary>
        /// The cache only holds for this exact player object; any other player forces a fresh read.
        /// </summary>
        private static Player _cachedFor;

        public static bool Installed => Access.Ready;

        public static bool Active
        {
            // Needs both the bound internals and the Enabled setting on. An unbound config entry
            // counts as off.
            get { return Installed && ByrdingPlugin.Enabled != null && ByrdingPlugin.Enabled.Value; }
        }

        /// <summary>True when this is the real backpack and not a chest, bench or similar.</summary>
        public static bool IsPlayerInventory(Inventory inv)
        {
            if (inv == null) { return false; }
            Player player = Player.m_localPlayer;
            // Compared by reference, so a chest or other container with the same size never
            // matches.
            return player != null && player.GetInventory() == inv;
        }

        /// <summary>How many rows of the real grid the bag is allowed to use. Re-reads the stored value
        /// only when it has been told to, so the per-frame paths stay cheap.</summary>
        public static int VisibleRows(Player player)
        {
            if (player == null) { return DefaultVisibleRows; }
            // Cache hit only for the same player; Invalidate or a different player sends it back
            // to the stored value.
            if (_cachedVisibleRows > 0 && ReferenceEquals(_cachedFor, player)) { return _cachedVisibleRows; }

            int value = DefaultVisibleRows;
            string text;
            int parsed;
            // A missing or non-numeric "invrows" value leaves the default of 4 in place.
            if (player.TryGetUniqueKeyValue("invrows", out text) && int.TryParse(text, out parsed))
            {
                // Out-of-range values are clamped, so 0 becomes 1 and 12 becomes 9.
                value = Mathf.Clamp(parsed, 1, MaxVisibleRows);
            }

            _cachedVisibleRows = value;
            _cachedFor = player;
            return value;
        }

        /// <summary>
        /// Call this before Ensure whenever the stored row count may have changed.
        /// </summary>
        public static void Invalidate() { _cachedVisibleRows = -1; _cachedFor = null; }

        public static int VisibleRows() { return VisibleRows(Player.m_localPlayer); }

        /// <summary>The true height Valheim is told to use: the visible rows plus the hidden gear rows.</summary>
        public static int FullHeight(Player player) { return VisibleRows(player) + 3; }

        // ----- grid coordinates ----------------------------------------------------------------

        /// <summary>Coordinates for gear slot <paramref name="index"/> when <paramref name="visibleRows"/> are on show.</summary>
        public static Vector2i SlotPos(int index, int visibleRows, int width)
        {
            // Gear slots fill the hidden rows row by row. With width 8 and 4 visible rows, slot 9
            // is (1, 5).
            return new Vector2i(index % width, visibleRows + (index / width));
        }

        public static Vector2i SlotPos(int index)
        {
            Player player = Player.m_localPlayer;
            Inventory inv = player == null ? null : player.GetInventory();
            // Without an inventory, a width of 8 is assumed.
            int width = inv == null ? 8 : inv.GetWidth();
            return SlotPos(index, VisibleRows(player), width);
        }

        /// <summary>Which gear slot owns this cell, or -1 when it is a visible bag cell or an unoccupied spare.</summary>
        public static int SlotAt(Vector2i pos, int visibleRows, int width)
        {
            // Cells above the hidden rows never belong to a slot.
            if (pos.y < visibleRows) { return -1; }
            // Inverse of SlotPos. With width 8 and 4 visible rows, (2, 6) gives 2*8+2 = 18.
            int index = ((pos.y - visibleRows) * width) + pos.x;
            // Only 18 slots exist, so 18 and above are spares. Three rows of width 8 leave 6 of
            // them.
            return index >= 0 && index < 18 ? index : -1;
        }

        public static int SlotAt(Vector2i pos)
        {
            Player player = Player.m_localPlayer;
            Inventory inv = player == null ? null : player.GetInventory();
            if (inv == null) { return -1; }
            return SlotAt(pos, VisibleRows(player), inv.GetWidth());
        }

        /// <summary>True for a hidden cell that belongs to no slot. Those would show nothing and hold weight the
        /// player cannot see, so nothing may stay there.</summary>
        public static bool IsBlockedSpare(Vector2i pos, int visibleRows, int width)
        {
            // A hidden cell with no slot index is a spare, and drops there are refused.
            return pos.y >= visibleRows && SlotAt(pos, visibleRows, width) < 0;
        }

        /// <summary>True for a cell outside the visible bag.</summary>
        public static bool IsHidden(Vector2i pos, int visibleRows) { return pos.y >= visibleRows; }

        // ----- what the bag is actually worth ---------------------------------------------------

        /// <summary>Cells the player's pack really has to work with.</summary>
        public static int PackCapacity(Inventory inv, int visibleRows) { return inv.GetWidth() * visibleRows; }

        /// <summary>Cells within the visible bag that already hold something, counting each item once.</summary>
        public static int PackUsed(Inventory inv, int visibleRows)
        {
            int used = 0;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                // Counts items, not stack sizes; each item takes one cell.
                if (items[i].m_gridPos.y < visibleRows) { used++; }
            }

            return used;
        }

        public static int PackFree(Inventory inv, int visibleRows)
        {
            // Clamped at zero so callers never see negative room when more items sit in the bag
            // than it has cells.
            return Mathf.Max(0, PackCapacity(inv, visibleRows) - PackUsed(inv, visibleRows));
        }

        /// <summary>First free cell in the bag, left to right, top to bottom. (-1, -1) when it is full.</summary>
        public static Vector2i FindFreePackCell(Inventory inv, int visibleRows)
        {
            int width = inv.GetWidth();
            for (int y = 0; y < visibleRows; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // The first empty cell in reading order wins, so repeated calls fill the bag
                    // from the top left.
                    if (inv.GetItemAt(x, y) == null) { return new Vector2i(x, y); }
                }
            }

            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// Keeps the Inventory honest. The grid reserves the rows from <c>visibleRows</c> on for gear, so the
        /// Inventory gets a height that includes them.
        /// </summary>
        public static void Ensure(Player player)
        {
            if (!Installed || player == null) { return; }
            Inventory inv = player.GetInventory();
            if (inv == null) { return; }

            int visible = VisibleRows(player);
            if (!Active)
            {
                // Switched off: shrink back, but never underneath anything still sitting in a hidden row.
                EnsureWhileOff(inv, visible);
                return;
            }

            // Must agree with FullHeight: visible rows plus three gear rows. Four visible rows
            // give a height of 7.
            int full = visible + 3;

            // When the visible row count changes, whatever sits in the old hidden rows is moved so it keeps
            // its place in the gear layout.
            if (_knownVisibleRows >= 0 && _knownVisibleRows != visible) { Relocate(inv, _knownVisibleRows, visible); }
            // Remembered so the next call can tell that the row count has changed.
            _knownVisibleRows = visible;

            if (inv.GetHeight() != full) { inv.SetHeight(full); }
        }

        /// <summary>
        /// The <c>Off</c> half of <see cref="Ensure"/>. Never shrinks underneath an occupied hidden row, because
        /// that would lose the item sitting there.
        /// </summary>
        private static void EnsureWhileOff(Inventory inv, int visible)
        {
            // Forgetting the row count here means switching back on starts fresh instead of
            // relocating from a stale count.
            _knownVisibleRows = -1;
            int keep = HighestOccupiedHiddenRow(inv, visible);
            // With 4 visible rows and an item on row 5, the height becomes 6. With nothing hidden,
            // it is 4.
            int wanted = keep < 0 ? visible : keep + 1;
            if (inv.GetHeight() != wanted) { inv.SetHeight(wanted); }
        }

        /// <summary>Highest hidden row that actually holds something, or -1 when nothing does.</summary>
        public static int HighestOccupiedHiddenRow(Inventory inv, int visible)
        {
            int found = -1;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                int y = items[i].m_gridPos.y;
                // Only rows at or below the visible count matter; visible bag rows never hold up a
                // shrink.
                if (y >= visible && y > found) { found = y; }
            }

            return found;
        }

        /// <summary>Forgets remembered row geometry, for when the game is leaving this character.</summary>
        public static void Forget()
        {
            _knownVisibleRows = -1;
            Invalidate();
        }

        /// <summary>
        /// Follows the gear rows when the visible row count changes. Items that sat in a slot move to that
        /// slot's new cell; anything else left in a hidden row goes to a free bag cell, or, with the bag full,
        /// to a hidden cell that no slot item is headed for.
        /// </summary>
        private static void Relocate(Inventory inv, int oldVisible, int newVisible)
        {
            try
            {
                int width = inv.GetWidth();
                // One entry per gear slot, indexed the same way as SlotPos.
                ItemDrop.ItemData[] slots = new ItemDrop.ItemData[18];

                // Read every slot first, before moving anything, so one move cannot overwrite another.
                for (int i = 0; i < 18; i++)
                {
                    Vector2i from = SlotPos(i, oldVisible, width);
                    slots[i] = inv.GetItemAt(from.x, from.y);
                }

                // Works on a copy of the item list, so it never walks the inventory's own list
                // while items move.
                List<ItemDrop.ItemData> everything = new List<ItemDrop.ItemData>(inv.GetAllItems());
                for (int i = 0; i < everything.Count; i++)
                {
                    ItemDrop.ItemData item = everything[i];
                    // Slot items are skipped here; they move in the last pass.
                    if (item.m_gridPos.y >= newVisible && System.Array.IndexOf(slots, item) < 0)
                    {
                        // Each move sets m_gridPos at once, so the next search already sees that
                        // cell as taken.
                        Vector2i free = FindFreePackCell(inv, newVisible);
                        // With the bag full, the item keeps its cell unless a slot item is headed there or the
                        // cell lies past the new gear rows; then it takes the last hidden cell left free.
                        if (free.x < 0 && !IsFreeHiddenCell(inv, slots, item, item.m_gridPos, newVisible, width))
                        {
                            for (int c = (3 * width) - 1; c >= 0 && free.x < 0; c--)
                            {
                                Vector2i cell = SlotPos(c, newVisible, width);
                                if (IsFreeHiddenCell(inv, slots, item, cell, newVisible, width)) { free = cell; }
                            }
                        }

                        // With no such cell either, the item keeps its current cell.
                        if (free.x >= 0) { item.m_gridPos = free; }
                    }
                }

                for (int i = 0; i < 18; i++)
                {
                    // Positions for slot items come from the snapshot taken before anything moved.
                    if (slots[i] != null) { slots[i].m_gridPos = SlotPos(i, newVisible, width); }
                }

                // Positions were written straight onto the items, so listeners are told about the
                // change here.
                if (inv.m_onChanged != null) { inv.m_onChanged(); }
                ByrdingPlugin.Log?.LogInfo("Byrding: visible inventory rows changed from " + oldVisible + " to " + newVisible + ", gear slots moved with them.");
            }
            catch (System.Exception e) { Safety.Failed("Geometry.Relocate", e); }
        }

        /// <summary>True for a cell of the new gear rows that no slot item is headed for and that holds nothing
        /// but <paramref name="item"/> or a slot item, which leaves in Relocate's last pass.</summary>
        private static bool IsFreeHiddenCell(Inventory inv, ItemDrop.ItemData[] slots, ItemDrop.ItemData item, Vector2i cell, int visibleRows, int width)
        {
            if (cell.y < visibleRows || cell.y >= visibleRows + 3) { return false; }
            int slot = SlotAt(cell, visibleRows, width);
            if (slot >= 0 && slots[slot] != null) { return false; }
            ItemDrop.ItemData there = inv.GetItemAt(cell.x, cell.y);
            return there == null || there == item || System.Array.IndexOf(slots, there) >= 0;
        }

        private static int _knownVisibleRows = -1;
    }

    /// <summary>Keeps the gear cells off the inventory screen. The data still lives in the Inventory and still works.</summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    public static class InventoryGridUpdateGuiPatch
    {
        [HarmonyPostfix]
        public static void Postfix(InventoryGrid __instance)
        {
            try
            {
                if (!Geometry.Installed) { return; }
                InventoryGui gui = InventoryGui.instance;
                // Only the player's grid on the inventory screen is touched; container grids keep
                // stock rendering.
                if (gui == null || gui.m_playerGrid != __instance) { return; }

                Inventory inv = Access.GridInventory.Invoke(__instance);
                if (!Geometry.IsPlayerInventory(inv)) { return; }

                if (!Geometry.Active)
                {
                    // Switched off: put back anything already torn down, so the rendering is Valheim's own.
                    GearPanel.Teardown(__instance);
                    return;
                }

                SlotButton.Ensure(gui);
                GearPanel.Apply(gui, __instance);
            }
            catch (System.Exception e) { Safety.Failed("InventoryGrid.UpdateGui postfix", e); }
        }
    }

    /// <summary>
    /// Refuses to drop a dragged item into a hidden cell that is not one of the gear slots, or into a slot
    /// the item does not fit.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    public static class InventoryGridDropItemPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            try
            {
                // Shut off, or the player's own grid was not involved: leave the drop exactly as it was.
                if (!Geometry.Active || item == null) { return true; }

                Inventory inv = Access.GridInventory.Invoke(__instance);
                if (!Geometry.IsPlayerInventory(inv)) { return true; }

                int visible = Geometry.VisibleRows();
                int width = inv.GetWidth();
                // Cells in the visible bag keep the stock drop behaviour.
                if (!Geometry.IsHidden(pos, visible)) { return true; }

                if (Geometry.IsBlockedSpare(pos, visible, width))
                {
                    // Setting the result and returning false skips the original, so the drop is
                    // refused.
                    __result = false;
                    return false;
                }

                int slot = Geometry.SlotAt(pos, visible, width);
                // A cell that belongs to a slot only takes items that Slots.Fits accepts for that
                // slot.
                if (slot >= 0 && !Slots.Fits(slot, item))
                {
                    __result = false;
                    return false;
                }

                return true;
            }
            catch (System.Exception e)
            {
                // If Valheim's internals shift, step back to stock behaviour rather than refusing every drag.
                Safety.Failed("InventoryGrid.DropItem prefix", e);
                return true;
            }
        }
    }

    /// <summary>
    /// Dragging an item into a gear slot wears it, and dragging gear out of a gear slot takes it off.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    public static class OnSelectedItemPatch
    {
        /// <summary>
        /// Captured before the original runs, because the original moves the item and changes the
        /// drag fields.
        /// </summary>
        public sealed class DragState
        {
            public bool FromIsPlayer;
            public Vector2i FromPos;
            public int FromSlot;
            public bool ToIsPlayer;
            public Vector2i ToPos;
        }

        [HarmonyPrefix]
        public static void Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos, out DragState __state,
            ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, GameObject ___m_dragGo)
        {
            // A null state tells the postfix there was nothing to follow.
            __state = null;
            try
            {
                if (!Geometry.Active) { return; }

                // m_dragInventory can hang around after a drag, so it is only trusted while a drag is
                // actually on.
                if (___m_dragGo == null || ___m_dragItem == null) { return; }

                // Only drags that start in the player's own inventory are followed.
                if (!Geometry.IsPlayerInventory(___m_dragInventory)) { return; }

                Player player = Player.m_localPlayer;
                Inventory inv = player == null ? null : player.GetInventory();
                if (inv == null) { return; }

                int visible = Geometry.VisibleRows(player);
                int width = inv.GetWidth();

                // The source slot is worked out from the item's position before the move, not
                // after.
                __state = new DragState
                {
                    FromIsPlayer = true,
                    FromPos = ___m_dragItem.m_gridPos,
                    FromSlot = Geometry.SlotAt(___m_dragItem.m_gridPos, visible, width),
                    ToIsPlayer = Geometry.IsPlayerInventory(grid.GetInventory()),
                    ToPos = pos
                };
            }
            catch (System.Exception e) { Safety.Failed("InventoryGui.OnSelectedItem prefix", e); __state = null; }
        }

        [HarmonyPostfix]
        public static void Postfix(DragState __state)
        {
            try
            {
                if (__state == null || !Geometry.Active) { return; }
                Player player = Player.m_localPlayer;
                if (player == null) { return; }
                Inventory inv = player.GetInventory();
                if (inv == null) { return; }

                int visible = Geometry.VisibleRows(player);
                int width = inv.GetWidth();

                if (__state.ToIsPlayer)
                {
                    int toSlot = Geometry.SlotAt(__state.ToPos, visible, width);
                    ItemDrop.ItemData landed = inv.GetItemAt(__state.ToPos.x, __state.ToPos.y);

                    // Landing in a gear slot means the item should be worn.
                    if (toSlot >= 0 && Slots.RoleOf(toSlot) == Role.Gear)
                    {
                        Wear(player, inv, landed, true);
                    }
                    else if (toSlot < 0 && __state.FromSlot >= 0 && Slots.RoleOf(__state.FromSlot) == Role.Gear)
                    {
                        Wear(player, inv, landed, false);
                    }
                }

                // After a swap, the item that was in the target can end up in the source gear
                // slot.
                if (__state.FromIsPlayer && __state.FromSlot >= 0 && Slots.RoleOf(__state.FromSlot) == Role.Gear)
                {
                    // Whatever now sits in the gear slot the drag came from gets worn.
                    Wear(player, inv, inv.GetItemAt(__state.FromPos.x, __state.FromPos.y), true);
                }

                // Asked for after every followed drag, even when nothing was worn or taken off.
                Reconcile.Request();
            }
            catch (System.Exception e) { Safety.Failed("InventoryGui.OnSelectedItem postfix", e); }
        }

        private static void Wear(Player player, Inventory inv, ItemDrop.ItemData item, bool wanted)
        {
            if (item == null) { return; }
            if (!item.IsEquipable()) { return; }
            // An action already queued for this item is left to finish, or it would be toggled
            // twice.
            if (player.IsEquipActionQueued(item)) { return; }
            // UseItem toggles, so it may only run when the state differs from the wanted one.
            if (player.IsItemEquiped(item) == wanted) { return; }

            // UseItem toggles the equip state.
            player.UseItem(inv, item, true);
        }
    }

    /// <summary>Binds the game's internals and resets the gear panel whenever the inventory screen is created.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    public static class InventoryGuiAwakePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                // Binding runs again each time the inventory screen is created, as well as at
                // plugin start.
                Access.Bind();
                // Panel state from an earlier screen is dropped along with that screen.
                GearPanel.Forget();
            }
            catch (System.Exception e) { Safety.Failed("InventoryGui.Awake postfix", e); }
        }
    }

    // ----- number keys --------------------------------------------------------------------------

    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
    public static class UseHotbarItemPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Player __instance, int index)
        {
            try
            {
                if (!Geometry.Installed) { return true; }
                if (!ReferenceEquals(__instance, Player.m_localPlayer)) { return true; }
                // Returning false skips the game's own hotbar use for any index the quickslots
                // claim.
                return !Quickslots.ClaimsHotbar(index);
            }
            catch (System.Exception e) { Safety.Failed("Player.UseHotbarItem prefix", e); return true; }
        }
    }

    // ----- keeping the height right ----------------------------------------------------------------

    /// <summary>Re-checks the height before invalid items are dropped from the local player.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropInvalidItems))]
    public static class DropInvalidItemsPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Humanoid __instance)
        {
            try
            {
                if (!Geometry.Installed) { return; }
                Player player = __instance as Player;
                if (player == null || !ReferenceEquals(player, Player.m_localPlayer)) { return; }
                // Dropped from the cache first, so the row count is re-read from the player before
                // the height is checked.
                Geometry.Invalidate();
                // The height is made right before the game looks for invalid items.
                Geometry.Ensure(player);
            }
            catch (System.Exception e) { Safety.Failed("Humanoid.DropInvalidItems prefix", e); }
        }
    }

    /// <summary>Re-checks the height after the game resizes the local player's inventory.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
    public static class SetInventorySizePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            try
            {
                if (!Geometry.Installed) { return; }
                if (!ReferenceEquals(__instance, Player.m_localPlayer)) { return; }
                // Ensure runs after the game's resize, so the game's size never sticks for this
                // inventory.
                Geometry.Invalidate();
                Geometry.Ensure(__instance);
                Reconcile.Request();
            }
            catch (System.Exception e) { Safety.Failed("Player.SetInventorySize postfix", e); }
        }
    }

    /// <summary>Re-checks the height once the local player has spawned.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class OnSpawnedPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            try
            {
                if (!Geometry.Installed) { return; }
                if (!ReferenceEquals(__instance, Player.m_localPlayer)) { return; }
                Geometry.Invalidate();
                Geometry.Ensure(__instance);
                Reconcile.Request();
            }
            catch (System.Exception e) { Safety.Failed("Player.OnSpawned postfix", e); }
        }
    }

    /// <summary>Loading restores a saved height, so the height is re-checked right after.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    public static class PlayerLoadPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            try
            {
                // No local-player check here; any loaded player gets its height checked and
                // cached.
                if (!Geometry.Installed) { return; }
                Geometry.Invalidate();
                Geometry.Ensure(__instance);
                Reconcile.Request();
            }
            catch (System.Exception e) { Safety.Failed("Player.Load postfix", e); }
        }
    }

    // ----- death ---------------------------------------------------------------------------------

    /// <summary>
    /// Reports how many items went to the grave while sitting in gear slots. This never moves or removes
    /// an item.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
    public static class MoveInventoryToGravePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Inventory __instance, Inventory original)
        {
            try
            {
                if (!Geometry.Installed) { return; }
                // original is the player's backpack; __instance is the grave container.
                if (!Geometry.IsPlayerInventory(original)) { return; }

                // The backpack has been moved into the grave by now, keeping its coordinates, so SlotAt here
                // means "this item was sitting in a gear cell".
                int width = __instance.GetWidth();
                // The local player's row count is used to read cells in the grave.
                int visible = Geometry.VisibleRows(Player.m_localPlayer);
                int keptInSlot = 0;

                List<ItemDrop.ItemData> inGrave = __instance.GetAllItems();
                for (int i = 0; i < inGrave.Count; i++)
                {
                    // Counting only; no item is moved or changed here.
                    if (Geometry.SlotAt(inGrave[i].m_gridPos, visible, width) >= 0) { keptInSlot++; }
                }

                if (keptInSlot > 0)
                {
                    ByrdingPlugin.Log?.LogInfo("Byrding: " + keptInSlot + " gear items went to the grave in their own slots. Take All will put them straight back.");
                }
            }
            catch (System.Exception e) { Safety.Failed("Inventory.MoveInventoryToGrave postfix", e); }
        }
    }

    /// <summary>
    /// After Take All has moved everything into the player's inventory, items that landed in gear slots
    /// and fit there are worn again.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
    public static class MoveAllPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Inventory __instance)
        {
            try
            {
                if (!Geometry.Installed) { return; }
                // __instance is the inventory receiving the items, and only the player's own
                // counts.
                if (!Geometry.IsPlayerInventory(__instance)) { return; }

                Player player = Player.m_localPlayer;
                if (player == null) { return; }

                int visible = Geometry.VisibleRows(player);
                int width = __instance.GetWidth();
                int worn = 0;

                for (int slot = 0; slot < 18; slot++)
                {
                    // Only slots in the gear role are re-worn.
                    if (Slots.RoleOf(slot) != Role.Gear) { continue; }
                    Vector2i pos = Geometry.SlotPos(slot, visible, width);
                    ItemDrop.ItemData item = __instance.GetItemAt(pos.x, pos.y);
                    if (item == null || !Slots.Fits(slot, item)) { continue; }
                    // Items already worn or with an action queued are left alone, so nothing
                    // toggles off.
                    if (player.IsItemEquiped(item) || player.IsEquipActionQueued(item)) { continue; }

                    if (player.EquipItem(item, false)) { worn++; }
                }

                if (worn > 0)
                {
                    ByrdingPlugin.Log?.LogInfo("Byrding: re-equipped " + worn + " items.");
                    // A reconciliation pass is only asked for when something was actually worn.
                    Reconcile.Request();
                }
            }
            catch (System.Exception e) { Safety.Failed("Inventory.MoveAll postfix", e); }
        }
    }

    /// <summary>
    /// Keeps new items out of the hidden rows: during <see cref="Inventory.FindEmptySlot"/> the height is cut
    /// to the visible rows, and put back immediately afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
    public static class FindEmptySlotPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Inventory __instance, out int __state)
        {
            __state = -1;
            try
            {
                if (!Geometry.Installed || Access.InventoryHeight == null) { return; }
                if (!Geometry.IsPlayerInventory(__instance)) { return; }

                int visible = Geometry.VisibleRows();
                int height = Access.InventoryHeight.Invoke(__instance);
                // When the height already equals the visible rows there is nothing to restore, and
                // __state stays -1.
                if (height == visible) { return; }

                __state = height;
                // The height field is written directly, not through SetHeight, so the cut lasts
                // only for this one call.
                Access.InventoryHeight.Invoke(__instance) = visible;
            }
            catch (System.Exception e) { Safety.Failed("Inventory.FindEmptySlot prefix", e); }
        }

        [HarmonyFinalizer]
        public static void Finalizer(Inventory __instance, int __state)
        {
            try
            {
                // -1 means the prefix changed nothing.
                if (__state < 0 || Access.InventoryHeight == null) { return; }
                Access.InventoryHeight.Invoke(__instance) = __state;
            }
            catch (System.Exception e) { Safety.Failed("Inventory.FindEmptySlot finalizer", e); }
        }
    }

    /// <summary>Counts free cells in the visible bag only.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    public static class GetEmptySlotsPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Inventory __instance, ref int __result)
        {
            try
            {
                if (!Geometry.Installed || !Geometry.IsPlayerInventory(__instance)) { return; }
                // Replaces the stock count outright; gear cells never count as empty.
                __result = Geometry.PackFree(__instance, Geometry.VisibleRows());
            }
            catch (System.Exception e) { Safety.Failed("Inventory.GetEmptySlots postfix", e); }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
    public static class HaveEmptySlotPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Inventory __instance, ref bool __result)
        {
            try
            {
                if (!Geometry.Installed || !Geometry.IsPlayerInventory(__instance)) { return; }
                __result = Geometry.PackFree(__instance, Geometry.VisibleRows()) > 0;
            }
            catch (System.Exception e) { Safety.Failed("Inventory.HaveEmptySlot postfix", e); }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.SlotsUsedPercentage))]
    public static class SlotsUsedPercentagePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Inventory __instance, ref float __result)
        {
            try
            {
                if (!Geometry.Installed || !Geometry.IsPlayerInventory(__instance)) { return; }
                int visible = Geometry.VisibleRows();
                int cells = Geometry.PackCapacity(__instance, visible);
                // Guards the division when the bag has no cells.
                if (cells <= 0) { return; }
                // A 32-cell bag with 8 items in it gives 25.
                __result = 100f * Geometry.PackUsed(__instance, visible) / cells;
            }
            catch (System.Exception e) { Safety.Failed("Inventory.SlotsUsedPercentage postfix", e); }
        }
    }

    /// <summary>
    /// Decides whether a stack fits using free stack space plus the free cells of the visible bag, so the
    /// gear cells never count as room.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
    public static class CanAddItemPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            try
            {
                if (!Geometry.Installed || !Geometry.IsPlayerInventory(__instance)) { return; }
                if (item == null || item.m_shared == null) { return; }
                // A stack of zero or less means the item's whole stack.
                if (stack <= 0) { stack = item.m_stack; }

                int visible = Geometry.VisibleRows();
                int free = Geometry.PackFree(__instance, visible);
                int space = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
                // This overrides the stock answer. For example, 10 free stack spaces plus 2 free
                // cells at a max stack of 50 gives 110, so a stack of 110 or fewer fits.
                __result = space + (free * item.m_shared.m_maxStackSize) >= stack;
            }
            catch (System.Exception e) { Safety.Failed("Inventory.CanAddItem postfix", e); }
        }
    }

    /// <summary>Asks for a reconciliation pass after the local player successfully equips something.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    public static class EquipItemPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance, bool __result)
        {
            try
            {
                // Only successful equips by the local player are followed.
                if (!Geometry.Installed || !__result) { return; }
                if (!ReferenceEquals(__instance, Player.m_localPlayer)) { return; }
                Reconcile.Request();
            }
            catch (System.Exception e) { Safety.Failed("Humanoid.EquipItem postfix", e); }
        }
    }

    /// <summary>Asks for a reconciliation pass after the local player takes something off.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    public static class UnequipItemPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance)
        {
            try
            {
                if (!Geometry.Installed) { return; }
                if (!ReferenceEquals(__instance, Player.m_localPlayer)) { return; }
                Reconcile.Request();
            }
            catch (System.Exception e) { Safety.Failed("Humanoid.UnequipItem postfix", e); }
        }
    }

    /// <summary>Asks for a reconciliation pass whenever the local player's inventory changes.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
    public static class OnInventoryChangedPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            try
            {
                if (!Geometry.Installed) { return; }
                if (!ReferenceEquals(__instance, Player.m_localPlayer)) { return; }
                Reconcile.Request();
            }
            catch (System.Exception e) { Safety.Failed("Player.OnInventoryChanged postfix", e); }
        }
    }

    /// <summary>
    /// Leaving a session forgets the remembered row geometry and resets the gear panel, so nothing carries
    /// over into the next one.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    public static class ZNetOnDestroyPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                // No Installed check here; the remembered state is always cleared when the session
                // ends.
                Geometry.Forget();
                GearPanel.Forget();
            }
            catch (System.Exception e) { Safety.Failed("ZNet.OnDestroy postfix", e); }
        }
    }
}
