/*
 * Registers three console commands the first time the game's terminal initializes, using a Harmony
 * postfix on Terminal.InitTerminal. byrding_unpack passes the local player to Reconcile.UnpackAll,
 * then counts what is still in the 18 gear slots and tells the player whether everything fit back
 * into the pack. byrding_status prints the inventory layout, the contents and hotkey of each gear
 * slot, and how many items of each gear type are loaded. byrding_dumpui writes the inventory
 * window's transform tree to the BepInEx log. Each command body catches its own exceptions,
 * reports them through Safety.Failed and prints a short console message, so a failure never
 * escapes into the terminal.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Byrding
{
    /// <summary>
    /// Console commands.
    ///
    /// Only one of these is important: <b>byrding_unpack</b>.
    ///
    /// Without it, the next time you log in after removing the mod the game
    /// shrinks your inventory and drops anything in the gear rows at your feet.
    ///
    /// So before you remove the mod:  byrding_unpack
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    public static class Commands
    {
        /// <summary>
        /// Set to true before Register runs, so later InitTerminal calls skip registration. Because
        /// it is never reset, a Register call that throws partway is not retried either.
        /// </summary>
        private static bool _registered;

        [HarmonyPostfix]
        public static void Postfix()
        {
            // An exception from registration is logged through Safety.Failed instead of
            // propagating into the game's terminal setup.
            try
            {
                if (_registered) { return; }
                _registered = true;
                Register();
            }
            catch (Exception e)
            {
                Safety.Failed("Terminal.InitTerminal command registration", e);
            }
        }

        /// <summary>
        /// Returns Player.m_localPlayer and prints a hint when there is none, so callers only need
        /// a null check before stopping. A null context prints nothing.
        /// </summary>
        private static Player LocalPlayer(Terminal context)
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                context?.AddString("Byrding: no local player. Load into a world first.");
            }
            return p;
        }

        private static void Register()
        {
            new Terminal.ConsoleCommand("byrding_unpack",
                "byrding_unpack - empty every gear slot back into your pack. Run this " +
                "before uninstalling Byrding: without it, the next time you log in the " +
                "game shrinks your inventory and drops anything in the gear rows at your feet.",
                args =>
                {
                    try
                    {
                        var p = LocalPlayer(args.Context);
                        if (p == null) { return; }

                        // A negative return from UnpackAll signals failure and is reported on its
                        // own, with no slot check. Otherwise the value is the number of items
                        // moved.
                        var moved = Reconcile.UnpackAll(p, true);
                        if (moved < 0)
                        {
                            args.Context?.AddString("Byrding: could not unpack. Check the log.");
                            return;
                        }

                        // What is left is what did not fit.
                        var stuck = OccupiedSlots(p);
                        // Any non-zero count means a gear slot still holds an item. For example,
                        // moved 5 and stuck 2 prints a message asking the player to free pack
                        // slots and run the command again.
                        if (stuck > 0)
                        {
                            args.Context?.AddString(
                                "Byrding: moved " + moved + " item(s), but " + stuck +
                                " could not fit. Free some pack slots and run it again.");
                        }
                        else
                        {
                            args.Context?.AddString(
                                "Byrding: moved " + moved + " item(s) back into your pack " +
                                "and took them off. The gear slots are empty and it is safe " +
                                "to uninstall.");
                        }
                    }
                    catch (Exception e)
                    {
                        Safety.Failed("byrding_unpack", e);
                        args.Context?.AddString("Byrding: byrding_unpack failed. Check the log.");
                    }
                });

            new Terminal.ConsoleCommand("byrding_status",
                "byrding_status - what Byrding thinks your inventory looks like, what is " +
                "in each slot, and which slot types this game build actually has items for.",
                args =>
                {
                    try { Status(args.Context); }
                    catch (Exception e)
                    {
                        Safety.Failed("byrding_status", e);
                        args.Context?.AddString("Byrding: byrding_status failed. Check the log.");
                    }
                });

            new Terminal.ConsoleCommand("byrding_dumpui",
                "byrding_dumpui - print the inventory window's object hierarchy to the " +
                "log. Only useful for working out where the Gear button should go when " +
                "another mod has rearranged the panel.",
                args =>
                {
                    try { DumpUi(args.Context); }
                    catch (Exception e)
                    {
                        Safety.Failed("byrding_dumpui", e);
                        args.Context?.AddString("Byrding: byrding_dumpui failed. Check the log.");
                    }
                });
        }

        /// <summary>
        /// Counts occupied gear cells by probing each of the 18 slot positions. It counts cells,
        /// not stack sizes, so a stack of 20 counts as 1.
        /// </summary>
        private static int OccupiedSlots(Player player)
        {
            var inv = player.GetInventory();
            // Gear slots sit below the visible rows, so every position has to be derived from the
            // current visible row count and the inventory width.
            int rows = Geometry.VisibleRows(player);
            int w = inv.GetWidth();
            int n = 0;
            for (int i = 0; i < 18; i++)
            {
                var pos = Geometry.SlotPos(i, rows, w);
                if (inv.GetItemAt(pos.x, pos.y) != null) { n++; }
            }
            return n;
        }

        private static void Status(Terminal context)
        {
            var p = LocalPlayer(context);
            if (p == null) { return; }

            var inv = p.GetInventory();
            int rows = Geometry.VisibleRows(p);
            int w = inv.GetWidth();

            // Appends [INACTIVE] when Geometry.Active is false.
            context?.AddString(ByrdingPlugin.PluginName + " " + ByrdingPlugin.PluginVersion +
                (Geometry.Active ? "" : "  [INACTIVE]"));
            context?.AddString("  game fields bound: " + Access.Ready);
            // Gear rows are reported as three rows starting right after the visible ones. With 4
            // visible rows, this prints "gear rows at 4-6".
            context?.AddString("  inventory: " + w + " wide, " + rows + " visible rows, " +
                inv.GetHeight() + " actual, gear rows at " + rows + "-" + (rows + 3 - 1));
            context?.AddString("  pack: " + Geometry.PackUsed(inv, rows) + "/" +
                Geometry.PackCapacity(inv, rows) + " used");
            context?.AddString("  panel: " + (GearPanel.IsOpen ? "open" : "closed"));

            for (int i = 0; i < 18; i++)
            {
                var pos = Geometry.SlotPos(i, rows, w);
                var item = inv.GetItemAt(pos.x, pos.y);
                // Empty slots show "-". Occupied slots show the localized name, then " xN" only
                // for stacks above 1, then " (worn)" when the player has the item equipped.
                string name = item == null
                    ? "-"
                    : Localization.instance.Localize(item.m_shared.m_name) +
                      (item.m_stack > 1 ? " x" + item.m_stack : "") +
                      (p.IsItemEquiped(item) ? " (worn)" : "");

                string key = "";
                // Slots.All is indexed by the same 0-17 slot number that SlotPos uses.
                int keyIndex = Slots.All[i].QuickIndex;
                // A key label is shown only when QuickIndex is non-negative, falls inside
                // WeaponHotkeys and points at a non-null entry. These checks keep a missing or
                // shorter hotkey array from throwing.
                if (keyIndex >= 0 && ByrdingPlugin.WeaponHotkeys != null &&
                    keyIndex < ByrdingPlugin.WeaponHotkeys.Length &&
                    ByrdingPlugin.WeaponHotkeys[keyIndex] != null)
                {
                    key = "  [" + ByrdingPlugin.WeaponHotkeys[keyIndex].Value + "]";
                }

                // PadRight(8) lines up slot names of up to eight characters. An example line is "
                // 3 Name     (x,y)  item  [key]".
                context?.AddString("  " + i + " " + Slots.All[i].Name.PadRight(8) +
                    " (" + pos.x + "," + pos.y + ")  " + name + key);
            }

            ReportItemTypes(context);
        }

        /// <summary>
        /// How many items of each gear slot type this build has loaded.
        /// A zero here is normal and not a bug: it just means the game has
        /// no item of that type loaded.
        /// </summary>
        private static void ReportItemTypes(Terminal context)
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                context?.AddString("  (ObjectDB not loaded, cannot count item types)");
                return;
            }

            // Tallies every ObjectDB prefab by item type. Null prefabs and prefabs without
            // ItemDrop or shared data are skipped.
            var counts = new Dictionary<ItemDrop.ItemData.ItemType, int>();
            foreach (var go in db.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop?.m_itemData?.m_shared == null) { continue; }
                var t = drop.m_itemData.m_shared.m_itemType;
                // TryGetValue leaves c at 0 the first time a type is seen, so the first item of a
                // type stores 1.
                counts.TryGetValue(t, out int c);
                counts[t] = c + 1;
            }

            var sb = new StringBuilder("  items in ObjectDB:");
            // Only these eight gear-related types are printed, in this order. Any type that was
            // not seen prints 0.
            foreach (var t in new[] {
                ItemDrop.ItemData.ItemType.Helmet,
                ItemDrop.ItemData.ItemType.Chest,
                ItemDrop.ItemData.ItemType.Legs,
                ItemDrop.ItemData.ItemType.Shoulder,
                ItemDrop.ItemData.ItemType.Utility,
                ItemDrop.ItemData.ItemType.Trinket,
                ItemDrop.ItemData.ItemType.Ammo,
                ItemDrop.ItemData.ItemType.AmmoNonEquipable,
            })
            {
                counts.TryGetValue(t, out int c);
                sb.Append(' ').Append(t).Append('=').Append(c);
            }
            context?.AddString(sb.ToString());
        }

        private static void DumpUi(Terminal context)
        {
            var gui = InventoryGui.instance;
            // The dump starts from the inventory GUI's m_player transform, so both the GUI and
            // that transform must exist.
            if (gui == null || gui.m_player == null)
            {
                context?.AddString("Byrding: the inventory UI does not exist yet. " +
                    "Open your inventory once, then try again.");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("Byrding UI dump - inventory window hierarchy");
            // The full paths of the armor and weight readouts are printed first, so they can be
            // found in the tree below.
            sb.AppendLine("  armor readout : " + Path(gui.m_armor?.transform));
            sb.AppendLine("  weight readout: " + Path(gui.m_weight?.transform));
            sb.AppendLine();
            Walk(sb, gui.m_player, 0, gui);

            // The whole dump goes to the log, and the console only gets a pointer to it.
            ByrdingPlugin.Log?.LogInfo(sb.ToString());
            context?.AddString("Byrding: hierarchy written to the log " +
                "(BepInEx/LogOutput.log). It is long; the console will not hold it.");
        }

        /// <summary>
        /// Recursive depth-first print of the transform tree, indented two spaces per level.
        /// RectTransforms add anchored position, rect size and anchor range. Layout group type, an
        /// Image component, and the armor and weight readouts are also tagged.
        /// </summary>
        private static void Walk(StringBuilder sb, Transform t, int depth, InventoryGui gui)
        {
            // Depth starts at 0 and stops past 4, so the root and four levels of descendants are
            // printed, five levels in all.
            if (depth > 4) { return; }
            var rt = t as RectTransform;

            sb.Append(' ', depth * 2).Append(t.name);
            if (rt != null)
            {
                sb.Append("  pos=").Append(rt.anchoredPosition)
                  .Append(" size=").Append(rt.rect.size)
                  .Append(" anchor=").Append(rt.anchorMin).Append("..").Append(rt.anchorMax);
            }

            var lg = t.GetComponent<UnityEngine.UI.LayoutGroup>();
            if (lg != null) { sb.Append("  [").Append(lg.GetType().Name).Append(']'); }
            if (t.GetComponent<UnityEngine.UI.Image>() != null) { sb.Append("  [Image]"); }
            if (gui.m_armor != null && t == gui.m_armor.transform) { sb.Append("   <-- ARMOR"); }
            if (gui.m_weight != null && t == gui.m_weight.transform) { sb.Append("   <-- WEIGHT"); }

            sb.AppendLine();
            // Children are visited in sibling order, each one level deeper.
            for (int i = 0; i < t.childCount; i++) { Walk(sb, t.GetChild(i), depth + 1, gui); }
        }

        /// <summary>
        /// Builds "Root/.../Parent/Name" by prepending each ancestor's name in turn. A null
        /// transform gives "(none)".
        /// </summary>
        private static string Path(Transform t)
        {
            if (t == null) { return "(none)"; }
            var sb = new StringBuilder(t.name);
            for (var p = t.parent; p != null; p = p.parent) { sb.Insert(0, p.name + "/"); }
            return sb.ToString();
        }
    }
}
