// Stand-in for BepInEx 5's ManualLogSource: each line goes to BepInEx/LogOutput.log, started afresh in each run, and to the terminal.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static readonly string LogPath = Path.Combine("BepInEx", "LogOutput.log");
        private static bool _started;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }

        /// <summary>
        /// Writes the file and the terminal itself, whereas BepInEx's ManualLogSource only raises
        /// an event for listeners to write.
        /// </summary>
        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Directory.CreateDirectory("BepInEx");
            if (!_started) File.WriteAllText(LogPath, "");
            _started = true;
            File.AppendAllText(LogPath, line + Environment.NewLine);
            System.Console.WriteLine(line);
        }
    }
}
