/*
 * Plays each of the plugin's jobs through the example's World and checks the inventory, the
 * window, the log and the config afterwards. Each test feeds Run one or more command lines, each
 * one frame, and uses the text it returns. At the default size the grid is 8 wide, with pack rows
 * 0 to 3 and gear rows 4 to 6. A gear slot is numbered (y − 4) × 8 + x, so (1,5) is slot 9, Weapon
 * 1. J1 and J14 restart the plugin or the whole world inside one process and rely on World.Plugin
 * being static.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BRATAVIK.Byrding;
using BRATAVIK.Shared;
using Example;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Byrding.Tests
{
    /// One test for each job of shared/JOBS.md, played through the example.
    public class JobTests : WorldTest
    {
        [Fact]
        public void J1_LoadBindsEverySettingAppliesEveryPatchAndReadsEditsAtTheNextStart()
        {
            // Loading must have logged its version line under the source name Byrding.
            Assert.Contains("[Info   :Byrding] Byrding 0.3.0 loaded.", File.ReadAllText(ManualLogSource.LogPath));
            string path = Path.Combine("BepInEx", "config", "bratavik.valheim.byrding.cfg");
            string cfg = File.ReadAllText(path);
            // Each setting name must begin a line and be followed by " = ". The leading newline
            // stops a key from matching inside a description or inside another key.
            foreach (var key in new[] { "Enabled", "OpenWithInventory", "SlotSilhouettes", "PanelOffsetX", "PanelOffsetY", "HotkeysWorkWithInventoryOpen" }
                .Concat(Enumerable.Range(1, 6).Select(i => "WeaponSlot" + i)))
                Assert.Contains("\n" + key + " = ", cfg);
            Assert.Contains("## Nudge the gear panel vertically, in UI units. Positive moves it up.", cfg);
            Assert.True(Access.Ready);
            // Counts the plugin's classes marked with HarmonyPatch and expects exactly as many
            // patched methods owned by its GUID, one method for each patch class.
            int patches = typeof(ByrdingPlugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false));
            int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(ByrdingPlugin.PluginGuid));
            Assert.Equal(patches, Patched());

            // Edits the cfg file on disk as a player would between two starts, so the next load
            // must read 12.5 rather than keep the old value.
            File.WriteAllText(path, cfg.Replace("PanelOffsetY = 0", "PanelOffsetY = 12.5"));
            // Destroying the plugin's GameObject and clearing World.Plugin lets LoadPlugin build a
            // fresh plugin, as a restart would.
            UnityEngine.Object.Destroy(World.Plugin.gameObject);
            World.Plugin = null;
            World.LoadPlugin();
            Assert.Equal(12.5f, ByrdingPlugin.PanelOffsetY.Value);
            // Resets the value so the moved panel does not carry into later tests in the same
            // process.
            ByrdingPlugin.PanelOffsetY.Value = 0f;
            // After the reload there must be the same number of patched methods as before the
            // restart.
            Assert.Equal(patches, Patched());
        }

        [Fact]
        public void J2_TheGearRowsSitBelowTheVisibleRowsAndCarryTheirItemsAlong()
        {
            // At the default size the grid has 7 rows: the 4 pack rows plus 3 gear rows starting
            // at row 4.
            Assert.Equal(7, Inv.GetHeight());
            // The helmet spawns at (0,0), and wearing it moves it to the helmet slot at (0,4).
            Run("spawn BronzeHelmet", "use 0 0");
            var helmet = At(0, 4);
            // With 6 visible rows the gear rows start at row 6, so the height is 9 and the helmet
            // moves with them to (0,6).
            Run("rows 6");
            Assert.Equal(9, Inv.GetHeight());
            Assert.Same(helmet, At(0, 6));
            // Asking for 12 gives 12 rows in all, with the helmet on row 9, so the visible rows
            // stop at 9 here.
            Run("rows 12");
            Assert.Equal(12, Inv.GetHeight());
            Assert.Same(helmet, At(0, 9));
            // With the pack full, a bag item in a row that turns into gear cells still keeps a cell of its own.
            Run("spawn Wood 3600", "rows 8");
            Assert.Same(helmet, At(0, 8));
            Assert.All(Inv.GetAllItems(), i => Assert.Same(i, At(i.m_gridPos.x, i.m_gridPos.y)));
        }

        [Fact]
        public void J3_PickupsStayInTheVisibleRowsAndAFullPackRefuses()
        {
            // 1600 Wood makes 32 stacks of 50, which fill the 4 × 8 pack while the worn helmet
            // sits at (0,4).
            Run("spawn BronzeHelmet", "use 0 0", "spawn Wood 1600");
            Assert.All(Inv.GetAllItems().Where(i => i.m_shared.m_name == "Wood"), i => Assert.True(i.m_gridPos.y < 4));
            // The empty gear cells do not count: the pack reports no empty slot and 100 percent
            // used, and FindEmptySlot gives x = -1.
            Assert.Equal(0, Inv.GetEmptySlots());
            Assert.False(Inv.HaveEmptySlot());
            Assert.Equal(100f, Inv.SlotsUsedPercentage());
            Assert.Equal(-1, Inv.FindEmptySlot().x);
            Assert.Equal(7, Inv.GetHeight());
            // A pickup is refused rather than placed in a gear row.
            Assert.Contains("no room for IronHelmet", Run("spawn IronHelmet"));
        }

        [Fact]
        public void J4_WornGearMovesIntoItsSlotAndWhatComesOffMovesOut()
        {
            // Bronze spawns at (0,0) and iron at (1,0), and wearing bronze moves it to (0,4).
            Run("spawn BronzeHelmet", "spawn IronHelmet", "use 0 0");
            var bronze = At(0, 4);
            Assert.Equal("BronzeHelmet", bronze.m_shared.m_name);
            Assert.True(Worn(0, 4));

            // Wearing iron swaps it into the slot and sends bronze back to a pack row.
            Run("use 1 0");
            Assert.Equal("IronHelmet", At(0, 4).m_shared.m_name);
            Assert.True(Worn(0, 4));
            Assert.True(bronze.m_gridPos.y < 4);

            Run("use 0 4");
            Assert.Null(At(0, 4));
            Assert.Equal(2, Inv.GetAllItems().Count(i => i.m_gridPos.y < 4));
        }

        [Fact]
        public void J5_DraggingIntoAGearSlotWearsItAndOutTakesItOff()
        {
            // Bronze lands at (0,0), iron at (1,0) and the arrows at (2,0). Arrows dropped on the
            // helmet slot are refused.
            Run("spawn BronzeHelmet", "spawn IronHelmet", "spawn WoodArrow", "open");
            Assert.Contains("the drop on (0, 4) was refused", Run("drag 2 0 0 4"));
            Assert.Null(At(0, 4));

            Run("drag 0 0 0 4");
            Assert.True(Worn(0, 4));
            Run("drag 0 4 0 0");
            Assert.False(Worn(0, 0));
            Assert.Null(At(0, 4));

            var iron = At(1, 0);
            // Bronze goes to the slot and is then dropped on iron. The two swap, so iron is worn
            // in the slot and bronze lies unworn at (1,0).
            Run("drag 0 0 0 4", "drag 0 4 1 0");
            Assert.Same(iron, At(0, 4));
            Assert.True(Worn(0, 4));
            Assert.False(Worn(1, 0));
        }

        [Fact]
        public void J6_ThePanelSeatsEighteenCaptionedCellsWithSilhouettesBesideThePlayerPanel()
        {
            // The sword spawns at (0,0) and is dragged to (2,5). The empty line plays one more
            // frame afterwards.
            Run("spawn BronzeSword", "open", "drag 0 0 2 5", "");
            var panel = (RectTransform)World.Gui.m_player.Find("ByrdingGearPanel");
            var elements = Access.GridElements(World.Gui.m_playerGrid);
            Image Glyph(int x, int y) => elements[y * 8 + x].transform.Find("ByrdingSlotGlyph")?.GetComponent<Image>();

            // Of the 3 × 8 = 24 gear cells, 18 are seated in the panel, and the 6 elements after
            // them are hidden.
            Assert.Equal(18, panel.GetComponentsInChildren<InventoryElement>(false).Length);
            Assert.Equal(6, elements.Skip(4 * 8 + 18).Count(e => !e.gameObject.activeSelf));
            var captions = panel.GetComponentsInChildren<TMP_Text>(false).Where(t => t.name.StartsWith("ByrdingCaption")).ToList();
            Assert.Equal(new[] { "Gear", "Weapons", "Ammo", "Food" }, captions.Select(t => t.text));
            Assert.All(captions, t => Assert.Equal(Theme.Brass.r, t.color.r));
            Assert.Equal(3, Enumerable.Range(0, panel.childCount).Count(i => panel.GetChild(i).name == "ByrdingDivider"));
            Assert.Equal("woodpanel", panel.Find("ByrdingBackdrop").GetComponent<Image>().sprite.name);
            // Cell (3,5) is slot (5 − 4) × 8 + 3 = 11, which is Weapon 3 since Weapon 1 is slot 9,
            // so its binding label reads "3".
            Assert.Equal("3", elements[5 * 8 + 3].transform.Find("binding").GetComponent<TMP_Text>().text);

            // Each silhouette's alpha must match, pixel by pixel, a 64 × 64 render of its glyph in
            // brass: helmet at (0,4), weapon at (1,5) and ammo at (7,5).
            foreach (var (x, y, glyph) in new[] { (0, 4, SlotGlyph.Helmet), (1, 5, SlotGlyph.Weapon), (7, 5, SlotGlyph.Ammo) })
            {
                var rgba = new float[64 * 64 * 4];
                SlotArt.Render(64, glyph, Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, rgba);
                var texture = Glyph(x, y).sprite.texture;
                Assert.Equal(Enumerable.Range(0, 64 * 64).Select(i => rgba[i * 4 + 3]), Enumerable.Range(0, 64 * 64).Select(i => texture.GetPixel(i % 64, i / 64).a));
            }
            // (2,5) holds the sword, so its silhouette is hidden.
            Assert.False(Glyph(2, 5).gameObject.activeSelf);
            var helmet = Glyph(0, 4).sprite;
            // A further frame must keep the same helmet sprite rather than render a new one.
            Run("");
            Assert.Same(helmet, Glyph(0, 4).sprite);

            float left = panel.anchoredPosition.x;
            // Changing PanelOffsetX while playing moves the panel by exactly 40 units, checked to
            // 3 decimal places.
            Run("set Display PanelOffsetX 40");
            Assert.Equal(left + 40f, panel.anchoredPosition.x, 3);
            // Turning silhouettes off hides the glyph of the empty helmet slot too.
            Run("set Display SlotSilhouettes false");
            Assert.False(Glyph(0, 4).gameObject.activeSelf);
        }

        [Fact]
        public void J7_TheGearButtonOpensAndClosesThePanel()
        {
            // With OpenWithInventory off, opening the inventory leaves the panel closed, and each
            // click on Gear then flips it.
            Run("set General OpenWithInventory false", "open");
            Assert.Contains("panel: closed", Run("byrding_status"));
            Assert.False(World.Gui.m_player.Find("ByrdingGearPanel").gameObject.activeSelf);
            Run("gear");
            Assert.Contains("panel: open", Run("byrding_status"));
            Assert.True(World.Gui.m_player.Find("ByrdingGearPanel").gameObject.activeSelf);
            Run("gear");
            Assert.Contains("panel: closed", Run("byrding_status"));
        }

        [Fact]
        public void J8_ShiftNumberDrawsOrSheathesTheWeaponInItsSlotInsteadOfTheHotbar()
        {
            // The sword starts at (0,0) and the helmet at (1,0). The sword goes to (2,5), which is
            // slot 10, Weapon 2, and the window is then closed.
            Run("spawn BronzeSword", "spawn BronzeHelmet", "open", "drag 0 0 2 5", "close");
            // Shift+2 draws the sword in Weapon 2, while the helmet in the second cell of the
            // first row stays unworn.
            Run("press LeftShift+Alpha2");
            Assert.True(Worn(2, 5));
            Assert.False(Worn(1, 0));
            Run("press LeftShift+Alpha2");
            Assert.False(Worn(2, 5));

            // Weapon 1 is empty, so Shift+1 leaves nothing worn.
            Run("press LeftShift+Alpha1");
            Assert.DoesNotContain(Inv.GetAllItems(), Player.IsItemEquiped);
        }

        [Fact]
        public void J9_SwitchingOffEmptiesTheSlotsAndSwitchingOnBringsTheGearBack()
        {
            // The helmet at (0,0) is worn into (0,4), and the meat at (1,0) is dragged to (6,4).
            Run("spawn BronzeHelmet", "spawn CookedMeat 3", "open", "use 0 0", "drag 1 0 6 4", "");
            Assert.NotNull(World.Gui.m_player.Find("ByrdingGearButton"));

            // Switching off shrinks the grid to 4 rows and moves every item into the pack. The
            // helmet stays worn, and the panel and the Gear button are removed.
            Run("set General Enabled false");
            Assert.Equal(4, Inv.GetHeight());
            Assert.All(Inv.GetAllItems(), i => Assert.True(i.m_gridPos.y < 4));
            Assert.True(Player.IsItemEquiped(Inv.GetAllItems().Single(i => i.m_shared.m_name == "BronzeHelmet")));
            Assert.Null(World.Gui.m_player.Find("ByrdingGearPanel"));
            Assert.Null(World.Gui.m_player.Find("ByrdingGearButton"));

            // Switching on, plus one frame, restores 7 rows and puts the helmet back at (0,4),
            // still worn. The panel and the button are rebuilt.
            Run("set General Enabled true", "");
            Assert.Equal(7, Inv.GetHeight());
            Assert.True(Worn(0, 4));
            Assert.NotNull(World.Gui.m_player.Find("ByrdingGearPanel"));
            Assert.NotNull(World.Gui.m_player.Find("ByrdingGearButton"));
        }

        [Fact]
        public void J10_DeathCountsTheSlotItemsAndTakeAllWearsThemAgain()
        {
            Run("spawn BronzeHelmet", "spawn BronzeChest", "use 0 0", "use 1 0");
            // The count of 2 is read from what was logged while the die line ran.
            Assert.Contains("Byrding: 2 gear items went to the grave in their own slots.", Logged(() => Run("die")));
            Assert.Empty(Inv.GetAllItems());
            // takeall moves the grave's items back and re-equips both, each in its own slot.
            Assert.Contains("Byrding: re-equipped 2 items.", Logged(() => Run("takeall")));
            Assert.True(Worn(0, 4));
            Assert.True(Worn(1, 4));
        }

        [Fact]
        public void J11_UnpackTakesOffAndMovesTheSlotsIntoThePackAsFarAsItFits()
        {
            // The helmet is worn at (0,4) and the sword dragged to (1,5). 1550 Wood then makes 31
            // stacks, which leaves one pack cell free.
            Run("spawn BronzeHelmet", "spawn BronzeSword", "open", "use 0 0", "drag 1 0 1 5", "spawn Wood 1550");
            // Only one of the two fits. The helmet lands in the last free cell, (7,3), taken off,
            // and the sword stays at (1,5).
            Assert.Contains("Byrding: moved 1 item(s), but 1 could not fit.", Run("byrding_unpack"));
            Assert.Equal("BronzeHelmet", Inv.GetItemAt(7, 3).m_shared.m_name);
            Assert.False(Worn(7, 3));
            Assert.NotNull(At(1, 5));

            Player.m_localPlayer = null;
            Assert.Contains("Byrding: no local player. Load into a world first.", Run("byrding_unpack"));
        }

        [Fact]
        public void J12_StatusListsSizesPanelSlotsAndItemTypes()
        {
            // The sword goes to (1,5), which is Weapon 1, and Shift+1 wears it, so the Wood at
            // (1,0) is the only pack item.
            Run("spawn BronzeSword", "spawn Wood", "open", "drag 0 0 1 5", "press LeftShift+Alpha1");
            string status = Run("byrding_status");
            // Slot numbers run from the first gear row: 0 is (0,4), 9 is (1,5) and 17 is (1,6).
            // Carriage returns are stripped so that line ends compare the same on any platform.
            Assert.Contains("Byrding 0.3.0\n  game fields bound: True\n  inventory: 8 wide, 4 visible rows, 7 actual, gear rows at 4-6\n" +
                "  pack: 1/32 used\n  panel: open\n  0 Helmet   (0,4)  -\n", status.Replace("\r", ""));
            Assert.Contains("  9 Weapon 1 (1,5)  BronzeSword (worn)  [Alpha1 + LeftShift]", status);
            Assert.Contains("  17 Ammo 3   (1,6)  -", status);
            // The counts by type follow World's item table: two helmets, one of each other armour
            // type and one ammo.
            Assert.Contains("  items in ObjectDB: Helmet=2 Chest=1 Legs=1 Shoulder=1 Utility=1 Trinket=1 Ammo=1 AmmoNonEquipable=0", status);
        }

        [Fact]
        public void J13_DumpUiWritesTheWindowToTheLogOrAsksForTheInventory()
        {
            // Both the console reply and the log are checked. The log names the armour readout's
            // path and marks the armour and weight elements.
            string log = Logged(() => Assert.Contains("hierarchy written to the log", Run("byrding_dumpui")));
            Assert.Contains("armor readout : InventoryGui/Player/Armor/ac_text", log);
            Assert.Contains("ac_text  pos=", log);
            Assert.Contains("<-- ARMOR", log);
            Assert.Contains("<-- WEIGHT", log);

            InventoryGui.instance = null;
            Assert.Contains("Open your inventory once, then try again.", Run("byrding_dumpui"));
        }

        [Fact]
        public void J14_LeavingTheWorldOrANewWindowForgetsRowsAndPanelState()
        {
            Run("rows 6", "open");
            Image Glyph(InventoryGui gui) => gui.m_player.Find("ByrdingGearPanel").GetComponentsInChildren<Image>(false).First(i => i.name == "ByrdingSlotGlyph");
            var sprite = Glyph(World.Gui).sprite;
            Run("gear");
            Assert.Contains("panel: closed", Run("byrding_status"));

            // A second window, once shown and given the inventory, has its own panel: it starts
            // open and renders new silhouette sprites.
            var window = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
            window.Show();
            window.m_playerGrid.UpdateInventory(Inv);
            Assert.Contains("panel: open", Run("byrding_status"));
            Assert.NotSame(sprite, Glyph(window).sprite);
            UnityEngine.Object.Destroy(window.gameObject);

            Run("quit");
            World next = null;
            // The new World keeps the static plugin. Building it and playing one frame must log no
            // change of visible rows, so the 6 rows from the first world are not carried over.
            string log = Logged(() => { next = new World(); next.Run(""); });
            next.Quit();
            Assert.DoesNotContain("visible inventory rows changed", log);
        }
    }
}
