namespace BRATAVIK.Byrding;

using System.Collections.Generic;
using BRATAVIK.Shared;
using UnityEngine;

/// The silhouette sprites of the empty slots: each glyph is drawn once by SlotArt, in brass, and the
/// same sprite is handed out until Reset.
internal static class SlotSprites
{
   private const int Size = 64;
   private static readonly Dictionary<SlotGlyph, Sprite> Made = new Dictionary<SlotGlyph, Sprite>();

   public static Sprite For(SlotGlyph glyph)
   {
      if (Made.TryGetValue(glyph, out var sprite)) return sprite;

      var rgba = new float[Size * Size * 4];
      SlotArt.Render(Size, glyph, Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, rgba);
      // Both run bottom row first, so the buffer maps straight onto the pixels.
      var pixels = new Color[Size * Size];
      for (int i = 0; i < pixels.Length; i++)
         pixels[i] = new Color(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);

      var texture = new Texture2D(Size, Size);
      texture.SetPixels(pixels);
      texture.Apply();
      sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
      sprite.name = "ByrdingGlyph" + glyph;
      Made[glyph] = sprite;
      return sprite;
   }

   /// Forgets every sprite, so the next window draws its own.
   public static void Reset() { Made.Clear(); }
}
