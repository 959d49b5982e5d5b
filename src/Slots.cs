namespace BRATAVIK.Byrding;

using System;
using ItemType = ItemDrop.ItemData.ItemType;

/// The shapes SlotArt draws, one per kind of slot.
public enum SlotGlyph { Helmet, Chest, Legs, Cape, Utility, Trinket, Food, Weapon, Ammo }

/// What a slot is for. Only Gear slots hold worn items alone.
internal enum Role { Gear, Food, Weapon, Ammo }

internal sealed class Slot
{
   public Slot(string name, Role role, SlotGlyph glyph, int quickIndex, params ItemType[] holds)
   {
      Name = name; Role = role; Glyph = glyph; QuickIndex = quickIndex; Holds = holds;
   }

   public string Name { get; }
   public Role Role { get; }
   public SlotGlyph Glyph { get; }
   /// Index into the WeaponSlot hotkeys, -1 where the slot has none.
   public int QuickIndex { get; }
   public ItemType[] Holds { get; }
}

/// The eighteen slots, numbered as Geometry places them: 0-5 gear, 6-8 food, 9-14 weapons, 15-17 ammo.
internal static class Slots
{
   private static readonly ItemType[] HandHeld =
   {
      ItemType.OneHandedWeapon, ItemType.TwoHandedWeapon, ItemType.TwoHandedWeaponLeft,
      ItemType.Bow, ItemType.Shield, ItemType.Torch, ItemType.Tool,
   };

   public static readonly Slot[] All =
   {
      new Slot("Helmet", Role.Gear, SlotGlyph.Helmet, -1, ItemType.Helmet),
      new Slot("Chest", Role.Gear, SlotGlyph.Chest, -1, ItemType.Chest),
      new Slot("Legs", Role.Gear, SlotGlyph.Legs, -1, ItemType.Legs),
      new Slot("Cape", Role.Gear, SlotGlyph.Cape, -1, ItemType.Shoulder),
      new Slot("Utility", Role.Gear, SlotGlyph.Utility, -1, ItemType.Utility),
      new Slot("Trinket", Role.Gear, SlotGlyph.Trinket, -1, ItemType.Trinket),
      new Slot("Food 1", Role.Food, SlotGlyph.Food, -1, ItemType.Consumable),
      new Slot("Food 2", Role.Food, SlotGlyph.Food, -1, ItemType.Consumable),
      new Slot("Food 3", Role.Food, SlotGlyph.Food, -1, ItemType.Consumable),
      new Slot("Weapon 1", Role.Weapon, SlotGlyph.Weapon, 0, HandHeld),
      new Slot("Weapon 2", Role.Weapon, SlotGlyph.Weapon, 1, HandHeld),
      new Slot("Weapon 3", Role.Weapon, SlotGlyph.Weapon, 2, HandHeld),
      new Slot("Weapon 4", Role.Weapon, SlotGlyph.Weapon, 3, HandHeld),
      new Slot("Weapon 5", Role.Weapon, SlotGlyph.Weapon, 4, HandHeld),
      new Slot("Weapon 6", Role.Weapon, SlotGlyph.Weapon, 5, HandHeld),
      new Slot("Ammo 1", Role.Ammo, SlotGlyph.Ammo, -1, ItemType.Ammo, ItemType.AmmoNonEquipable),
      new Slot("Ammo 2", Role.Ammo, SlotGlyph.Ammo, -1, ItemType.Ammo, ItemType.AmmoNonEquipable),
      new Slot("Ammo 3", Role.Ammo, SlotGlyph.Ammo, -1, ItemType.Ammo, ItemType.AmmoNonEquipable),
   };

   /// Null outside 0-17.
   public static Slot Get(int index) => index >= 0 && index < All.Length ? All[index] : null;

   public static Role RoleOf(int slot) => All[slot].Role;

   /// The slot whose hotkey is WeaponSlot quick + 1, -1 for none.
   public static int SlotForQuick(int quick) => quick < 0 ? -1 : Array.FindIndex(All, s => s.QuickIndex == quick);

   public static bool Fits(int slot, ItemDrop.ItemData item)
   {
      var s = Get(slot);
      return s != null && item?.m_shared != null && Array.IndexOf(s.Holds, item.m_shared.m_itemType) >= 0;
   }

   /// The first gear slot a worn item fits, -1 for none, so a drawn weapon stays where it is.
   public static int FirstEquipmentSlot(ItemDrop.ItemData item)
   {
      for (int slot = 0; slot < All.Length; slot++)
         if (All[slot].Role == Role.Gear && Fits(slot, item)) return slot;
      return -1;
   }
}
