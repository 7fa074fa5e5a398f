/*
 * Rasterises antialiased shapes into a flat row-major Color array of W by H pixels. Each shape
 * method clips a pixel bounding box to the canvas and works out a fractional coverage per pixel
 * from its own geometry: area overlap, a distance ramp or 4x4 supersampling. It then hands that
 * coverage to Blend, which composites straight-alpha source-over and drops off-canvas pixels.
 * Foreach rewrites pixels through a callback without blending. ToTexture and ToSprite upload the
 * buffer to Unity, where SetPixels makes row 0 the texture's bottom row.
 */
using System;
using UnityEngine;

namespace HomesteadPack
{
    // A small software rasteriser over a single Color buffer. Colours are straight-alpha;
    // every shape is blended source-over with an antialiased coverage value.
    internal sealed class Canvas2D
    {
        public readonly int W;
        public readonly int H;
        /// <summary>
        /// Pixel (x, y) lives at index y * W + x. Pixels returns this same array, so writes through
        /// it change the canvas directly.
        /// </summary>
        private readonly Color[] _px;

        public Canvas2D(int w, int h, Color? fill = null)
        {
            W = w;
            H = h;
            // Without a fill, every pixel keeps the default Color, with all channels zero, which
            // is fully transparent.
            _px = new Color[w * h];
            if (fill.HasValue)
                for (int i = 0; i < _px.Length; i++) _px[i] = fill.Value;
        }

        public Color[] Pixels => _px;

        public static Canvas2D FromPixels(int w, int h, Color[] px)
        {
            Canvas2D c = new Canvas2D(w, h);
            // Copies only the smaller of the two lengths, so a short source leaves the remaining
            // pixels transparent and a long one is truncated.
            Array.Copy(px, c._px, Math.Min(px.Length, c._px.Length));
            return c;
        }

        /// <summary>
        /// Unlike Set, there is no range check here, so the coordinates must lie inside the canvas.
        /// </summary>
        public Color Get(int x, int y) => _px[y * W + x];

        public void Set(int x, int y, Color col)
        {
            // Overwrites the pixel outright with no blending, and silently ignores coordinates
            // outside the canvas.
            if (x >= 0 && y >= 0 && x < W && y < H) _px[y * W + x] = col;
        }

        // Source-over with external coverage in [0,1] (antialiasing mask).
        private void Blend(int x, int y, Color col, float cover)
        {
            // The effective source alpha is the colour's alpha times the coverage. The result
            // alpha is a + da(1 - a), and the colour is the alpha-weighted mix divided by that
            // alpha, so the buffer stays straight-alpha. Example: a = 0.5 over an opaque pixel
            // gives oa = 1 and a colour of half source, half destination.
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            float a = Mathf.Clamp01(col.a * cover);
            if (a <= 0f) return;
            Color d = _px[y * W + x];
            float oa = a + d.a * (1f - a);
            if (oa <= 0f) return;
            _px[y * W + x] = new Color(
                (col.r * a + d.r * d.a * (1f - a)) / oa,
                (col.g * a + d.g * d.a * (1f - a)) / oa,
                (col.b * a + d.b * d.a * (1f - a)) / oa,
                oa);
        }

        public void FillRect(float x0,float y0,float x1,float y1, Color c)
        {
            // The range takes in every pixel the float rectangle touches, clipped to the canvas.
            // The upper bounds ix1 and iy1 are exclusive.
            int ix0 = Mathf.Max(0, Mathf.FloorToInt(x0)), ix1 = Mathf.Min(W, Mathf.CeilToInt(x1));
            int iy0 = Mathf.Max(0, Mathf.FloorToInt(y0)), iy1 = Mathf.Min(H, Mathf.CeilToInt(y1));
            for (int py = iy0; py < iy1; py++)
            for (int px = ix0; px < ix1; px++)
            {
                // Coverage is the overlap of the unit pixel square with the rectangle on each
                // axis, so pixels on the edge get fractional alpha. Example: x0 = 2.25 gives pixel
                // 2 a cx of 3 - 2.25 = 0.75.
                float cx = Mathf.Clamp01(Mathf.Min(px + 1f, x1) - Mathf.Max(px, x0));
                float cy = Mathf.Clamp01(Mathf.Min(py + 1f, y1) - Mathf.Max(py, y0));
                Blend(px, py, c, cx * cy);
            }
        }

        public void FillEllipse(float cx,float cy,float rx,float ry, Color c)
        {
            // The box is padded by one pixel for the soft edge. These bounds are inclusive, unlike
            // FillRect's.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(cx - rx - 1f)), x1 = Mathf.Min(W - 1, Mathf.CeilToInt(cx + rx + 1f));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(cy - ry - 1f)), y1 = Mathf.Min(H - 1, Mathf.CeilToInt(cy + ry + 1f));
            for (int py = y0; py <= y1; py++)
            for (int px = x0; px <= x1; px++)
            {
                // d is the elliptical distance of the pixel centre, scaled by the radii, so the
                // boundary lies at d = 1.
                float dx = (px + 0.5f - cx) / rx, dy = (py + 0.5f - cy) / ry;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float aaS = 1f / Mathf.Min(rx, ry);                    // one-pixel-wide ramp in d-space
                // Coverage is 0.5 exactly on the boundary and ramps to 1 and 0 across about one
                // pixel along the smaller radius, so the ramp is wider along the longer axis.
                // Example: r = 10 and d = 0.95 give 0.05 / 0.1 + 0.5 = 1.
                float cover = Mathf.Clamp01((1f - d) / aaS + 0.5f);
                if (cover > 0f) Blend(px, py, c, cover);
            }
        }

        public void FillCircle(float cx,float cy,float r, Color c) => FillEllipse(cx, cy, r, r, c);

        // Thick segment with rounded caps, soft edges.
        public void Line(float ax,float ay,float bx,float by,float width, Color c)
        {
            float hw = width * 0.5f;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(ax, bx) - hw - 1f));
            int x1 = Mathf.Min(W - 1, Mathf.CeilToInt(Mathf.Max(ax, bx) + hw + 1f));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(ay, by) - hw - 1f));
            int y1 = Mathf.Min(H - 1, Mathf.CeilToInt(Mathf.Max(ay, by) + hw + 1f));
            float vx = bx - ax, vy = by - ay, len2 = vx * vx + vy * vy;
            for (int py = y0; py <= y1; py++)
            for (int px = x0; px <= x1; px++)
            {
                float wx = px + 0.5f - ax, wy = py + 0.5f - ay;
                // The pixel centre is projected onto AB with t clamped to [0,1]. Past either end
                // the nearest point is that endpoint, which gives the rounded caps. A zero-length
                // segment uses A alone and draws a dot.
                float t = len2 > 0f ? Mathf.Clamp01((wx * vx + wy * vy) / len2) : 0f;
                float ex = wx - vx * t, ey = wy - vy * t;
                float dist = Mathf.Sqrt(ex * ex + ey * ey);
                // Coverage is 1 within hw - 0.5 of the segment and falls to 0 at hw + 0.5.
                // Example: width 2 and dist 1 give 0.5.
                float cover = Mathf.Clamp01(hw - dist + 0.5f);
                if (cover > 0f) Blend(px, py, c, cover);
            }
        }

        public void FillTriangle(Vector2 a, Vector2 b, Vector2 c, Color col)
        {
            // 4x4 sub-pixel coverage test per pixel.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
            int x1 = Mathf.Min(W - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
            int y1 = Mathf.Min(H - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
            for (int py = y0; py <= y1; py++)
            for (int px = x0; px <= x1; px++)
            {
                // Coverage is the fraction of the 16 quarter-pixel sample points that fall inside
                // the triangle, so edge alpha moves in steps of 1/16.
                int n = 0;
                for (int j = 0; j < 4; j++)
                for (int i = 0; i < 4; i++)
                    if (Inside(new Vector2(px + (i + 0.5f) / 4f, py + (j + 0.5f) / 4f), a, b, c)) n++;
                if (n > 0) Blend(px, py, col, n / 16f);
            }
        }

        private static bool Inside(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // Each d is the cross-product sign of p against one edge. A point counts as inside
            // when no two signs disagree, so either winding order works and points lying exactly
            // on an edge count as inside.
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0, hasPos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(hasNeg && hasPos);
        }

        // Per-pixel callback: f(x, y, current) → new. Used for gradients and painted noise.
        public void Foreach(Func<int, int, Color, Color> f)
        {
            // Visits pixels in index order. The callback receives the current colour, so shapes
            // drawn earlier are visible to it, and whatever it returns is stored as is, with no
            // blending.
            for (int py = 0; py < H; py++)
            for (int px = 0; px < W; px++)
                _px[py * W + px] = f(px, py, _px[py * W + px]);
        }

        public Texture2D ToTexture(bool mipmaps = false, TextureWrapMode wrap = TextureWrapMode.Clamp,
            FilterMode filter = FilterMode.Bilinear)
        {
            // RGBA32 holds 8 bits per channel, so the float colours are quantised on upload.
            // Passing false as the second argument to Apply keeps the texture readable on the CPU.
            Texture2D t = new Texture2D(W, H, TextureFormat.RGBA32, mipmaps);
            t.wrapMode = wrap;
            t.filterMode = filter;
            t.SetPixels(_px);
            t.Apply(mipmaps, false);
            return t;
        }

        public Sprite ToSprite(Vector4? border = null, float pixelsPerUnit = 100f)
        {
            // Each call creates a new texture. The pivot is the centre, and the border sets the
            // 9-slice insets as left, bottom, right and top, with zero meaning no slicing.
            Texture2D t = ToTexture();
            return Sprite.Create(t, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), pixelsPerUnit,
                0, SpriteMeshType.FullRect, border ?? Vector4.zero);
        }
    }
}
