// The start: does the mod loader's part (loading ByrdingPlugin) and the game's part (a world with items, a player,
// the console and the inventory window), then plays one frame for each line read from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BRATAVIK.Byrding;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Each line read is one frame, and what that frame returned is printed. The loop stops at
        /// end of input or as soon as a line has set Left, so nothing is read after quit.
        /// </summary>
        public static void Main()
        {
            var world = new World();
            System.Console.WriteLine("Commands: spawn NAME [COUNT], inv, open, close, use X Y, drag X Y TX TY, press KEYS, gear, rows N, " +
                "set SECTION KEY VALUE, die, takeall, quit; anything else goes to the game's console (try help).");
            string line;
            while (!world.Left && (line = System.Console.ReadLine()) != null) System.Console.Write(world.Run(line));
        }
    }

    /// One game session with the plugin loaded into it.
    public sealed class World
    {
        /// <summary>
        /// The constructor turns each row into an item prefab in ObjectDB, and Spawn lists these
        /// names when asked for an item it cannot find. MaxStack is the stack size, so Wood stacks
        /// to 50.
        /// </summary>
        private static readonly (string Name, ItemType Type, int MaxStack)[] Items =
        {
            ("BronzeHelmet", ItemType.Helmet, 1), ("IronHelmet", ItemType.Helmet, 1), ("BronzeChest", ItemType.Chest, 1),
            ("BronzeLegs", ItemType.Legs, 1), ("DeerCape", ItemType.Shoulder, 1), ("StrengthBelt", ItemType.Utility, 1),
            ("BronzeTrinket", ItemType.Trinket, 1), ("CookedMeat", ItemType.Consumable, 20), ("Honey", ItemType.Consumable, 50),
            ("BronzeSword", ItemType.OneHandedWeapon, 1), ("Battleaxe", ItemType.TwoHandedWeapon, 1), ("FineBow", ItemType.Bow, 1),
            ("WoodShield", ItemType.Shield, 1), ("WoodArrow", ItemType.Ammo, 100), ("Wood", ItemType.Material, 50),
        };

        /// <summary>
        /// Holds every GameObject made through Make, in the order made. Quit destroys exactly
        /// these, so the plugin's GameObject, which LoadPlugin makes directly, outlives the world.
        /// </summary>
        private readonly List<GameObject> _objects = new List<GameObject>();
        /// <summary>
        /// Stays null until the first die, so takeall says there is no grave. Each death replaces
        /// it with a new grave.
        /// </summary>
        private Inventory _grave;

        public readonly Player Player;
        public readonly InventoryGui Gui;
        public readonly Console Console;

        public bool Left { get; private set; }

        /// Loads the plugin once a process, as the mod loader does when the game starts, then builds the
        /// world and loads and spawns the local player, as the game does.
        public World()
        {
            // Runs before any game object is made, so the plugin already exists when their Awake
            // runs during construction.
            LoadPlugin();
            Make("ZNet", typeof(ZNet));
            var db = Make("ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>();
            foreach (var (name, type, maxStack) in Items)
            {
                var prefab = new GameObject(name, typeof(ItemDrop));
                // RunFrame updates only behaviours whose GameObject is active in the hierarchy, so
                // inactive prefabs get no Update. Spawn only clones their data.
                prefab.SetActive(false);
                prefab.transform.SetParent(db.transform, false);
                var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = name;
                shared.m_itemType = type;
                shared.m_maxStackSize = maxStack;
                db.m_items.Add(prefab);
            }
            Console = Make("Console", typeof(Console)).GetComponent<Console>();
            Make("Chat", typeof(Chat));
            Gui = Make("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
            Player = Make("Player", typeof(Player)).GetComponent<Player>();
            // m_localPlayer is set before Load and OnSpawned, so code reached from those calls
            // finds this player as the local one.
            Player.m_localPlayer = Player;
            // The pack is 8 wide and 4 high. After the world is built the tests read 7 rows, the
            // last 3 being gear rows.
            Player.Load(new Inventory("Inventory", 8, 4));
            Player.SendMessage("OnSpawned");
        }

        /// The loaded plugin; a restart destroys it and sets this to null before loading again.
        public static ByrdingPlugin Plugin { get; set; }

        public static void LoadPlugin()
        {
            // Only the first World in a process creates the plugin. Later worlds keep it until
            // something destroys it and sets Plugin back to null.
            if (Plugin == null) Plugin = new GameObject("BepInEx_Manager").AddComponent<ByrdingPlugin>();
        }

        private GameObject Make(string name, Type component)
        {
            // Constructing the GameObject with the component type attaches the component and wakes
            // it at once, so its Awake has run before Make returns.
            var go = new GameObject(name, component);
            _objects.Add(go);
            return go;
        }

        /// One frame: the line's action, the game's part (the open inventory window shows the inventory),
        /// then every MonoBehaviour's Update. Returns what the frame printed to the console.
        public string Run(string line)
        {
            var output = new StringBuilder();
            var keys = new List<KeyCode>();
            // Split drops empty words, so a blank line gives an empty array and Act does nothing,
            // which leaves a bare frame.
            try { Act(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line, keys, output); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                // Catches only bad input: a missing word (spawn with no name gives
                // IndexOutOfRangeException), a non-number (FormatException) or an unknown key name
                // for press (ArgumentException from Enum.Parse). Any other exception goes to the
                // caller.
                output.AppendLine("could not read that line: " + e.Message);
            }

            // After quit the world's objects are destroyed, so no frame runs, though the console
            // buffer is still drained below.
            if (!Left)
            {
                // Keys from press are held for this frame only. Clearing them afterwards makes a
                // second line of the same press count as pressed down again.
                Input.SetKeys(keys);
                // Refreshing the grid before the frame lets every Update see the inventory as this
                // line left it.
                if (InventoryGui.IsVisible()) Gui.m_playerGrid.UpdateInventory(Player.GetInventory());
                MonoBehaviour.RunFrame();
                Input.SetKeys(Array.Empty<KeyCode>());
            }

            // Whatever the console printed during the frame follows any message from Act, and the
            // buffer is cleared so the next frame starts empty.
            foreach (var text in Console.m_chatBuffer) output.AppendLine(text);
            Console.m_chatBuffer.Clear();
            return output.ToString();
        }

        private void Act(string[] w, string line, List<KeyCode> keys, StringBuilder output)
        {
            var inv = Player.GetInventory();
            // The first word picks the action. Matching is case-sensitive, so "Spawn" falls
            // through to the console.
            switch (w.Length == 0 ? "" : w[0])
            {
                case "": break;
                // The count defaults to 1. "spawn Wood 60" clones the Wood data with a stack of
                // 60, and AddItem decides where it goes or refuses it.
                case "spawn": Spawn(w[1], w.Length > 2 ? int.Parse(w[2]) : 1, output); break;
                case "inv": PrintInventory(output); break;
                case "open": Gui.Show(); break;
                case "close": Gui.Hide(); break;
                case "use": Player.UseItem(inv, inv.GetItemAt(int.Parse(w[1]), int.Parse(w[2])), true); break;
                case "drag": Drag(new Vector2i(int.Parse(w[1]), int.Parse(w[2])), new Vector2i(int.Parse(w[3]), int.Parse(w[4])), output); break;
                // "press LeftShift+Alpha2" becomes LeftShift and Alpha2, with names matched
                // regardless of case.
                case "press": keys.AddRange(w[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true))); break;
                case "gear": ClickGear(output); break;
                case "rows":
                    // The row count is stored on the player as text, unparsed, before
                    // SetInventorySize is asked to apply it, so "rows 6" stores "6".
                    Player.AddUniqueKeyValue("invrows", w[1]);
                    Player.SetInventorySize();
                    break;
                // The section is every word between the command and the last two, so it may
                // contain spaces. "set Display PanelOffsetX 40" gives section Display, key
                // PanelOffsetX and value "40".
                case "set": Set(string.Join(" ", w.Skip(1).Take(w.Length - 3)), w[w.Length - 2], w[w.Length - 1], output); break;
                case "die": Die(output); break;
                case "takeall":
                    if (_grave == null) output.AppendLine("there is no grave to take from");
                    else inv.MoveAll(_grave);
                    break;
                case "quit": Quit(); break;
                // The whole raw line goes to the console, whose first word names the command, such
                // as help or byrding_status.
                default: Console.TryRunCommand(line); break;
            }
        }

        private void Spawn(string name, int count, StringBuilder output)
        {
            // Names match regardless of case, so "spawn wood" finds Wood, and the reply uses the
            // prefab's own spelling.
            var prefab = ObjectDB.instance.m_items.Find(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
            if (prefab == null)
            {
                output.AppendLine("no item " + name + "; there are " + string.Join(", ", Items.Select(i => i.Name)));
                return;
            }
            // The prefab's data is cloned, so setting the stack below leaves the prefab itself
            // unchanged.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = count;
            output.AppendLine(Player.GetInventory().AddItem(item) ? "picked up " + count + " " + prefab.name : "no room for " + prefab.name);
        }

        /// Every row of the grid, gear rows too; worn items are marked with *.
        private void PrintInventory(StringBuilder output)
        {
            var inv = Player.GetInventory();
            for (int y = 0; y < inv.GetHeight(); y++)
            {
                output.Append(y).Append(':');
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    var item = inv.GetItemAt(x, y);
                    // A cell reads "." when empty. Otherwise it shows the item name, " xN" for
                    // stacks above one and "*" when worn, e.g. "Wood x50" or "BronzeHelmet*".
                    string cell = item == null ? "." : item.m_shared.m_name + (item.m_stack > 1 ? " x" + item.m_stack : "") + (Player.IsItemEquiped(item) ? "*" : "");
                    output.Append(' ').Append(cell.PadRight(15));
                }
                output.AppendLine();
            }
            // These counts come from the inventory itself. In the tests a full pack shows 0 empty
            // slots even with gear cells free.
            output.AppendLine("empty slots " + inv.GetEmptySlots() + ", have an empty slot " + inv.HaveEmptySlot() +
                ", used " + inv.SlotsUsedPercentage().ToString("0.#") + "%");
        }

        /// Picks the item up and drops it on the target, as the mouse does; a refused drop puts it back.
        private void Drag(Vector2i from, Vector2i to, StringBuilder output)
        {
            var inv = Player.GetInventory();
            var item = inv.GetItemAt(from.x, from.y);
            if (item == null)
            {
                output.AppendLine("nothing at " + from);
                return;
            }
            // The first call picks the item up and the second drops it on whatever is at the
            // target, an item or null, as two mouse clicks would.
            Gui.OnSelectedItem(Gui.m_playerGrid, item, from);
            Gui.OnSelectedItem(Gui.m_playerGrid, inv.GetItemAt(to.x, to.y), to);
            // Success is judged only by the item's position: if it now sits at the target the drop
            // took, otherwise the item is still held.
            if (item.m_gridPos.x == to.x && item.m_gridPos.y == to.y) return;
            output.AppendLine("the drop on " + to + " was refused");
            Gui.OnSelectedItem(Gui.m_playerGrid, item, from);
        }

        private void ClickGear(StringBuilder output)
        {
            // Searches only active objects under the player panel for a Button whose active text
            // reads exactly "Gear". With the window hidden it does not search at all.
            var button = InventoryGui.IsVisible()
                ? Gui.m_player.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.GetComponentsInChildren<TMPro.TMP_Text>(false).Any(t => t.text == "Gear"))
                : null;
            if (button == null) output.AppendLine("there is no Gear button to click; open the inventory first");
            else button.onClick.Invoke();
        }

        /// A change made while playing, as a configuration manager makes it.
        private void Set(string section, string key, string value, StringBuilder output)
        {
            ConfigEntryBase entry = Plugin.Config[section, key];
            // The value is given as text and converted to the setting's type, as if read from the
            // file, so "40" sets 40 and "false" sets false.
            if (entry == null) output.AppendLine("there is no setting " + key + " in [" + section + "]");
            else entry.SetSerializedValue(value);
        }

        /// The player dies: everything is taken off and goes to a grave.
        private void Die(StringBuilder output)
        {
            var inv = Player.GetInventory();
            // Everything is taken off before the move, so nothing is worn when it reaches the
            // grave.
            Player.UnequipAllItems();
            // The grave has the same width and height as the player's inventory, gear rows
            // included, so each inventory cell has a matching grave cell.
            _grave = new Inventory("Grave", inv.GetWidth(), inv.GetHeight());
            // Each death makes a new grave, so takeall only ever reaches the latest one.
            _grave.MoveInventoryToGrave(inv);
            output.AppendLine("you died; " + _grave.GetAllItems().Count + " items lie in your grave");
        }

        /// Leaving the world: the network object goes first, then everything else.
        public void Quit()
        {
            // Objects go in the order they were made, ZNet first. The plugin's GameObject is not
            // among them and stays.
            foreach (var go in _objects) UnityEngine.Object.Destroy(go);
            // Once Left is set, Run skips the frame and Main stops reading.
            Left = true;
        }
    }
}
