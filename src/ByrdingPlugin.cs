/*
 * Entry point of the mod. Awake binds the settings that other classes read through these static
 * fields, binds Access, then applies every Harmony patch in the assembly. Each frame, Update runs
 * the pending gear pass and then polls the weapon hotkeys. Any exception from either is handed to
 * Safety.Failed rather than left to escape Update. OnDestroy removes the patches again.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BRATAVIK.Byrding
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ByrdingPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "bratavik.valheim.byrding";
        public const string PluginName = "Byrding";
        public const string PluginVersion = "0.3.0";

        /// <summary>
        /// Set in Awake; other classes write through it with Log?., so a null here before Awake is
        /// tolerated.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> OpenOnInventory;
        internal static ConfigEntry<bool> ShowSilhouettes;
        internal static ConfigEntry<float> PanelOffsetX;
        internal static ConfigEntry<float> PanelOffsetY;
        /// <summary>
        /// Six entries: index i holds the shortcut for weapon slot i + 1.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut>[] WeaponHotkeys;
        internal static ConfigEntry<bool> HotkeysInInventory;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Turn Byrding off without uninstalling it. Anything in the gear slots is moved back into your pack, so this is safe to toggle either way. If your pack is full it will keep trying until there is room; nothing is ever dropped.");
            // Switching it either way while playing asks for a pass, so the gear moves out or back at once.
            Enabled.SettingChanged += (_, _) => Reconcile.Request();
            OpenOnInventory = Config.Bind("General", "OpenWithInventory", true,
                "Show the gear panel whenever the inventory is open. Turn off to keep it hidden until you click the Gear button.");
            ShowSilhouettes = Config.Bind("Display", "SlotSilhouettes", true,
                "Draw a faint engraved shape in each empty slot so it is obvious what belongs there.");
            PanelOffsetX = Config.Bind("Display", "PanelOffsetX", 0f,
                "Nudge the gear panel sideways, in UI units. Positive moves it further right. The panel already sits clear of the inventory window; this is for people running other mods that put something in the same place.");
            PanelOffsetY = Config.Bind("Display", "PanelOffsetY", 0f,
                "Nudge the gear panel vertically, in UI units. Positive moves it up.");
            HotkeysInInventory = Config.Bind("Weapon Slots", "HotkeysWorkWithInventoryOpen", true,
                "Let the weapon hotkeys fire while the inventory is open. They never fire while you are typing in chat or the console.");

            // Defaults are Shift plus 1 to 6, so plain number keys keep their stock hotbar meaning
            // unless the user rebinds them.
            KeyCode[] defaults =
            {
                KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3,
                KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6
            };
            WeaponHotkeys = new ConfigEntry<KeyboardShortcut>[6];
            for (int i = 0; i < 6; i++)
            {
                // With i = 0, the key is "WeaponSlot1" and the default is Shift+Alpha1.
                WeaponHotkeys[i] = Config.Bind("Weapon Slots", "WeaponSlot" + (i + 1), new KeyboardShortcut(defaults[i], KeyCode.LeftShift),
                    "Draw or sheathe whatever is in weapon slot " + (i + 1) + ". Pressing it again with that weapon already in hand puts it away.");
            }

            // Bound before patching; the patches check Geometry.Installed, which reads
            // Access.Ready.
            Access.Bind();

            // The id is the plugin GUID, which is the id OnDestroy passes to UnpatchAll.
            _harmony = new Harmony(PluginGuid);
            // Applies every [HarmonyPatch] class in this assembly, including the inventory and
            // player patches alongside Geometry.
            _harmony.PatchAll(typeof(ByrdingPlugin).Assembly);
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void Update()
        {
            // An exception here would otherwise leave this method every frame; it is logged
            // through Safety.Failed instead.
            try
            {
                // Settle the gear first, then look at the hotkeys.
                Reconcile.Pump();
                Quickslots.Poll();
            }
            catch (Exception e) { Safety.Failed("ByrdingPlugin.Update", e); }
        }

        private void OnDestroy()
        {
            // Given this plugin's Harmony id, UnpatchAll removes only the patches made under it.
            _harmony?.UnpatchAll(PluginGuid);
        }
    }
}
