/*
 * Builds textures procedurally for the sakura pieces: an eight-cell pixel-art blossom atlas, a
 * tiling painted bark with a matching normal map, pot and soil textures, and a bark tile with
 * normal map cut from a vanilla texture. The atlas is drawn cell by cell into a Canvas2D through
 * Dot and LinePx, with PaintCellPx placing branches and FlowerPx placing flowers. The painted
 * textures share the Hash/Noise value noise. All randomness comes from fixed seeds or the caller's
 * seed, so each call gives the same pixels. VanillaBark first reads the source texture back
 * through a render target, then scores, crops, filters and grades it.
 */
using System;
using UnityEngine;

namespace HomesteadPack {
  /// <summary>
  /// Procedural pixel textures for the sakura pieces: the blossom atlas, bark, pot and soil,
  /// plus a bark texture built from a vanilla source texture.
  /// </summary>
  internal static class SakuraTextures {
    /// <summary>Columns / rows of the blossom atlas (slot index = row*AtlasCols + col).</summary>
    public const int AtlasCols = 4;
    /// <summary>
    /// The atlas is 256x128 with 64 px cells, so these counts give eight cells; BlossomAtlas paints
    /// exactly cells 0 to 7 with this layout.
    /// </summary>
    public const int AtlasRows = 2;

    private static readonly Color Twig = new Color(0.30f, 0.19f, 0.14f);
    private static readonly Color TwigLight = new Color(0.42f, 0.28f, 0.20f);
    private static readonly Color[] Petals = {
      new Color(0.93f, 0.83f, 0.85f), // pale petal highlight
      new Color(0.91f, 0.72f, 0.77f), // main petal
      new Color(0.87f, 0.62f, 0.69f), // nearer the base
      new Color(0.78f, 0.50f, 0.60f), // base of petal
    };
    private static readonly Color Vein = new Color(0.72f, 0.42f, 0.50f);
    private static readonly Color Centre = new Color(0.78f, 0.40f, 0.50f);
    private static readonly Color Stamen = new Color(0.92f, 0.76f, 0.46f);
    private static readonly Color Bud = new Color(0.82f, 0.45f, 0.58f);
    private static readonly Color Leaf1 = new Color(0.46f, 0.50f, 0.26f);
    private static readonly Color Leaf2 = new Color(0.55f, 0.42f, 0.24f);

    // ---------------------------------------------------------------- pixel-art blossom atlas -

    // Pixel flower palette: three petal tones, a darker petal edge, centre and stamen.
    private static readonly Color[] PxPetal = {
      new Color(0.98f, 0.87f, 0.90f),
      new Color(0.95f, 0.74f, 0.82f),
      new Color(0.89f, 0.62f, 0.75f),
    };
    private static readonly Color PxEdge = new Color(0.78f, 0.50f, 0.64f);
    private static readonly Color PxCentre = new Color(0.74f, 0.36f, 0.46f);
    private static readonly Color PxStamen = new Color(0.93f, 0.78f, 0.50f);
    private static readonly Color PxTwig = new Color(0.27f, 0.17f, 0.13f);
    private static readonly Color PxTwig2 = new Color(0.38f, 0.25f, 0.18f);
    private static readonly Color PxLeafA = new Color(0.38f, 0.43f, 0.22f);
    private static readonly Color PxLeafB = new Color(0.50f, 0.38f, 0.22f);
    private static readonly Color PxBud = new Color(0.78f, 0.40f, 0.52f);

    /// <summary>
    /// Scales a flower size in metres to atlas pixels when BlossomAtlas derives the flower radius.
    /// </summary>
    private const float PxPerM = 168.42105f;

    /// <summary>
    /// Draws every cell from one shared Random seeded 2027, so the atlas is identical on each call,
    /// but adding or reordering any random draw in the helpers shifts all later cells.
    /// </summary>
    public static Texture2D BlossomAtlas(float flowerCm = 4.8f) {
      var c = new Canvas2D(256, 128, new Color(0.62f, 0.46f, 0.46f, 0f));
      var rng = new System.Random(2027);
      // Flower radius in pixels, clamped to 2..6. With the default 4.8 cm: 4.8 * 0.01 * 168.42105
      // * 0.5 ≈ 4.04, which rounds to 4.
      int fr = Mathf.Clamp(Mathf.RoundToInt(flowerCm * 0.01f * PxPerM * 0.5f), 2, 6);
      // Cell origin comes from the slot index. For example, cell 5 starts at ox = (5 % 4) * 64 =
      // 64 and oy = (5 / 4) * 64 = 64.
      for (int cell = 0; cell < 8; cell++) PaintCellPx(c, (cell % AtlasCols) * 64, (cell / AtlasCols) * 64, cell, rng, fr);
      // Point filtering and clamped wrap keep the pixel-art edges hard and stop the outer cells
      // sampling across the texture border.
      var t = c.ToTexture(true, TextureWrapMode.Clamp, FilterMode.Point);
      t.name = "sakura_blossom_atlas"; t.anisoLevel = 0;
      return t;
    }

    /// <summary>
    /// Writes only where ox &lt; x &lt; ox+63 and oy &lt; y &lt; oy+63, so each 64 px cell keeps a
    /// one-pixel unpainted ring and neighbouring cells never touch. Every painted pixel is forced
    /// opaque.
    /// </summary>
    private static void Dot(Canvas2D c, int x, int y, Color col, int ox, int oy) {
      if (x > ox && y > oy && x < ox + 63 && y < oy + 63) { col.a = 1f; c.Set(x, y, col); }
    }
    /// <summary>
    /// Integer Bresenham line from (x0,y0) to (x1,y1) that plots through Dot, so it is clipped to
    /// the cell. The 200-step guard caps the loop; any line inside a 64 px cell ends well before
    /// that.
    /// </summary>
    private static void LinePx(Canvas2D c, int x0, int y0, int x1, int y1, Color col, int ox, int oy) {
      int dx = Mathf.Abs(x1 - x0), dy = -Mathf.Abs(y1 - y0), sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx + dy;
      for (int guard = 0; guard < 200; guard++) {
        Dot(c, x0, y0, col, ox, oy);
        if (x0 == x1 && y0 == y1) break;
        int e2 = 2 * err;
        if (e2 >= dy) { err += dy; x0 += sx; }
        if (e2 <= dx) { err += dx; y0 += sy; }
      }
    }

    // r = radius of the five-petal flower; a budShare fraction of flowers is drawn as a small
    // closed bud instead.
    private static void FlowerPx(Canvas2D c, int cx, int cy, int r, System.Random rng, int ox, int oy, float budShare) {
      double F() => rng.NextDouble();
      // Closed bud: a 2x2 block of three bud pixels with one lighter petal pixel, drawn instead of
      // a full flower.
      if (F() < budShare) { Dot(c, cx, cy, PxBud, ox, oy); Dot(c, cx + 1, cy, PxBud, ox, oy); Dot(c, cx, cy + 1, PxBud, ox, oy); Dot(c, cx + 1, cy + 1, PxPetal[2], ox, oy); return; }
      // F() is drawn a second time for the middle test. So tone 0 has a 12% chance, tone 1 about
      // 0.88 * 0.55 ≈ 48%, and tone 2 the remaining ≈ 40%.
      int tone = F() < 0.12 ? 0 : (F() < 0.55 ? 1 : 2);
      double petalRot = F() * 6.2832;
      // Scans a square one pixel wider than r on each side. That covers the largest petal radius,
      // 1.08r plus 0.15, for every radius the atlas uses (2..6).
      for (int dy = -r - 1; dy <= r + 1; dy++)
      for (int dx = -r - 1; dx <= r + 1; dx++) {
        double dist = Math.Sqrt(dx * dx + dy * dy);
        double ang = Math.Atan2(dy, dx);
        // Five-lobed outline: the radius swings between 0.48r and 1.08r as the angle turns, with
        // lobes rotated by petalRot. For r = 4 the outline runs from about 1.9 to 4.3 px.
        double sRad = r * (0.78 + 0.30 * Math.Cos(5.0 * (ang - petalRot)));
        if (dist > sRad + 0.15) continue; // outside the outline
        Color col;
        // Shading order: the exact centre pixel is stamen, then a core under 1.6 px, then a rim
        // under 0.9 px wide, where pixels with dy < 0 or dx > 0 get the edge colour and the rest
        // one tone darker. Inside, the dx+dy > 0 side beyond 0.55r is also one tone darker.
        if (dx == 0 && dy == 0) col = PxStamen;
        else if (dist < 1.6) col = PxCentre;
        else if (dist > sRad - 0.9) col = (dy < 0 || dx > 0) ? PxEdge : PxPetal[Mathf.Min(2, tone + 1)];
        else col = ((dx + dy) > 0 && dist > r * 0.55) ? PxPetal[Mathf.Min(2, tone + 1)] : PxPetal[tone];
        Dot(c, cx + dx, cy + dy, col, ox, oy);
      }
    }

    // One atlas cell: a branch spine in two browns, sub-branches with leaves and flower clusters.
    // Cells 6 and 7 are crown pieces, cells 4 and 5 carry more leaves.
    private static void PaintCellPx(Canvas2D c, int ox, int oy, int cell, System.Random rng, int fr) {
      double F() => rng.NextDouble();
      // Crown cells (6, 7) arch their spine over and hang sub-branches downward. Pendulous cells
      // (4, 5) give each sub-branch an 85% instead of 30% chance of a leaf.
      bool crown = cell >= 6;
      bool pendulous = cell == 4 || cell == 5;
      // Per-cell tables indexed by cell, so they must hold at least AtlasCols*AtlasRows entries.
      // budShare is the bud probability per flower; lean scales how often cluster and spine
      // flowers are added.
      float budShare = new[] { 0.15f, 0.4f, 0.1f, 0.22f, 0.2f, 0.35f, 0.18f, 0.4f }[cell];
      float lean = new[] { 1f, 0.85f, 1f, 0.7f, 0.55f, 0.7f, 0.9f, 0.75f }[cell];
      int cx = ox + 32;
      // The spine is 9 points with 8 segments of len/8 each. It starts on the cell's bottom row
      // near the centre and heads roughly along +y (90° ± 10°).
      float len = crown ? 60f : (56f - (float)F() * 8f);
      Vector2[] pts = new Vector2[9];
      Vector2 p = new Vector2(cx + (float)(F() - 0.5) * 4f, oy + 1f);
      float dir = 90f + (float)(F() - 0.5) * 20f;
      for (int s = 0; s < 9; s++) {
        pts[s] = p;
        if (s == 8) break;
        // Random wobble of ±8° per segment. Crown spines also get a bend away from 90°: -2° for
        // the first three segments, then +7° for the rest, so the branch curls over.
        dir += (float)(F() - 0.5) * 16f + (crown ? (s < 3 ? -2f : 7f) * (dir > 90f ? 1f : -1f) : 0f);
        p += new Vector2(Mathf.Cos(dir * Mathf.Deg2Rad), Mathf.Sin(dir * Mathf.Deg2Rad)) * (len / 8f);
        // Keeps the spine inside the cell horizontally and below its top margin. Dot clips
        // anything left over.
        p.x = Mathf.Clamp(p.x, ox + 5f, ox + 58f);
        p.y = Mathf.Min(p.y, oy + 60f);
      }
      for (int s = 0; s < 8; s++) {
        // The first three segments are drawn in the darker twig colour and doubled one pixel to
        // the right, so the base of the branch looks thicker.
        LinePx(c, Mathf.RoundToInt(pts[s].x), Mathf.RoundToInt(pts[s].y), Mathf.RoundToInt(pts[s + 1].x), Mathf.RoundToInt(pts[s + 1].y), s < 3 ? PxTwig : PxTwig2, ox, oy);
        if (s < 3) LinePx(c, Mathf.RoundToInt(pts[s].x) + 1, Mathf.RoundToInt(pts[s].y), Mathf.RoundToInt(pts[s + 1].x) + 1, Mathf.RoundToInt(pts[s + 1].y), PxTwig, ox, oy);
      }
      // sub-branches, each ending in a flower
      int count = crown ? 8 : 9;
      for (int b = 0; b < count; b++) {
        // Spreads sub-branches along the spine with jitter. For b = 0 of 9 with F() = 0, frac =
        // 0.22 and si = round(1.76) = 2; for b = 8 the maximum is ≈ 0.22 + 0.7 * 8.7/9 ≈ 0.90,
        // giving si = 7.
        float frac = 0.22f + 0.7f * (b + (float)F() * 0.7f) / count;
        int si = Mathf.Clamp(Mathf.RoundToInt(frac * 8f), 2, 8);
        Vector2 a = pts[si];
        // Sub-branches alternate sides, angled 32–66° off the spine's final direction. Crown
        // branches instead point near 270°, so they hang down.
        float ang = dir + (b % 2 == 0 ? 1 : -1) * (32f + (float)F() * 34f);
        if (crown) ang = 270f + (b % 2 == 0 ? 1 : -1) * (6f + (float)F() * 28f);
        // Length shrinks as frac grows, by a factor of 1.15 - 0.5*frac, so branches near the tip
        // are shorter.
        float sub = (crown ? 10f + (float)F() * 18f : 8f + (float)F() * 12f) * (1.15f - frac * 0.5f);
        if (crown) sub = Mathf.Min(sub, a.y - oy - 3f); // keep sub-branch ends inside the cell
        Vector2 q = a + new Vector2(Mathf.Cos(ang * Mathf.Deg2Rad), Mathf.Sin(ang * Mathf.Deg2Rad)) * sub;
        // Clamps the branch end so a flower of radius fr centred there still fits inside the
        // Dot-clipped cell.
        q.x = Mathf.Clamp(q.x, ox + fr + 2f, ox + 61f - fr); q.y = Mathf.Clamp(q.y, oy + fr + 2f, oy + 61f - fr);
        LinePx(c, Mathf.RoundToInt(a.x), Mathf.RoundToInt(a.y), Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), PxTwig2, ox, oy);
        if (F() < (pendulous ? 0.85 : 0.30)) {
          // A leaf is three pixels just past the midpoint of the sub-branch, in one of two leaf
          // colours.
          int lx = Mathf.RoundToInt((a.x + q.x) * 0.5f), ly = Mathf.RoundToInt((a.y + q.y) * 0.5f);
          Color lc = F() < 0.5 ? PxLeafA : PxLeafB;
          Dot(c, lx, ly + 1, lc, ox, oy); Dot(c, lx + 1, ly + 2, lc, ox, oy); Dot(c, lx - 1, ly + 1, lc, ox, oy);
        }
        FlowerPx(c, Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), fr, rng, ox, oy, budShare);
        // small cluster around the sub-branch flower
        for (int j = 0; j < 3; j++) {
          // Each of up to three cluster flowers has a lower chance than the one before: lean *
          // 0.95, 0.77 and 0.59. Their radius is fr or fr-1, never below 2, and their offsets
          // reach ±1.5 fr.
          if (F() < lean * (0.95f - j * 0.18f))
            FlowerPx(c, Mathf.RoundToInt(q.x + (float)(F() - 0.5) * fr * 3f), Mathf.RoundToInt(q.y + (float)(F() - 0.5) * fr * 3f), Mathf.Max(2, fr - (int)(F() * 2)), rng, ox, oy, budShare);
        }
      }
      // The tip flower is drawn after the sub-branches, so it paints over them at the spine end.
      FlowerPx(c, Mathf.RoundToInt(pts[8].x), Mathf.RoundToInt(pts[8].y), fr, rng, ox, oy, budShare); // branch tip flower
      // lateral flowers along the spine
      for (int s = 2; s < 9; s++)
        for (int k = 0; k < 2; k++)
          if (F() < lean)
            FlowerPx(c, Mathf.RoundToInt(pts[s].x + (float)(F() - 0.5) * fr * 3f), Mathf.RoundToInt(pts[s].y + (float)(F() - 0.5) * fr * 1.5f), fr, rng, ox, oy, budShare);
    }

    // ---------------------------------------------------------------- noise -------------------

    private static float Hash(int x, int y, int seed) {
      // Integer hash of the lattice point and seed. It keeps the low 24 bits and divides by
      // 2^24-1, so the result lies in [0,1].
      int h = x * 374761393 + y * 668265263 + seed * 1274126177;
      h = (h ^ (int)((uint)h >> 13)) * 1274126177;
      return ((uint)(h ^ (int)((uint)h >> 16)) & 0xFFFFFFu) / 16777215f;
    }

    // Tileable value noise over a 128 px square with the given lattice period (along y, periodY
    // when it is given).
    private static float Noise(float x, float y, int period, int seed, int periodY = 0) {
      // Maps 0..128 px onto 0..period lattice cells. For coordinates in [0,128), ix stays in
      // 0..period-1; at 128 it reaches period and wraps to 0.
      if (periodY == 0) periodY = period;
      float fx = x / 128f * period, fy = y / 128f * periodY;
      int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy);
      float tx = fx - ix, ty = fy - iy;
      // Smoothstep weights 3t²-2t³ remove the visible creases that linear interpolation would
      // leave at lattice lines.
      tx = tx * tx * (3f - 2f * tx);
      ty = ty * ty * (3f - 2f * ty);
      // The lattice wraps by period (periodY along y), so the value at 128 px equals the value at
      // 0. C# % keeps the sign, so this only wraps correctly for non-negative coordinates.
      float a = Hash(ix % period, iy % periodY, seed);
      float b = Hash((ix + 1) % period, iy % periodY, seed);
      float c = Hash(ix % period, (iy + 1) % periodY, seed);
      float d = Hash((ix + 1) % period, (iy + 1) % periodY, seed);
      return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
    }

    // ---------------------------------------------------------------- bark --------------------

    public static Canvas2D BarkCanvas() {
      // Tiles at 128 px because every Noise call uses the full 128 px period and the streaks wrap
      // with % 128.
      var c = new Canvas2D(128, 128, null);
      Color dark = new Color(0.31f, 0.22f, 0.19f), light = new Color(0.42f, 0.31f, 0.26f);
      for (int y = 0; y < 128; y++)
      for (int x = 0; x < 128; x++) {
        // y has 4x and 2x fewer lattice cells, so features are stretched along y, giving lengthwise
        // grain that still wraps at 128 px. The weights sum to 1.
        float grain = Noise(x, y, 16, 1, 4) * 0.55f + Noise(x, y, 32, 2, 16) * 0.3f + Noise(x, y, 64, 3) * 0.15f;
        float blotch = Noise(x, y, 2, 5);
        // Mixes 80% grain and 20% large blotches, both in [0,1], into the dark-to-light bark ramp.
        Color col = Color.Lerp(dark, light, Mathf.Clamp01(grain * 0.8f + blotch * 0.2f));
        // Rounds each channel to 1/24 steps, which gives the flat pixel-art banding.
        col.r = Mathf.Round(col.r * 24f) / 24f;
        col.g = Mathf.Round(col.g * 24f) / 24f;
        col.b = Mathf.Round(col.b * 24f) / 24f;
        c.Set(x, y, col);
      }
      // short light horizontal streaks
      var rng = new System.Random(77);
      for (int row = 0; row < 11; row++)
        for (int j = 0; j < 3; j++) {
          // Eleven streak rows about 11 px apart, jittered by ±2. Adding 128 before % keeps the
          // row index non-negative when the jitter is negative.
          int y = (row * 11 + rng.Next(-2, 3) + 128) % 128;
          // Three streaks per row, starting 43 px apart plus up to 23 px of jitter. Each is 7–15
          // px long and wraps horizontally so the tile stays seamless.
          int x0 = (j * 43 + rng.Next(0, 24)) % 128;
          int len = 7 + rng.Next(9);
          for (int i = 0; i < len; i++) {
            int x = (x0 + i) % 128;
            // The first and last pixels of a streak blend only 0.2 toward the light colour, inner
            // pixels 0.38, which softens the ends.
            float k = i == 0 || i == len - 1 ? 0.2f : 0.38f;
            c.Set(x, y, Color.Lerp(c.Get(x, y), new Color(0.58f, 0.47f, 0.42f), k));
          }
        }
      return c;
    }

    public static Texture2D BarkTexture() {
      var t = BarkCanvas().ToTexture(true, TextureWrapMode.Repeat, FilterMode.Point);
      t.name = "sakura_bark";
      return t;
    }

    public static Texture2D BarkNormal(float strength = 0.9f) {
      // Rebuilds the bark canvas. Its noise and streak seed are fixed, so it has the same pattern
      // as BarkTexture and the normals line up with the albedo.
      Canvas2D src = BarkCanvas();
      int N = src.W;
      float H(int x, int y) {
        // Coordinates wrap, so differences at the edges read across the tile seam and the normal
        // map tiles like the albedo.
        Color col = src.Get((x % N + N) % N, (y % N + N) % N);
        return col.r * 0.3f + col.g * 0.59f + col.b * 0.11f;
      }
      Color[] px = new Color[N * N];
      for (int y = 0; y < N; y++)
        for (int x = 0; x < N; x++) {
          // Central differences of luminance give the slope. Brighter pixels to the left or below
          // tilt the normal toward +x or +y, and strength scales how far before normalising.
          float nx = (H(x - 1, y) - H(x + 1, y)) * strength;
          float ny = (H(x, y - 1) - H(x, y + 1)) * strength;
          Vector3 n = new Vector3(nx, ny, 1f).normalized;
          // Packs the unit normal from [-1,1] into [0,1] colour channels.
          px[y * N + x] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
        }
      // Created as a linear (non-sRGB) texture with mipmaps, so the encoded vectors are not
      // gamma-converted. Apply(true) builds the mip chain.
      var t = new Texture2D(N, N, TextureFormat.RGBA32, true, true) { name = "sakura_bark_n" };
      t.wrapMode = TextureWrapMode.Repeat;
      t.filterMode = FilterMode.Point;
      t.SetPixels(px);
      t.Apply(true);
      return t;
    }

    // Reads a (possibly non-readable) texture back to the CPU through a temporary render target.
    private static Color[] ReadBack(Texture t, out int w, out int h) {
      w = t.width;
      h = t.height;
      // The temporary target is ARGB32 and linear, so the copy is read back without an sRGB
      // conversion.
      RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
      try {
        Graphics.Blit(t, rt);
        RenderTexture prev = RenderTexture.active;
        // ReadPixels reads from the active render target, so rt must be active during the read.
        // The previous target is restored afterwards.
        RenderTexture.active = rt;
        var tmp = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
        tmp.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
        tmp.Apply();
        RenderTexture.active = prev;
        Color[] px = tmp.GetPixels();
        UnityEngine.Object.Destroy(tmp);
        return px;
      } finally {
        // Releases the temporary target even when the blit or read throws.
        RenderTexture.ReleaseTemporary(rt);
      }
    }

    // Builds a tiling bark from a window of the vanilla bark texture: picks the window with the
    // least moss, least transparency and most fine detail, blends it into a seamless tile, then
    // (unless style 3 or 4) flattens large-scale shading and row banding, grades it and adds a
    // few light flecks. A normal map is derived from the result.
    public static bool VanillaBark(Texture mainTex, Texture bumpTex, int style, int seed,
        out Texture2D albedo, out Texture2D normal) {
      albedo = null; normal = null;
      if (mainTex == null) return false;
      float Luma(Color col) => col.r * 0.3f + col.g * 0.59f + col.b * 0.11f;
      try {
        Color[] src = ReadBack(mainTex, out int w, out int h);
        float lumaSum = 0f; int lumaCount = 0;
        // Averages the luminance of every 7th source pixel, using only those with alpha above 0.9.
        // The last grading step matches this level, or 0.1 when no pixel is opaque enough.
        for (int i = 0; i < src.Length; i += 7) {
          Color s = src[i];
          if (s.a > 0.9f) { lumaSum += Luma(s); lumaCount++; }
        }
        float srcLuma = lumaCount > 0 ? lumaSum / lumaCount : 0.1f;
        const int N = 40;
        const int K = 1;
        // The window is 80 px of source; with K = 1, sample reads one source pixel per tile pixel.
        // The window is twice the 40 px tile because the seam blend needs both halves.
        int win = N * 2 * K;
        if (w < win || h < win) return false;

        int bestX = 0, bestY = 0;
        float bestScore = 1e9f;
        for (int wy = 0; wy <= h - win; wy += 16)
          for (int wx = style == 2 ? (int)(w * 0.4f) : 0; wx <= w - win; wx += 16) {
            float stepX = 0f, stepY = 0f; int steps = 0;
            float moss = 0f, alpha = 0f, sum = 0f, sumSq = 0f; int count = 0;
            float[] rowSum = new float[win / 2 + 1];
            int[] rowCount = new int[win / 2 + 1];
            // Sampling every second pixel gives 40x40 samples per window. rowSum gets one slot per
            // sampled row, index (y-wy)/2 in 0..39.
            for (int y = wy; y < wy + win; y += 2)
              for (int x = wx; x < wx + win; x += 2) {
                Color p = src[y * w + x];
                moss += Mathf.Max(0f, p.g - Mathf.Max(p.r, p.b));
                alpha += p.a;
                float l = Luma(p);
                sum += l; sumSq += l * l; count++;
                rowSum[(y - wy) / 2] += l; rowCount[(y - wy) / 2]++;
                if (x + 2 < wx + win && y + 2 < wy + win) {
                  float right = Luma(src[y * w + x + 2]);
                  float down = Luma(src[(y + 2) * w + x]);
                  float div = Mathf.Max(0.01f, l);
                  // Relative luminance step to the right and downward neighbour, capped at 0.25
                  // per pair so a few hard edges cannot dominate. The divisor floor of 0.01 avoids
                  // dividing by black.
                  stepX += Mathf.Min(0.25f, Mathf.Abs(right - l) / div);
                  stepY += Mathf.Min(0.25f, Mathf.Abs(down - l) / div);
                  steps += 2;
                }
              }
            float mean = sum / count;
            float sd = Mathf.Sqrt(Mathf.Max(0f, sumSq / count - mean * mean));
            float rowDev = 0f;
            for (int r = 0; r < rowSum.Length; r++)
              if (rowCount[r] > 0) rowDev = Mathf.Max(rowDev, Mathf.Abs(rowSum[r] / rowCount[r] - mean));
            float rowPenalty = rowDev / Mathf.Max(0.01f, mean) * 1.5f;
            // Lower is better. Green excess counts ×4 and transparency ×2, while fine detail is
            // subtracted ×12. Row banding and a difference between horizontal and vertical detail
            // add penalties. Example: an opaque, moss-free window with every relative step 0.1, no
            // row deviation and equal stepX and stepY scores -0.1*12 = -1.2.
            float score = moss / count * 4f + (1f - alpha / count) * 2f - (stepX + stepY) / Mathf.Max(1, steps) * 12f
                          + rowPenalty + Mathf.Abs(stepX - stepY) / Mathf.Max(0.001f, stepX + stepY) * 1.5f;
            // Diagnostic logging only for style 0 and only for windows on a 64 px grid.
            if (HomesteadPlugin.Log != null && style == 0 && wy % 64 == 0 && wx % 64 == 0)
              HomesteadPlugin.Log.LogInfo(string.Format("bark window ({0},{1}) moss {2:F3} sd/mean {3:F2} rowDev/mean {4:F2} score {5:F2}",
                wx, wy, moss / count, sd / Mathf.Max(0.01f, mean), rowDev / Mathf.Max(0.01f, mean), score));
            if (score < bestScore) { bestScore = score; bestX = wx; bestY = wy; }
          }
        if (style == 0)
          HomesteadPlugin.Log.LogInfo(string.Format("bark window chosen ({0},{1}) score {2:F2} of source {3}x{4}", bestX, bestY, bestScore, w, h));

        // seamless tile: cross-fade the four quadrants of the chosen window
        Color[] px = new Color[N * N];
        Func<int, int, Color> sample = (x, y) => {
          float r = 0f, g = 0f, b = 0f;
          for (int i = 0; i < K; i++)
            for (int j = 0; j < K; j++) {
              Color s = src[(bestY + y * K + i) * w + bestX + x * K + j];
              r += s.r; g += s.g; b += s.b;
            }
          float inv = 1f / (K * K);
          return new Color(r * inv, g * inv, b * inv, 1f);
        };
        for (int y = 0; y < N; y++)
          for (int x = 0; x < N; x++) {
            float fx = (float)x / N, fy = (float)y / N;
            // Cross-fade of the window's four quadrants. At tile x = 0 the colour comes from
            // window column N, and at x = N-1 mostly from column N-1, which are neighbours in the
            // source. Opposite tile edges therefore meet without a seam; the same holds for y.
            Color col = Color.Lerp(Color.Lerp(sample(x + N, y + N), sample(x, y + N), fx),
                                   Color.Lerp(sample(x + N, y), sample(x, y), fx), fy);
            col.a = 1f;
            // Green may exceed the larger of red and blue by at most 2%, which removes moss tint
            // left in the crop.
            float gCap = Mathf.Max(col.r, col.b) * 1.02f; // no green above the other channels
            if (col.g > gCap) col.g = gCap;
            px[y * N + x] = col;
          }

        bool raw = style == 3;
        bool keepTone = style == 4;
        if (!raw && !keepTone) {
          // high-pass: subtract a wrapped 15 px box blur and add back the mean colour
          int rad = 7;
          Color[] tmp = new Color[N * N];
          Color[] blur = new Color[N * N];
          for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++) {
              float r = 0f, g = 0f, b = 0f;
              for (int o = -rad; o <= rad; o++) {
                Color s = px[y * N + ((x + o) % N + N) % N];
                r += s.r; g += s.g; b += s.b;
              }
              tmp[y * N + x] = new Color(r, g, b) / (2 * rad + 1);
            }
          for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++) {
              float r = 0f, g = 0f, b = 0f;
              for (int o = -rad; o <= rad; o++) {
                Color s = tmp[((y + o) % N + N) % N * N + x];
                r += s.r; g += s.g; b += s.b;
              }
              blur[y * N + x] = new Color(r, g, b) / (2 * rad + 1);
            }
          float mr = 0f, mg = 0f, mb = 0f;
          foreach (Color s in px) { mr += s.r; mg += s.g; mb += s.b; }
          mr /= px.Length; mg /= px.Length; mb /= px.Length;
          for (int i = 0; i < px.Length; i++) {
            Color s = px[i], bl = blur[i];
            // Channels are floored at 0.002 so later divisions by luminance stay finite.
            px[i] = new Color(Mathf.Max(0.002f, s.r - bl.r + mr), Mathf.Max(0.002f, s.g - bl.g + mg), Mathf.Max(0.002f, s.b - bl.b + mb), 1f);
          }
        }
        if (!raw && !keepTone) {
          // even out row brightness
          float meanL = 0f;
          for (int i = 0; i < px.Length; i++) meanL += Luma(px[i]);
          meanL /= px.Length;
          for (int y = 0; y < N; y++) {
            float rowL = 0f;
            for (int x = 0; x < N; x++) rowL += Luma(px[y * N + x]);
            rowL /= N;
            // Scales each row toward the tile's mean luminance, with gain limited to 0.6–1.6.
            // Example: meanL 0.2 and rowL 0.1 would want 2.0 but get 1.6.
            float gain = Mathf.Clamp(meanL / Mathf.Max(0.002f, rowL), 0.6f, 1.6f);
            for (int x = 0; x < N; x++) {
              Color s = px[y * N + x];
              px[y * N + x] = new Color(s.r * gain, s.g * gain, s.b * gain, 1f);
            }
          }
        }

        // grade: desaturate, stretch contrast around the mean and tint
        float avgR = 0f, avgG = 0f, avgB = 0f;
        foreach (Color s in px) { avgR += s.r; avgG += s.g; avgB += s.b; }
        avgR /= px.Length; avgG /= px.Length; avgB /= px.Length;
        float avgL = avgR * 0.3f + avgG * 0.59f + avgB * 0.11f;
        // Style 1 gets an almost neutral tint; other styles are warmed with more red and less
        // blue.
        Color tint = style == 1 ? new Color(1.03f, 0.98f, 0.95f) : new Color(1.22f, 0.95f, 0.8f);
        float level = raw ? 1f : 0.8f;
        float contrast = keepTone | raw ? 1f : 1.4f;
        // For raw style the loop condition is false from the start, so no grading runs.
        for (int i = 0; i < px.Length && !raw; i++) {
          Color s = px[i];
          float l = Luma(s);
          // Pushes luminance away from the mean by contrast, clamped to 0.5–1.7 × avgL, then turns
          // that into a gain. Example: avgL 0.2 and l 0.3 give target 0.2 + 0.1*1.4 = 0.34, which
          // equals the upper clamp, so gain ≈ 1.13.
          float gain = Mathf.Clamp(avgL + (l - avgL) * contrast, avgL * 0.5f, avgL * 1.7f) / Mathf.Max(0.002f, l);
          // Keeps 45% of each channel's distance from grey, then applies gain, tint and level.
          s.r = Mathf.Lerp(l, s.r, 0.45f) * gain * tint.r * level;
          s.g = Mathf.Lerp(l, s.g, 0.45f) * gain * tint.g * level;
          s.b = Mathf.Lerp(l, s.b, 0.45f) * gain * tint.b * level;
          px[i] = s;
        }
        if (!raw) {
          // match the source's average brightness
          float outL = 0f;
          foreach (Color s in px) outL += Luma(s);
          outL /= px.Length;
          // Rescales so the tile's average luminance is 5% above the opaque source average,
          // undoing the overall brightness change of the steps above.
          float gain = srcLuma * 1.05f / Mathf.Max(0.002f, outL);
          for (int i = 0; i < px.Length; i++) {
            Color s = px[i];
            px[i] = new Color(s.r * gain, s.g * gain, s.b * gain, 1f);
          }
        }

        // a few short light flecks
        var rng = new System.Random(seed);
        int flecks = raw ? 0 : 8;
        for (int f = 0; f < flecks; f++) {
          int startX = rng.Next(N);
          int startY = rng.Next(N);
          int len = 1 + rng.Next(4);
          float amount = 0.18f + (float)rng.NextDouble() * 0.25f;
          // Each fleck is a horizontal run of 1–4 px at 18–43% strength. It has a 12% chance of
          // being two rows thick and a 30% chance of skipping its middle pixel; end pixels apply
          // half strength.
          int thick = rng.Next(100) < 12 ? 2 : 1;
          bool gap = rng.Next(100) < 30;
          int mid = len / 2;
          for (int j = 0; j < len; j++) {
            if (gap && j == mid) continue;
            float fade = j == 0 || j == len - 1 ? 0.5f : 1f;
            int row = (startY + j * (rng.Next(100) < 8 ? 1 : 0) / 6) % N;
            for (int t = 0; t < thick; t++) {
              int x = (startX + j) % N;
              int y = (row + t) % N;
              Color s = px[y * N + x];
              // The lit colour roughly doubles each channel with a slight warm bias, and Lerp
              // moves only part of the way there.
              Color lit = new Color(s.r * 2.1f + 0.02f, s.g * 2f + 0.018f, s.b * 1.9f + 0.016f);
              px[y * N + x] = Color.Lerp(s, lit, amount * fade);
            }
          }
        }

        // Linear colour space, repeat wrap and mipmaps. Filtering follows the source texture so
        // the tile matches the look of the surrounding vanilla bark.
        albedo = new Texture2D(N, N, TextureFormat.RGBA32, true, true) { name = "sakura_bark_vanillabase" };
        albedo.wrapMode = TextureWrapMode.Repeat;
        albedo.filterMode = mainTex.filterMode;
        albedo.anisoLevel = 2;
        albedo.SetPixels(px);
        albedo.Apply(true);

        // Wrapped luminance lookup so the normal map tiles with the albedo. bump 3 makes this
        // relief stronger than BarkNormal's default of 0.9.
        Func<int, int, float> height = (x, y) => Luma(px[(y % N + N) % N * N + (x % N + N) % N]);
        float bump = 3f;
        Color[] nrm = new Color[N * N];
        for (int y = 0; y < N; y++)
          for (int x = 0; x < N; x++) {
            Vector3 n = new Vector3((height(x - 1, y) - height(x + 1, y)) * bump, (height(x, y - 1) - height(x, y + 1)) * bump, 1f).normalized;
            nrm[y * N + x] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
          }
        normal = new Texture2D(N, N, TextureFormat.RGBA32, true, true) { name = "sakura_bark_vanillabase_n" };
        normal.wrapMode = TextureWrapMode.Repeat;
        normal.filterMode = mainTex.filterMode;
        normal.SetPixels(nrm);
        normal.Apply(true);
        return true;
      } catch (Exception e) {
        // Any failure in read-back, scoring or texture creation ends here. The method returns
        // false, and the message states that the painted bark is used instead.
        HomesteadPlugin.Log.LogWarning("Sakura: vanilla-based bark failed (" + e.Message + "), painted bark is used");
        return false;
      }
    }

    // ---------------------------------------------------------------- pot and soil ------------

    public static Texture2D PotTexture() {
      var c = new Canvas2D(64, 64, null);
      var rng = new System.Random(5);
      for (int y = 0; y < 64; y++)
      for (int x = 0; x < 64; x++) {
        // Noise is sampled at x*2, so the 64 px texture covers the full 128 px noise period and
        // tiles seamlessly with Repeat.
        float n = Noise(x * 2, y * 2, 8, 9) * 0.6f + Noise(x * 2, y * 2, 16, 4) * 0.4f;
        Color col = Color.Lerp(new Color(0.22f, 0.2f, 0.19f), new Color(0.35f, 0.31f, 0.28f), n);
        // About 1% of pixels get a faint lighter speck.
        if (rng.Next(100) < 1) col = Color.Lerp(col, new Color(0.4f, 0.35f, 0.3f), 0.22f);
        // Channels are rounded to 1/16 steps, coarser than the bark's 1/24.
        col.r = Mathf.Round(col.r * 16f) / 16f;
        col.g = Mathf.Round(col.g * 16f) / 16f;
        col.b = Mathf.Round(col.b * 16f) / 16f;
        c.Set(x, y, col);
      }
      var t = c.ToTexture(true, TextureWrapMode.Repeat, FilterMode.Point);
      t.name = "sakura_pot";
      return t;
    }

    public static Texture2D SoilTexture() {
      var c = new Canvas2D(64, 64, null);
      var rng = new System.Random(8);
      for (int y = 0; y < 64; y++)
      for (int x = 0; x < 64; x++) {
        // Same doubled coordinates as the pot, so the base noise spans one full period across 64
        // px.
        float n = Noise(x * 2, y * 2, 16, 3);
        c.Set(x, y, Color.Lerp(new Color(0.11f, 0.08f, 0.06f), new Color(0.24f, 0.16f, 0.1f), n));
      }
      // moss tufts
      for (int i = 0; i < 16; i++) {
        // Tuft centres fall in 8..55 and spread is 2..6 px. Each of the 24 dots lands within
        // ±spread of the centre, so tufts stay inside the texture.
        float mx = 8 + rng.Next(48);
        float my = 8 + rng.Next(48);
        float spread = 2 + rng.Next(5);
        for (int j = 0; j < 24; j++) {
          float px = mx + (float)(rng.NextDouble() - 0.5) * spread * 2f;
          float py = my + (float)(rng.NextDouble() - 0.5) * spread * 2f;
          c.FillRect(px, py, px + 1.6f, py + 1.6f, rng.Next(2) == 0 ? new Color(0.19f, 0.29f, 0.12f) : new Color(0.28f, 0.39f, 0.17f));
        }
      }
      // pebbles
      for (int i = 0; i < 5; i++) {
        // Five 2x2 grey pebbles at random positions, drawn after the moss so they cover it where
        // they overlap.
        float px = rng.Next(64);
        float py = rng.Next(64);
        c.FillRect(px, py, px + 2f, py + 2f, new Color(0.36f, 0.34f, 0.32f));
      }
      // Uses clamped wrap, unlike the pot. The moss and pebbles are not wrapped, so this texture
      // is not meant to tile.
      var t = c.ToTexture(true, TextureWrapMode.Clamp, FilterMode.Point);
      t.name = "sakura_soil";
      return t;
    }
  }
}
