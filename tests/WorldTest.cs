using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BRATAVIK.Byrding;
using Example;
using Xunit;

// The game and the plugin hold static state, and Harmony patches once a process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Byrding.Tests
{
    /// Each test plays in a world of its own, built as the example builds it, and leaves it afterwards.
    public abstract class WorldTest : IDisposable
    {
        protected readonly World World = new World();

        protected Player Player => World.Player;
        protected Inventory Inv => World.Player.GetInventory();
        protected ItemDrop.ItemData At(int x, int y) => Inv.GetItemAt(x, y);
        protected bool Worn(int x, int y) => Player.IsItemEquiped(At(x, y));

        /// Plays each line as a frame and returns what they printed.
        protected string Run(params string[] lines) => string.Concat(lines.Select(World.Run));

        /// What the plugin logged while the action ran.
        protected static string Logged(Action action)
        {
            long start = new FileInfo(ManualLogSource.LogPath).Length;
            action();
            using var reader = new StreamReader(File.OpenRead(ManualLogSource.LogPath));
            reader.BaseStream.Seek(start, SeekOrigin.Begin);
            return reader.ReadToEnd();
        }

        public void Dispose()
        {
            World.Quit();
            Default(ByrdingPlugin.Enabled);
            Default(ByrdingPlugin.OpenOnInventory);
            Default(ByrdingPlugin.ShowSilhouettes);
            Default(ByrdingPlugin.PanelOffsetX);
            Default(ByrdingPlugin.HotkeysInInventory);
            // Each test is a session of its own, so what Safety reported once it may report again.
            ((System.Collections.Generic.HashSet<string>)typeof(Safety).GetField("Reported", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        private static void Default<T>(ConfigEntry<T> entry) { entry.Value = entry.DefaultValue; }
    }
}
