namespace BRATAVIK.Byrding;

using System.Collections.Generic;
using UnityEngine;

/// Puts the loadout cells back in order after anything may have moved items.
///
/// The game does not know about Byrding's cells and lets items land anywhere. This
/// brings a dirty loadout back in order afterwards, in one place:
///
/// 1. an item in a blocked spare cell moves into a free pack cell;
/// 2. an item in a slot it does not fit, or in a gear slot without being worn, moves out;
/// 3. anything still worn joins its slot.
internal static class Reconcile
{
   /// <summary>
   /// Request sets this and Pump clears it, so any number of requests between frames collapse into
   /// one run.
   /// </summary>
   private static bool _dirty;
   /// <summary>
   /// True only inside Run. Pump skips while it is set, so a request raised by the run itself
   /// cannot start a nested run.
   /// </summary>
   private static bool _running;

   /// Called whenever the inventory may have changed. The actual work waits until
   /// the player object exists.
   public static void Request()
   {
      _dirty = true;
   }

   /// Called every frame. Does nothing while the player is still loading.
   public static void Pump()
   {
      if (!_dirty || _running) return;

      var player = Player.m_localPlayer;
      if (player == null) return;
      if (Access.PlayerIsLoading != null && Access.PlayerIsLoading(player)) return;

      // Cleared before the run, so a request raised during it, including one from the change
      // event, schedules one more pass. A pass that moves nothing raises no event, so the loop
      // settles.
      _dirty = false;
      Run(player);
   }

   private static void Run(Player player)
   {
      bool changed = false;

      // This returns before _running is set, and _dirty is already cleared. Without the install
      // there is no retry until the next request.
      if (!Geometry.Installed) return;

      _running = true;
      try
      {
         var inv = player.GetInventory();
         if (inv == null) return;

         if (!Geometry.Active)
         {
            // Off at runtime: anything still sitting in the hidden rows is put back
            // into the pack.
            //
            // Gated on there being something to move, as with every per-frame path
            // here.
            int rows = Geometry.VisibleRows(player);
            if (Geometry.HighestOccupiedHiddenRow(inv, rows) >= 0)
            {
               // Worn items stay worn when Byrding is off; only their cell changes.
               int moved = UnpackAll(player, unequip: false);
               if (moved > 0)
               {
                  ByrdingPlugin.Log?.LogInfo(
                     $"Byrding is switched off, so {moved} item(s) were moved out of the gear slots " +
                     "and back into the pack.");
               }
            }

            Geometry.Ensure(player);
            return;
         }

         Geometry.Ensure(player);

         int visible = Geometry.VisibleRows(player);
         int width = inv.GetWidth();

         // Order matters. Blocked spares and wrong residents leave first, so a worn item's target
         // slot is then empty or holds something that belongs there.
         changed |= ClearBlockedSpares(inv, visible, width);
         changed |= EvictWrongResidents(player, inv, visible, width);
         changed |= HouseEquippedItems(player, inv, visible, width);

         // One change event covers all three steps, and none is raised when nothing moved.
         if (changed) inv.m_onChanged?.Invoke();
      }
      catch (System.Exception ex)
      {
         Safety.Failed("Reconcile.Run", ex);
      }
      finally
      {
         _running = false;
      }
   }

   /// An item that ended up in a blocked spare cell moves into a free pack cell.
   private static bool ClearBlockedSpares(Inventory inv, int visible, int width)
   {
      bool changed = false;

      var items = new List<ItemDrop.ItemData>(inv.GetAllItems());
      for (int i = 0; i < items.Count; i++)
      {
         var item = items[i];
         if (!Geometry.IsBlockedSpare(item.m_gridPos, visible, width)) continue;

         // Searched again for each item because every move fills the cell it found. An x below
         // zero means the pack is full.
         var free = Geometry.FindFreePackCell(inv, visible);
         if (free.x < 0)
         {
            // Keyed by site, so a full pack logs this once per session even though every pass hits
            // it.
            Safety.Warn("Reconcile.spare.full",
               "an item was stranded in a spare gear cell and your pack is full, so it was left " +
               "there. Free a slot and it will come back on its own.");
            continue;
         }

         item.m_gridPos = free;
         changed = true;
      }

      return changed;
   }

   /// Items that do not fit their slot, or that sit in a gear slot without being worn,
   /// move into a free pack cell.
   private static bool EvictWrongResidents(Player player, Inventory inv, int visible, int width)
   {
      bool changed = false;

      // Slots are numbered 0 to 17, the same range UnpackAll walks.
      for (int slot = 0; slot < 18; slot++)
      {
         var cell = Geometry.SlotPos(slot, visible, width);
         var item = inv.GetItemAt(cell.x, cell.y);
         if (item == null) continue;
         // An item with an equip action pending is left alone until that action completes.
         if (player.IsEquipActionQueued(item)) continue;

         bool wrongSlot = !Slots.Fits(slot, item);
         // Gear slots hold only worn items. Other roles may hold unworn items that fit.
         bool unwornInGearSlot = Slots.RoleOf(slot) == Role.Gear && !player.IsItemEquiped(item);
         if (!wrongSlot && !unwornInGearSlot) continue;

         var free = Geometry.FindFreePackCell(inv, visible);
         if (free.x < 0)
         {
            Safety.Warn("Reconcile.evict.full",
               "something came out of a gear slot but your pack is full, so it stayed in the " +
               "slot. It is still yours; free a pack slot and it will move.");
            continue;
         }

         item.m_gridPos = free;
         changed = true;
      }

      return changed;
   }

   /// Everything still worn goes into its slot, unless an equip action for it is
   /// queued.
   private static bool HouseEquippedItems(Player player, Inventory inv, int visible, int width)
   {
      bool changed = false;

      var items = new List<ItemDrop.ItemData>(inv.GetAllItems());
      for (int i = 0; i < items.Count; i++)
      {
         var item = items[i];
         if (!player.IsItemEquiped(item)) continue;
         if (player.IsEquipActionQueued(item)) continue;

         // A worn item with no equipment slot, reported as negative, stays where it is.
         int slot = Slots.FirstEquipmentSlot(item);
         if (slot < 0) continue;

         var target = Geometry.SlotPos(slot, visible, width);
         if (item.m_gridPos.x == target.x && item.m_gridPos.y == target.y) continue;

         var displaced = inv.GetItemAt(target.x, target.y);

         // A straight swap: whatever held the slot takes the item's old cell.
         var from = item.m_gridPos;
         item.m_gridPos = target;
         if (displaced != null) displaced.m_gridPos = from;

         changed = true;
      }

      return changed;
   }

   /// Moves everything in the slots back into the pack, optionally unequipping it
   /// first. Stops when the pack is full.
   ///
   /// Returns the number moved, or -1 when there is no player or inventory or the
   /// attempt failed.
   public static int UnpackAll(Player player, bool unequip)
   {
      // -1 is kept apart from 0, which means the slots were empty or the pack was already full.
      if (player == null) return -1;

      try
      {
         var inv = player.GetInventory();
         if (inv == null) return -1;

         int visible = Geometry.VisibleRows(player);
         int width = inv.GetWidth();
         int moved = 0;

         for (int slot = 0; slot < 18; slot++)
         {
            var cell = Geometry.SlotPos(slot, visible, width);
            var item = inv.GetItemAt(cell.x, cell.y);
            if (item == null) continue;

            var free = Geometry.FindFreePackCell(inv, visible);
            // Break rather than continue: once the pack is full, no later slot can move either.
            if (free.x < 0) break;

            // The item is unequipped before it moves, without equip effects.
            if (unequip && player.IsItemEquiped(item)) player.UnequipItem(item, triggerEquipEffects: false);

            item.m_gridPos = free;
            moved++;
         }

         if (moved > 0) inv.m_onChanged?.Invoke();
         return moved;
      }
      catch (System.Exception ex)
      {
         Safety.Failed("Reconcile.UnpackAll", ex);
         return -1;
      }
   }
}
