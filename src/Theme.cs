namespace BRATAVIK.Shared;

using UnityEngine;

/// The two colours the gear panel is drawn in.
internal static class Theme
{
   /// Dark slate, for the plain backdrop.
   public static readonly Color Stone = new Color(0.17f, 0.16f, 0.15f);
   /// Warm brass, for captions, dividers and the slot silhouettes.
   public static readonly Color Brass = new Color(0.82f, 0.66f, 0.38f);
}
