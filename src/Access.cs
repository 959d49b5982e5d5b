namespace BRATAVIK.Byrding;

using System;
using System.Collections.Generic;
using HarmonyLib;

/// The game's private members that Byrding reads and writes, bound by name through Harmony.
///
/// A member that cannot be found is reported once and left null, and every caller either checks
/// for null or waits for Ready.
internal static class Access
{
   public static AccessTools.FieldRef<Inventory, int> InventoryHeight;
   public static AccessTools.FieldRef<InventoryGrid, Inventory> GridInventory;
   public static AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements;
   public static AccessTools.FieldRef<Player, bool> PlayerIsLoading;

   /// True once the members used without a null check are bound.
   public static bool Ready => GridInventory != null && GridElements != null;

   /// Binds afresh each time, so a new inventory window is always read through its own members.
   public static void Bind()
   {
      InventoryHeight = Field<Inventory, int>("m_height");
      GridInventory = Field<InventoryGrid, Inventory>("m_inventory");
      GridElements = Field<InventoryGrid, List<InventoryElement>>("m_elements");
      PlayerIsLoading = Field<Player, bool>("m_isLoading");
   }

   private static AccessTools.FieldRef<T, F> Field<T, F>(string name) where T : class
   {
      try { return AccessTools.FieldRefAccess<T, F>(name); }
      catch (Exception ex)
      {
         Safety.Failed("Access.Bind " + typeof(T).Name + "." + name, ex);
         return null;
      }
   }
}
