namespace BRATAVIK.Byrding;

using UnityEngine;

/// Direct handling of the weapon quickslot keys.
///
/// While Byrding owns the gear block, each configured weapon hotkey equips or unequips
/// the weapon held in its slot. Gear cells that hold nothing equippable do nothing.
internal static class Quickslots
{
   /// Called once a frame. Fires each weapon hotkey that is down.
   public static void Poll()
   {
      try
      {
         // When Byrding does not own the gear block, these keys do nothing here and the game keeps
         // its own key handling.
         if (!Geometry.Active) return;
         if (ByrdingPlugin.WeaponHotkeys == null) return;
         if (!Accepting()) return;

         for (int i = 0; i < ByrdingPlugin.WeaponHotkeys.Length; i++)
         {
            var hotkey = ByrdingPlugin.WeaponHotkeys[i];
            if (hotkey == null) continue;
            // The array position is the quickslot number, so entry i always triggers quickslot i.
            // A null entry leaves a gap and does not shift later keys.
            if (hotkey.Value.IsDown()) Trigger(i);
         }
      }
      catch (System.Exception ex)
      {
         Safety.Failed("Quickslots.Poll", ex);
      }
   }

   /// Same conditions under which the player could use quick-select at all.
   private static bool Accepting()
   {
      var local = Player.m_localPlayer;
      if (local == null || local.IsDead() || local.InCutscene()) return false;
      if (local.IsTeleporting()) return false;
      if (Chat.instance != null && Chat.instance.HasFocus()) return false;
      if (Console.IsVisible()) return false;
      // An unbound option (null) keeps the hotkeys live while the inventory is open. Only an
      // explicit false blocks them there.
      if (ByrdingPlugin.HotkeysInInventory != null && !ByrdingPlugin.HotkeysInInventory.Value
          && InventoryGui.IsVisible())
        return false;

      return true;
   }

   /// True when a weapon hotkey on the given hotbar number is pressed with its
   /// modifiers held and its slot holds an equippable item, so that triggering it
   /// belongs to Byrding.
   public static bool ClaimsHotbar(int index)
   {
      if (!Geometry.Active) return false;
      if (ByrdingPlugin.WeaponHotkeys == null) return false;
      if (!Accepting()) return false;

      for (int i = 0; i < ByrdingPlugin.WeaponHotkeys.Length; i++)
      {
         var hotkey = ByrdingPlugin.WeaponHotkeys[i];
         if (hotkey == null) continue;

         var shortcut = hotkey.Value;
         // Only the main key is compared here. Keys outside the number row and numpad map to -1,
         // so they match no hotbar number from 1 to 8.
         if (HotbarNumber(shortcut.MainKey) != index) continue;

         bool modifiersHeld = true;
         foreach (var mod in shortcut.Modifiers)
         {
            if (!Input.GetKey(mod)) { modifiersHeld = false; break; }
         }
         if (!modifiersHeld) continue;

         // A binding on an empty or non-equippable cell does not claim the key, so the game's own
         // hotbar action still runs.
         if (ItemFor(i) != null) return true;
      }

      return false;
   }

   /// 1-8 for the number row or the numpad, -1 otherwise.
   private static int HotbarNumber(KeyCode key)
   {
      // This relies on each row's key codes being consecutive: Alpha3 gives 3 and Keypad8 gives 8.
      // Alpha9 and Alpha0 fall outside the range and give -1.
      if (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha8) return (int)key - (int)KeyCode.Alpha1 + 1;
      if (key >= KeyCode.Keypad1 && key <= KeyCode.Keypad8) return (int)key - (int)KeyCode.Keypad1 + 1;
      return -1;
   }

   /// The equippable item in the slot for quickslot `quick`. Null when there is none,
   /// or when the cell holds something that cannot be equipped.
   private static ItemDrop.ItemData ItemFor(int quick)
   {
      var player = Player.m_localPlayer;
      if (player == null) return null;
      var inv = player.GetInventory();
      if (inv == null) return null;

      int slot = Slots.SlotForQuick(quick);
      if (slot < 0) return null;

      var cell = Geometry.SlotPos(slot);
      var item = inv.GetItemAt(cell.x, cell.y);
      if (item == null) return null;
      if (!item.IsEquipable()) return null;
      return item;
   }

   /// Equips or unequips the item bound to the quickslot, unless an equip action for
   /// it is already queued.
   ///
   /// An empty or non-equippable cell does nothing.
   public static void Trigger(int quick)
   {
      try
      {
         var player = Player.m_localPlayer;
         if (player == null) return;
         var inv = player.GetInventory();
         if (inv == null) return;

         var item = ItemFor(quick);
         if (item == null) return;
         // A second press while the first equip is still queued would act on the item again, so it
         // is ignored.
         if (player.IsEquipActionQueued(item)) return;

         player.UseItem(inv, item, fromInventoryGui: true);
      }
      catch (System.Exception ex)
      {
         Safety.Failed("Quickslots.Trigger", ex);
      }
   }
}
