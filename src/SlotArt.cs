namespace BRATAVIK.Byrding;

using System;

/// Signed distance fields for the slot-type silhouettes, and a renderer that turns
/// them into RGBA glyphs.
///
/// Shapes are analytic rather than stroked. Every path through this class is total
/// apart from the buffer check in [Render].
public static class SlotArt
{
   /// Helmet: the outline below with two slots cut out of it by a min/max
   /// composition rather than a smooth subtract.
   ///
   /// Unit range is [-1, 1] with y pointing up. [Polygon] flips its inside/outside
   /// test by `py >= y0`.
   static readonly float[] HelmetPoly =
   {
       0.00f,  0.72f,   0.22f,  0.66f,   0.38f,  0.50f,   0.46f,  0.24f,
       0.48f, -0.10f,   0.52f, -0.28f,   0.52f, -0.44f,   0.10f, -0.44f,
       0.10f, -0.76f,  -0.10f, -0.76f,  -0.10f, -0.44f,  -0.52f, -0.44f,
      -0.52f, -0.28f,  -0.48f, -0.10f,  -0.46f,  0.24f,  -0.38f,  0.50f,
      -0.22f,  0.66f,
   };

   static readonly float[] ChestPoly =
   {
      -0.66f, 0.30f,   -0.38f, 0.62f,   -0.13f, 0.52f,    0.00f, 0.32f,
       0.13f, 0.52f,    0.38f, 0.62f,    0.66f, 0.30f,    0.46f, 0.02f,
       0.50f, -0.72f,  -0.50f, -0.72f,  -0.46f, 0.02f,
   };

   static readonly float[] LegsPoly =
   {
      -0.44f, 0.60f,    0.44f, 0.60f,    0.40f, -0.72f,   0.14f, -0.72f,
       0.08f, 0.04f,   -0.08f, 0.04f,   -0.14f, -0.72f,  -0.40f, -0.72f,
   };

   static readonly float[] CapePoly =
   {
      -0.20f, 0.70f,    0.20f, 0.70f,    0.34f, 0.52f,    0.58f, -0.12f,
       0.46f, -0.68f,   0.22f, -0.46f,   0.00f, -0.64f,  -0.22f, -0.46f,
      -0.46f, -0.68f,  -0.58f, -0.12f,  -0.34f, 0.52f,
   };

   /// One vane of the arrow, mirrored across the shaft
   static readonly float[] VanePoly =
   {
      0.045f, -0.26f,   0.36f, -0.50f,    0.36f, -0.72f,   0.045f, -0.58f,
   };

   /// Arrowhead
	static readonly float[] ArrowHeadPoly =
	{
		 0.00f,  0.92f,    0.28f,  0.34f,    0.10f,  0.40f,    0.10f,  0.22f,
		-0.10f,  0.22f,   -0.10f,  0.40f,   -0.28f,  0.34f,
	};

   private static float Helmet(float x, float y)
   {
      float bowl  = Polygon(x, y, HelmetPoly);
      float left  = RoundRect(x, y, -0.30f, -0.36f, 0.14f, 0.05f, 0.022f);
      float right = RoundRect(x, y,  0.30f, -0.36f, 0.14f, 0.05f, 0.022f);
      // Max(a, -b) subtracts b from a. A point is inside only when it is inside the bowl and
      // outside both slots.
      return Max(bowl, -Min(left, right));
   }

   private static float Utility(float x, float y)
   {
      float band = RoundRect(x, y, 0f, 0f, 0.76f, 0.19f, 0.050f);
      float buckle = RoundRect(x, y, 0f, 0f, 0.27f, 0.31f, 0.06f);
      float gap = RoundRect(x, y, 0f, 0f, 0.15f, 0.19f, 0.035f);
      float tongue = RoundRect(x, y, 0f, 0f, 0.028f, 0.21f, 0.020f);
      // Band and buckle are joined, the gap is cut out of both, and the tongue is added last so it
      // spans the gap.
      return Min(Max(Min(band, buckle), -gap), tongue);
   }

   private static float Trinket(float x, float y)
   {
      // Abs turns the disc into a ring. Radius 0.40 with half-thickness 0.10 covers 0.30 to 0.50
      // from the centre.
      float drop = Abs(Circle(x, y, 0f, -0.24f, 0.40f)) - 0.10f;
      float knot = Abs(Circle(x, y, 0f, 0.28f, 0.12f)) - 0.045f;
      float left = Segment(x, y, -0.50f, 0.72f, 0f, 0.38f, 0.045f);
      float right = Segment(x, y, 0.50f, 0.72f, 0f, 0.38f, 0.045f);
      return Min(Min(drop, knot), Min(left, right));
   }

   private static float Food(float x, float y)
   {
      // SmoothMin fuses the two circles with a rounded seam about 0.30 wide instead of a sharp
      // crease.
      float bowl = SmoothMin(Circle(x, y, 0.14f, -0.20f, 0.44f), Circle(x, y, -0.08f, 0.04f, 0.32f), 0.30f);
      float handle = Segment(x, y, -0.16f, 0.12f, -0.56f, 0.54f, 0.085f);

      // Two drops above the handle.
      float dropA = Circle(x, y, -0.62f, 0.62f, 0.150f);
      float dropB = Circle(x, y, -0.72f, 0.46f, 0.120f);
      return Min(bowl, Min(handle, Min(dropA, dropB)));
   }

   private static float Weapon(float x, float y)
   {
      // Upright blade tapering to a point, with crossguard, grip and pommel.
      float blade = Max(RoundRect(x, y, 0f, 0.28f, 0.17f, 0.54f, 0.030f), Abs(x) - (0.84f - y) * 0.62f);
      float cross = RoundRect(x, y, 0f, -0.34f, 0.50f, 0.080f, 0.035f);
      float grip = RoundRect(x, y, 0f, -0.56f, 0.075f, 0.16f, 0.030f);
      float pommel = Circle(x, y, 0f, -0.80f, 0.145f);
      float sword = Min(Min(blade, cross), Min(grip, pommel));

      // A narrow groove cut out along the middle of the blade.
      float groove = RoundRect(x, y, 0f, 0.30f, 0.050f, 0.40f, 0.025f);
      return Max(sword, -groove);
   }

   private static float Ammo(float x, float y)
   {
      // An arrow pointed straight up: shaft, head and a mirrored pair of vanes.
      float shaft = RoundRect(x, y, 0f, -0.23f, 0.055f, 0.63f, 0.020f);
      float head = Polygon(x, y, ArrowHeadPoly);
      // Abs(x) reflects the right-hand vane to the left, so one polygon draws both. The vane
      // starts at x 0.045, inside the shaft's 0.055 half-width, so the two join.
      float vane = Polygon(Abs(x), y, VanePoly);
      return Min(shaft, Min(head, vane));
   }

   /// Distance to the glyph for a slot type. Negative inside, zero on the outline.
   public static float Distance(SlotGlyph glyph, float x, float y)
   {
      return glyph switch
      {
         SlotGlyph.Helmet => Helmet(x, y),
         SlotGlyph.Chest => Polygon(x, y, ChestPoly),
         SlotGlyph.Legs => Polygon(x, y, LegsPoly),
         SlotGlyph.Cape => Polygon(x, y, CapePoly),
         SlotGlyph.Utility => Utility(x, y),
         SlotGlyph.Trinket => Trinket(x, y),
         SlotGlyph.Food => Food(x, y),
         SlotGlyph.Weapon => Weapon(x, y),
         SlotGlyph.Ammo => Ammo(x, y),
         // Any other type has no art of its own and is outside everywhere.
         _ => 1f,
      };
   }

   /// Renders one glyph into a size-by-size RGBA buffer, straight (non-premultiplied)
   /// alpha: a dark offset shadow outline, a faint coloured fill and a coloured outline.
   public static void Render(int size, SlotGlyph glyph, float cr, float cg, float cb, float[] rgba)
   {
      if (rgba == null || rgba.Length < size * size * 4)
         throw new ArgumentException($"rgba buffer is too small for {size}x{size}.");

      float c = size * 0.5f;
      // This is one pixel in the [-1, 1] range: size 32 gives 0.0625. The outline reaches 0.75
      // pixel each side of the curve, and the anti-alias band is one pixel wide.
      float unit = 2f / size;
      float stroke = unit * 0.75f;
      float aa = unit;
      // Shadow offset, just under one pixel.
      float shadow = unit * 0.9f;

      for (int row = 0; row < size; row++)
      {
         for (int col = 0; col < size; col++)
         {
            float x = (col + 0.5f - c) / c;
            // These are pixel centres: with size 32, column 0 gives -0.969. Row 0 is y near -1,
            // the bottom of the art, so the buffer runs bottom row first.
            float y = (row + 0.5f - c) / c;

            float shape = Distance(glyph, x, y);
            // Shadow shares the glyph but is offset, so it is evaluated at the
            // correspondingly shifted point.
            float shadowShape = Distance(glyph, x - shadow, y + shadow);

            // Straight (non-premultiplied) RGBA accumulated back to front with a
            // source-over composite.
            float r = 0f, g = 0f, b = 0f, a = 0f;
            // The shadow is an outline only, at 55% opacity at most.
            var shadowA = Coverage(Abs(shadowShape) - stroke, aa) * 0.55f;
            Add(ref r, ref g, ref b, ref a, 0.02f, 0.02f, 0.02f, shadowA);

            // A faint fill behind the outline.
            float area = Coverage(shape, aa);
            // The fill is held to 16% so the outline, at 80%, reads over it.
            Add(ref r, ref g, ref b, ref a, cr, cg, cb, area * 0.16f);

            var ink = Coverage(Abs(shape) - stroke, aa);
            Add(ref r, ref g, ref b, ref a, cr, cg, cb, ink * 0.80f);

            int i = (row * size + col) * 4;
            rgba[i] = r;
            rgba[i + 1] = g;
            rgba[i + 2] = b;
            rgba[i + 3] = a;
         }
      }
   }

   /// Signed distance to a simple polygon, negative inside: the distance to the
   /// nearest edge, signed by a crossing test.
   public static float Polygon(float px, float py, float[] v)
   {
      // An odd-length array ignores its last value.
      int n = v.Length / 2;
      if (n < 3) return 1f; // a degenerate shape is outside everything, never inside

      float dx = px - v[0];
      float dy = py - v[1];
      // Squared distances are used throughout, starting with the first vertex, and one square root
      // is taken at the end.
      float best = dx * dx + dy * dy;
      float sign = 1f;

      int j = n - 1;
      for (int i = 0; i < n; i++)
      {
         float ix = v[i * 2], iy = v[i * 2 + 1];
         float jx = v[j * 2], jy = v[j * 2 + 1];

         float ex = jx - ix, ey = jy - iy;
         float wx = px - ix, wy = py - iy;

         // A zero-length edge uses t = 0, the distance to its vertex, instead of dividing by zero.
         float t = ex * ex + ey * ey > 0f ? Clamp01((wx * ex + wy * ey) / (ex * ex + ey * ey)) : 0f;
         float bx = wx - ex * t, by = wy - ey * t;
         float d = bx * bx + by * by;
         if (d < best) best = d;

         bool above = py >= iy, belowJ = py < jy;
         bool cross = ex * wy > ey * wx;
         // Each edge crossing the horizontal through py flips the sign. Rising edges count when
         // the point lies to their left, falling ones when it lies to their right. Half-open
         // ranges stop a vertex on that line from counting twice. An odd count means inside.
         if ((above && belowJ && cross) || (!above && !belowJ && !cross)) sign = -sign;

         j = i;
      }

      return sign * (float)Math.Sqrt(best);
   }

   public static float Circle(float px, float py, float cx, float cy, float r)
   {
      float dx = px - cx, dy = py - cy;
      return (float)Math.Sqrt(dx * dx + dy * dy) - r;
   }

   public static float RoundRect(float px, float py, float cx, float cy, float hw, float hh, float r)
   {
      float qx = Abs(px - cx) - (hw - r);
      float qy = Abs(py - cy) - (hh - r);
      float ax = Max(qx, 0f), ay = Max(qy, 0f);
      // hw and hh are half extents that include the corner radius r, so the outline touches cx ±
      // hw. Inside, the less negative of the two excesses gives the depth.
      return (float)Math.Sqrt(ax * ax + ay * ay) + Min(Max(qx, qy), 0f) - r;
   }

   public static float Segment(float px, float py, float ax, float ay, float bx, float by, float r)
   {
      float dx = px - ax, dy = py - ay;
      float ex = bx - ax, ey = by - ay;
      float len = ex * ex + ey * ey;
      float t = len > 0f ? Clamp01((dx * ex + dy * ey) / len) : 0f;
      float rx = dx - ex * t, ry = dy - ey * t;
      return (float)Math.Sqrt(rx * rx + ry * ry) - r;
   }

   public static float SmoothMin(float a, float b, float k)
   {
      if (k <= 0f) return Min(a, b);
      float h = Clamp01(0.5f + 0.5f * (b - a) / k);
      // Where a equals b, h is 0.5 and the result is a - k/4. With k = 0.30, the seam sits 0.075
      // deeper than either shape.
      return Lerp(b, a, h) - k * h * (1f - h);
   }

   /// Coverage of the interior, given a signed distance and the anti-aliasing band.
   /// A band of zero is a hard step, and on the curve itself coverage is exactly
   /// one half.
   public static float Coverage(float d, float aa)
   {
      if (aa <= 0f) return d <= 0f ? 1f : 0f;
      // Worked values: d = 0 gives 0.5, d = -aa/2 gives 1 and d = aa/2 gives 0. The ramp spans one
      // band centred on the curve.
      return Clamp01(0.5f - d / aa);
   }

   private static void Add(ref float rr, ref float gg, ref float bb, ref float aa,
      float r, float g, float b, float a)
   {
      // A transparent layer leaves colour and alpha untouched.
      if (a <= 0f) return;
      if (a > 1f) a = 1f;

      // Source-over alpha: 0.8 over 0.5 gives 0.8 + 0.5 × 0.2 = 0.9.
      float outA = a + aa * (1f - a);
      if (outA <= 0f) return;

      // Colour is un-premultiplied back out of the blend: this is a straight-alpha
      // layer.
      rr = (r * a + rr * aa * (1f - a)) / outA;
      gg = (g * a + gg * aa * (1f - a)) / outA;
      bb = (b * a + bb * aa * (1f - a)) / outA;
      aa = outA;
   }

   private static float Abs(float v) => v < 0f ? -v : v;

   private static float Min(float a, float b) => a < b ? a : b;

   private static float Max(float a, float b) => a > b ? a : b;

   private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

   private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
