/*
 * Drives console-style commands through the shared test world and checks the grid, reconcile,
 * counting, hotkey, drop, slot-art and patch-safety rules, including their refusal and error
 * paths. Each test starts by running commands such as spawn, drag, use or press. It then asserts
 * on item positions, equip state, pack counts or the captured log. Some steps set flags such as
 * chat focus or the action queue by hand and reset them before the next case.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BRATAVIK.Byrding;
using Xunit;

namespace Byrding.Tests
{
    /// The rules the jobs rest on, with their branches and error paths.
    public class RuleTests : WorldTest
    {
        [Fact]
        public void Geometry_NumbersSlotsRowByRowBelowTheVisibleRowsAndBlocksTheSpares()
        {
            // Width 8 with 4 visible rows: slot 9 is row 1, column 1 below the grid, so y = 4 + 1
            // = 5; (1, 6) gives 2 * 8 + 1 = 17, and a cell inside the visible rows maps to -1.
            Assert.Equal("(1, 5)", Geometry.SlotPos(9, 4, 8).ToString());
            Assert.Equal(9, Geometry.SlotAt(new Vector2i(1, 5), 4, 8));
            Assert.Equal(17, Geometry.SlotAt(new Vector2i(1, 6), 4, 8));
            Assert.Equal(-1, Geometry.SlotAt(new Vector2i(7, 3), 4, 8));
            Assert.True(Geometry.IsBlockedSpare(new Vector2i(2, 6), 4, 8));
            Assert.False(Geometry.IsBlockedSpare(new Vector2i(1, 6), 4, 8));
            Assert.False(Geometry.IsBlockedSpare(new Vector2i(7, 3), 4, 8));

            // After both commands the visible row count still reads 4 while the inventory reports
            // 7 rows.
            Run("rows 6", "rows many");
            Assert.Equal(4, Geometry.VisibleRows(Player));
            Assert.Equal(7, Inv.GetHeight());
        }

        [Fact]
        public void Reconcile_ClearsSparesAndMisfitsWaitsForAQueuedEquipAndKeepsAnItemInPlaceWhenThePackIsFull()
        {
            Run("spawn CookedMeat", "spawn BronzeHelmet");
            var meat = At(0, 0);
            var helmet = At(1, 0);
            meat.m_gridPos = new Vector2i(2, 6);
            // Each request is followed by an empty Run, and the position is checked after it.
            Reconcile.Request();
            Run("");
            Assert.True(meat.m_gridPos.y < 4);
            meat.m_gridPos = new Vector2i(1, 5);
            Reconcile.Request();
            Run("");
            Assert.True(meat.m_gridPos.y < 4);

            // While the helmet sits in the action queue it stays in the visible rows; it only
            // moves to (0, 4), the first cell below them, after the queue is cleared and a new
            // request runs.
            Player.m_actionQueue.Add(helmet);
            Player.EquipItem(helmet);
            Run("");
            Assert.True(helmet.m_gridPos.y < 4);
            Player.m_actionQueue.Clear();
            Reconcile.Request();
            Run("");
            Assert.Same(helmet, At(0, 4));

            Assert.Contains("picked up 1550 Wood", Run("spawn Wood 1550"));
            // With the pack filled by wood, the three uses must leave the helmet in place and
            // unequipped, and the full-pack warning must appear exactly once.
            string log = Logged(() => Run("use 0 4", "use 0 4", "use 0 4"));
            Assert.Same(helmet, At(0, 4));
            Assert.False(Player.IsItemEquiped(helmet));
            Assert.Single(Regex.Matches(log, "something came out of a gear slot but your pack is full"));
        }

        [Fact]
        public void PackCounts_CountOnlyTheVisibleCellsAndCanAddItemSumsStackSpaceAndFreeCells()
        {
            Run("spawn BronzeHelmet", "use 0 0", "spawn Wood 1540");
            // The worn helmet frees its grid cell and the wood fills 31 of the 4 x 8 = 32 visible
            // cells.
            Assert.Equal(1, Inv.GetEmptySlots());
            Assert.True(Inv.HaveEmptySlot());
            Assert.Equal(100f * 31 / 32, Inv.SlotsUsedPercentage(), 3);
            var wood = At(0, 0);
            // 60 is the exact limit for more wood: 60 is accepted and 61 is refused.
            Assert.True(Inv.CanAddItem(wood, 60));
            Assert.False(Inv.CanAddItem(wood, 61));
        }

        [Fact]
        public void Hotkeys_AreBlockedInChatInTheConsoleWithTheInventoryOpenWhenSetSoAndWhileAnEquipIsQueued()
        {
            Run("spawn BronzeSword", "open", "drag 0 0 1 5", "set Weapon Slots HotkeysWorkWithInventoryOpen false");
            var sword = At(1, 5);
            // Slot (1, 5) answers to Shift+1 here; with the inventory open and the setting false,
            // nothing is equipped.
            Run("press LeftShift+Alpha1");
            Assert.False(Player.IsItemEquiped(sword));
            Run("close");

            // Each blocking flag is reset before the next case, so only one cause is active per
            // press.
            Chat.instance.m_focused = true;
            Run("press LeftShift+Alpha1");
            Assert.False(Player.IsItemEquiped(sword));
            Chat.instance.m_focused = false;

            Console.instance.m_visible = true;
            Run("press LeftShift+Alpha1");
            Assert.False(Player.IsItemEquiped(sword));
            Console.instance.m_visible = false;

            Player.m_actionQueue.Add(sword);
            Run("press LeftShift+Alpha1");
            Assert.False(Player.IsItemEquiped(sword));
            Player.m_actionQueue.Clear();

            // With every block lifted, the same press now equips the sword.
            Run("press LeftShift+Alpha1");
            Assert.True(Player.IsItemEquiped(sword));
        }

        [Fact]
        public void Drops_OnASpareCellAreRefusedAndIntoAFittingSlotOutsideTheGearDoNotWear()
        {
            Run("spawn BronzeSword", "spawn BronzeHelmet", "open");
            // (1, 0) holds the helmet, the second item spawned.
            Assert.Contains("the drop on (2, 6) was refused", Run("drag 1 0 2 6"));
            Assert.Null(At(2, 6));
            Run("drag 0 0 1 5");
            Assert.NotNull(At(1, 5));
            Assert.False(Worn(1, 5));
        }

        [Fact]
        public void SlotArt_EachShapeHasAnInsideAndAnOutsideAndRenderChecksItsBuffer()
        {
            var inside = new (SlotGlyph, float, float)[]
            {
                (SlotGlyph.Helmet, 0f, 0.3f), (SlotGlyph.Chest, 0f, 0f), (SlotGlyph.Legs, 0f, 0.3f), (SlotGlyph.Cape, 0f, 0f),
                (SlotGlyph.Utility, 0.5f, 0f), (SlotGlyph.Trinket, 0f, -0.64f), (SlotGlyph.Food, 0.14f, -0.2f),
                (SlotGlyph.Weapon, 0.11f, 0.28f), (SlotGlyph.Ammo, 0f, -0.2f),
            };
            foreach (var (glyph, x, y) in inside)
            {
                // A negative distance means inside the shape and a positive one outside; the
                // corner (0.95, 0.95) is outside every glyph.
                Assert.True(SlotArt.Distance(glyph, x, y) < 0f, glyph + " inside");
                Assert.True(SlotArt.Distance(glyph, 0.95f, 0.95f) > 0f, glyph + " outside");
            }
            Assert.True(SlotArt.Distance(SlotGlyph.Helmet, -0.3f, -0.36f) > 0f);
            Assert.Equal(1f, SlotArt.Polygon(0f, 0f, new[] { -1f, -1f, 1f, 1f }));
            Assert.Equal(0.5f, SlotArt.Coverage(0f, 0.1f));
            Assert.Equal(1f, SlotArt.Coverage(0f, 0f));

            // The buffer must hold size * size * 4 floats, so one short throws.
            Assert.Throws<ArgumentException>(() => SlotArt.Render(8, SlotGlyph.Ammo, 1f, 1f, 1f, new float[8 * 8 * 4 - 1]));
            var rgba = new float[8 * 8 * 4];
            SlotArt.Render(8, SlotGlyph.Ammo, 1f, 1f, 1f, rgba);
            Assert.Contains(rgba, v => v > 0f);
        }

        [Fact]
        public void Safety_ReportsAFailingPatchOnceAndTheGameGoesOn()
        {
            // The throwing delegate makes the grid postfix fail on every frame, yet the log must
            // show the error only once.
            Access.GridElements = grid => { throw new InvalidOperationException("broken on purpose"); };
            try
            {
                string log = Logged(() => Run("open", "", ""));
                Assert.Single(Regex.Matches(log, "Byrding: InventoryGrid.UpdateGui postfix threw and was ignored"));
                Assert.Contains("broken on purpose", log);
            }
            finally { Access.Bind(); }
            Run("");
            Assert.NotNull(World.Gui.m_player.Find("ByrdingGearPanel"));
        }
    }
}
