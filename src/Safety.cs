namespace BRATAVIK.Byrding;

using System;
using System.Collections.Generic;

/// Containment. Nothing may escape into game code, so failures are caught, logged
/// once, and the game keeps its own behaviour.
internal static class Safety
{
   /// <summary>
   /// Failed and Warn share this set and it is never cleared, so a key used by both reports only
   /// once between them for the whole session.
   /// </summary>
   private static readonly HashSet<string> Reported = new HashSet<string>(System.StringComparer.Ordinal);

   /// Logs a caught exception once per site. Unbounded per-frame logging
   /// would bury the BepInEx log.
   public static void Failed(string where, Exception ex)
   {
      // Add returns false for a key that is already present.
      if (!Reported.Add(where)) return;
      ByrdingPlugin.Log?.LogError(
         $"Byrding: {where} threw and was ignored, so the game keeps its own behaviour. " +
         $"This is a bug in Byrding; please report it. It will not be reported again this session.\n{ex}");
   }

   public static void Warn(string where, string message)
   {
      if (!Reported.Add(where)) return;
      ByrdingPlugin.Log?.LogWarning($"Byrding: {message}");
   }
}
