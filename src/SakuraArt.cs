/*
 * Generates the cherry-blossom textures and inventory icons at runtime by painting Canvas2D
 * images, and recolours existing leaf and bark images into sakura colours. A small value-noise
 * function feeds the noise-driven palettes and the bark painter. The Recolor and Crop methods each
 * read a source canvas's pixels and return a new canvas built from a fresh colour array. The icon
 * painters layer shapes in call order, so later shapes cover earlier ones, and they share a set of
 * static colours. Every random generator uses a fixed seed, so each call gives the same image; the
 * only shared state is the read-only colours.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HomesteadPack
{
    // Cherry-blossom sprites and materials, painted at runtime.
    internal static class SakuraArt
    {
        // ---- procedural value noise ------------------------------------------------

        private static float Hash(int x, int y)
        {
            // Mixes the two grid coordinates into one integer, then scrambles the bits with shifts
            // and another multiply so that neighbouring cells get unrelated values.
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Keeps the low 24 bits and divides by their maximum, so the result always lies in
            // 0..1.
            return ((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
        }

        /// <summary>
        /// Value noise: the offsets shift the sample point so different seeds read different parts
        /// of the same noise field, and the result stays in 0..1 because it blends four Hash
        /// values.
        /// </summary>
        private static float N(float x, float y, float ox, float oy)
        {
            x += ox; y += oy;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // Smoothstep fade (3t² − 2t³) flattens the blend at cell edges, so the noise has no
            // visible creases on the grid lines.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(x0, y0), b = Hash(x0 + 1, y0), c = Hash(x0, y0 + 1), d = Hash(x0 + 1, y0 + 1);
            // Bilinear blend of the four corner values: first along x on both rows, then between
            // the rows along y.
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        // Multi-stop palette driven by two octaves of noise (brightest on top).
        private static Canvas2D Palette(int size, Color[] pal, float scale, int seed, float contrast = 1f)
        {
            // The white fill is always overwritten, because the callback returns an opaque colour
            // for every pixel.
            var c = new Canvas2D(size, size, Color.white);
            c.Foreach((x, y, _) =>
            {
                float u = x / (float)size, v = y / (float)size;
                // Weights of 0.7 and 0.3 keep the sum of the two octaves in 0..1; the second
                // octave is three times finer and uses its own offsets.
                float n = N(u * scale, v * scale, seed * 7.1f, seed * 3.3f) * 0.7f
                        + N(u * scale * 3f, v * scale * 3f, seed * 1.9f, seed * 5.7f) * 0.3f;
                // Stretches the noise around 0.5 by the contrast factor, then maps it onto the
                // palette stops. For example, with four colours, n = 0.6 and contrast 2.2 give
                // (0.1·2.2 + 0.5)·3 = 2.16.
                n = Mathf.Clamp01((n - 0.5f) * contrast + 0.5f) * (pal.Length - 1);
                // Capping at Length − 2 lets n equal the last stop: 3.0 gives i = 2 and a blend of
                // 1, which is the last colour. The palette needs at least two entries. With 2.16,
                // i = 2 and pal[2] and pal[3] are blended at 0.16.
                int i = Mathf.Min(pal.Length - 2, Mathf.FloorToInt(n));
                var col = Color.Lerp(pal[i], pal[i + 1], n - i);
                col.a = 1f;
                return col;
            });
            return c;
        }

        // ---- textures --------------------------------------------------------------

        public static Canvas2D Blossom(bool dark)
        {
            var pal = dark
                ? new[] { new Color(.78f, .38f, .55f), new Color(.93f, .52f, .69f), new Color(.98f, .66f, .79f), new Color(.88f, .45f, .62f) }
                : new[] { new Color(.96f, .68f, .80f), new Color(1f, .80f, .88f), new Color(1f, .90f, .94f), new Color(.98f, .74f, .84f) };
            // Only the palette and the seed (11 or 5) differ between the dark and light versions;
            // the size, scale and contrast are shared.
            return Palette(64, pal, 4f, dark ? 11 : 5, 2.2f);
        }

        // Bark on the whole trunk.
        public static Canvas2D Bark()
        {
            var c = new Canvas2D(128, 128, Color.white);
            c.Foreach((x, y, _) =>
            {
                float u = x / 128f, v = y / 128f;
                // x is scaled by 8 and 22 but y only by 2 and 6, so the noise changes much faster
                // across the texture than along it, which gives long vertical ridges.
                float ridges = N(u * 8f, v * 2f, 3.3f, 8.1f) * .6f + N(u * 22f, v * 6f, 1.1f, 2.2f) * .4f;
                var shade = new Color(.22f, .14f, .10f);
                var lit = new Color(.58f, .38f, .22f);
                // Ridges at 0.25 or below give full shade, and 0.776 or above give full lit
                // colour; smoothstep eases the band in between.
                var col = Color.Lerp(shade, lit, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ridges - .25f) * 1.9f)));
                // a little moss at the base
                float moss = Mathf.Clamp01((.22f - v) / .12f) * Mathf.Clamp01(N(u * 6f, v * 9f, 9.1f, 4.4f) * 1.6f - .1f);
                // Moss strength falls from full at v ≤ 0.10 to none at v ≥ 0.22, masked by its own
                // noise, and is never more than 85 percent.
                col = Color.Lerp(col, new Color(.30f, .38f, .14f), moss * .85f);
                col.a = 1f;
                return col;
            });
            // height marks (orange ring-mark lines)
            var rnd = new System.Random(77);
            for (int i = 0; i < 30; i++)
            {
                // The marks start at y 30..128 and x 0..128; with seed 77, the same 30 marks
                // appear on every call.
                float gx = (float)rnd.NextDouble() * 128f, gy = 30f + (float)rnd.NextDouble() * 98f;
                float len = 6f + (float)rnd.NextDouble() * 12f;
                c.Line(gx, gy, gx + len, gy, 1.4f, new Color(.76f, .55f, .38f, .45f));
                // The same mark is drawn again 128 px to the left, so a mark that runs past the
                // right edge continues from the left edge and the texture wraps around without a
                // seam.
                c.Line(gx - 128f, gy, gx - 128f + len, gy, 1.4f, new Color(.76f, .55f, .38f, .45f));
            }
            return c;
        }

        // Leaf atlas: 4 pink blossom cards (transparent background).
        public static Canvas2D LeafAtlas()
        {
            // A transparent background leaves everything between the flowers see-through.
            var c = new Canvas2D(256, 256, new Color(0, 0, 0, 0));
            var pal = new[] { new Color(1f, .86f, .89f), new Color(1f, .72f, .77f), new Color(.99f, .60f, .68f),
                              new Color(.95f, .48f, .60f), new Color(.82f, .38f, .58f) };
            var wood = new Color(.34f, .22f, .15f);
            for (int cell = 0; cell < 4; cell++)
            {
                var rnd = new System.Random(1300 + cell * 11);
                // The 256 px atlas is split into a 2×2 grid of 128 px cells: cell 0 at (0,0), 1 at
                // (128,0), 2 at (0,128) and 3 at (128,128). Each cell has its own fixed seed.
                float ox = cell % 2 * 128f, oy = cell / 2 * 128f;
                float cx = ox + 64f, cy = oy + 64f;
                for (int t = 0; t < 3; t++) // branch twig in the middle
                {
                    float a = (float)rnd.NextDouble() * 6.283f;
                    c.Line(cx, cy, cx + Mathf.Cos(a) * 44f, cy + Mathf.Sin(a) * 40f, 2.4f, wood);
                }
                int flowers = 9;
                for (int f = 0; f < flowers; f++)
                {
                    // Each flower turns by a fixed step of 2.399 rad plus up to 0.5 rad of jitter,
                    // so the nine flowers spiral around the centre instead of lining up.
                    var ang = f * 2.399f + (float)rnd.NextDouble() * .5f;
                    // The square root spreads the flowers evenly by area: f = 0 sits about 10.4 px
                    // from the centre, and f = 8 sits about 42.8 px away.
                    var rad = Mathf.Sqrt((f + .5f) / flowers) * 44f;
                    float fx = cx + Mathf.Cos(ang) * rad, fy = cy + Mathf.Sin(ang) * rad * .9f;
                    float r = 15f + (float)rnd.NextDouble() * 7f;
                    // Scaling by 4.99 and truncating gives indices 0..4, so all five palette
                    // colours can be chosen.
                    var col = pal[(int)((float)rnd.NextDouble() * 4.99f)];
                    Blossom(c, fx, fy, r, col, (float)rnd.NextDouble() * 6.283f);
                }
            }
            return c;
        }

        // One five-petal flower.
        private static void Blossom(Canvas2D c, float x, float y, float r, Color col, float rot)
        {
            // The shadow tone cuts green most (×0.66) and red least (×0.8), and the highlight
            // brightens each channel but caps it at 1.
            var dk = new Color(col.r * .8f, col.g * .66f, col.b * .76f, 1f);
            var hi = new Color(Mathf.Min(1f, col.r * 1.04f + .05f), Mathf.Min(1f, col.g + .12f), Mathf.Min(1f, col.b + .10f), 1f);
            for (int i = 0; i < 5; i++) // back petals (darker)
            {
                float a = rot + i * 1.2566f;
                // 1.2566 rad is a fifth of a turn, so the five petals are evenly spaced. The back
                // petals are larger (0.6r) and shifted down slightly, so they show as a dark rim
                // behind the front petals.
                c.FillCircle(x + Mathf.Cos(a) * r * .55f, y + Mathf.Sin(a) * r * .55f - .8f, r * .6f, dk);
            }
            for (int i = 0; i < 5; i++) // front petals with highlight
            {
                float a = rot + i * 1.2566f;
                float px = x + Mathf.Cos(a) * r * .52f, py = y + Mathf.Sin(a) * r * .52f;
                c.FillCircle(px, py, r * .5f, col);
                // The highlight is a smaller circle pushed a little further out along the petal's
                // direction, plus a fixed pixel offset.
                c.FillCircle(px + Mathf.Cos(a) * r * .1f - 1f, py + Mathf.Sin(a) * r * .1f + 1.2f, r * .26f, hi);
            }
            for (int i = 0; i < 5; i++) // petal separators
            {
                // Adding 0.628 rad (half a petal step) puts each separator line between two
                // petals, running from 0.55r out to the rim.
                float a = rot + i * 1.2566f + .628f;
                c.Line(x + Mathf.Cos(a) * r * .55f, y + Mathf.Sin(a) * r * .55f,
                       x + Mathf.Cos(a) * r * 1.0f, y + Mathf.Sin(a) * r * 1.0f, 1.6f, dk);
            }
            // Drawn last so the two centre discs cover all petal overlaps.
            c.FillCircle(x, y, r * .24f, new Color(.78f, .28f, .42f, 1f));
            c.FillCircle(x, y, r * .13f, new Color(1f, .82f, .36f, 1f));
        }

        private static Color Ramp(float t, Color dark, Color mid, Color light)
        {
            // Two-segment gradient: t = 0.25 is halfway between dark and mid, and t = 0.75 is
            // halfway between mid and light.
            return t < .5f ? Color.Lerp(dark, mid, t * 2f) : Color.Lerp(mid, light, (t - .5f) * 2f);
        }

        // Turn a cutout leaf texture into a pink blossom mass: the brightness of the
        // original leaf drives the pink ramp, so its clumping is kept.
        public static Canvas2D RecolorLeaf(Canvas2D src)
        {
            var px = src.Pixels;
            float min = 1f, max = 0f;
            foreach (var p in px)
            {
                // Only pixels with more than half opacity count towards the brightness range, so
                // soft edges do not stretch it.
                if (p.a <= .5f) continue;
                float v = p.r * .299f + p.g * .587f + p.b * .114f;
                if (v < min) min = v;
                if (v > max) max = v;
            }
            // Also handles a source with no opaque pixels: min stays 1 and max stays 0, so the
            // difference is negative and the full 0..1 range is used, which avoids dividing by
            // zero.
            if (max - min < .05f) { min = 0f; max = 1f; }
            var dark = new Color(.66f, .28f, .40f);
            var hi = new Color(1f, .86f, .90f);
            var outc = new Color[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                var s = px[i];
                // Fully transparent pixels are copied unchanged.
                if (s.a <= 0f) { outc[i] = s; continue; }
                int x = i % src.W, y = i / src.W;
                float h = Mathf.Clamp01((s.r * .299f + s.g * .587f + s.b * .114f - min) / (max - min));
                // Lifts the normalised brightness into 0.22..1: 0 becomes 0.22 and 0.5 becomes
                // 0.645, so even the darkest leaf pixels keep some pink.
                h = Mathf.Clamp01(.22f + h * .85f);
                // Noise scaled by 0.035 per pixel changes over roughly 29 px, so the mid tone
                // drifts between two pinks in broad lumps.
                float v = N(x * .035f, y * .035f, 4.1f, 9.3f); // own pink lump variation
                var mid = Color.Lerp(new Color(.96f, .52f, .58f), new Color(.88f, .42f, .66f), v);
                var col = Ramp(h, dark, mid, hi);
                // A pixel whose green exceeds its red and blue by about 0.095 gets the full pink;
                // a neutral grey gets 0.15. Other pixels keep a slightly warmed copy of their own
                // colour.
                float gr = Mathf.Clamp01((s.g - Mathf.Max(s.r, s.b)) * 9f + .15f); // how green the source pixel is
                var b = Color.Lerp(new Color(s.r * 1.05f, s.g * .95f, s.b * .92f, 1f), col, gr);
                // The source alpha is kept, so the cutout shape stays the same.
                b.a = s.a;
                outc[i] = b;
            }
            return Canvas2D.FromPixels(src.W, src.H, outc);
        }

        // Crop a bark texture down to the meaningful upper trunk area so wraps are sharp.
        public static Canvas2D CropBark(Canvas2D src)
        {
            // Keeps 6–70 % of the width and 12–74 % of the height. For a 100×100 source, that is
            // columns 6..69 and a 64×62 result.
            int x0 = (int)(src.W * .06f), x1 = (int)(src.W * .70f);
            int yTop = (int)(src.H * .12f), yBot = (int)(src.H * .74f);
            // The vertical bounds are mirrored through H before reading, so for H = 100 the rows
            // read are 26..87.
            var py0 = src.H - yBot; var py1 = src.H - yTop;
            int w = x1 - x0, h = py1 - py0;
            var outc = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    outc[y * w + x] = src.Get(x0 + x, py0 + y);
            return Canvas2D.FromPixels(w, h, outc);
        }

        // Turn a bark texture into darker sakura trunk bark: keep its furrow pattern
        // and map its brightness onto a brown ramp.
        public static Canvas2D RecolorBark(Canvas2D src)
        {
            var px = src.Pixels;
            float[] luma = new float[px.Length];
            for (int i = 0; i < px.Length; i++)
                luma[i] = px[i].r * .299f + px[i].g * .587f + px[i].b * .114f;
            float[] sorted = (float[])luma.Clone();
            Array.Sort(sorted);
            // The 5th and 95th percentile brightness values set the range, so a few extreme pixels
            // cannot flatten the contrast; a nearly uniform image falls back to 0..1.
            float lo = sorted[(int)(sorted.Length * .05f)], hi = sorted[(int)(sorted.Length * .95f)];
            if (hi - lo < .03f) { lo = 0f; hi = 1f; }
            var outc = new Color[px.Length];
            var dark = new Color(.10f, .055f, .045f);
            var mid = new Color(.34f, .20f, .145f);
            var light = new Color(.50f, .34f, .25f);
            for (int i = 0; i < px.Length; i++)
            {
                var s = px[i];
                // The 1.15 power darkens the mid tones slightly before the ramp; 0.5 becomes about
                // 0.45.
                float g = Mathf.Pow(Mathf.Clamp01((luma[i] - lo) / (hi - lo)), 1.15f);
                var v = Ramp(g, dark, mid, light);
                // keep a touch of the texture's own green variation
                float warm = Mathf.Clamp01((s.g - Mathf.Max(s.r, s.b)) * 8f);
                var tint = new Color(s.r * .85f, s.g * .95f, s.b * .55f);
                var mixed = Color.Lerp(v, tint, warm * .7f);
                // Output is always fully opaque, whatever the source alpha.
                mixed.a = 1f;
                outc[i] = mixed;
            }
            return Canvas2D.FromPixels(src.W, src.H, outc);
        }

        public static Canvas2D RecolorBlossom(Canvas2D src)
        {
            var px = src.Pixels;
            int W = src.W, H = src.H;
            var greenLum = new List<float>();
            for (int i = 0; i < px.Length; i++)
            {
                // The range comes only from opaque pixels that count as leaf green, so the
                // brightness of wood or flowers does not affect it.
                if (px[i].a <= .5f) continue;
                if (!IsLeafGreen(px[i])) continue;
                greenLum.Add(px[i].r * .299f + px[i].g * .587f + px[i].b * .114f);
            }
            greenLum.Sort();
            // The 4th and 96th percentiles are used only when there are more than 20 samples;
            // otherwise the range is 0..1.
            float min = greenLum.Count > 20 ? greenLum[(int)(greenLum.Count * .04f)] : 0f;
            float max = greenLum.Count > 20 ? greenLum[(int)(greenLum.Count * .96f)] : 1f;
            if (max - min < .03f) { min = 0f; max = 1f; }

            var dkPetal = new Color(.62f, .44f, .28f); // bark/stem/shadowed wood
            var mdPetal = new Color(.82f, .52f, .50f);
            var ltPetal = new Color(.88f, .60f, .66f);
            var hiPetal = new Color(.92f, .74f, .80f); // champagne highlight
            var outc = new Color[px.Length];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                var s = px[y * W + x];
                var o = s;
                // Pixels that count as leaf green are fully recoloured; the rest get a share based
                // on how much green exceeds red and blue, so seven times that excess, capped at 1.
                float greenish = IsLeafGreen(s) ? 1f : Mathf.Clamp01((s.g - Mathf.Max(s.r, s.b)) * 7f);
                if (s.a > .02f)
                {
                    // smooth low-frequency illumination so the cluster reads as one lit dome
                    float h = Mathf.Clamp01((s.r * .299f + s.g * .587f + s.b * .114f - min) / (max - min));
                    float u = (float)x / W, v = (float)y / H;
                    // Two crossing sine waves give a smooth lighting pattern that stays in 0..1,
                    // centred on 0.5.
                    float lit = .5f + .25f * Mathf.Sin(u * 21f + v * 9f) + .25f * Mathf.Sin(v * 17f - u * 13f + 1.7f);
                    // Mixes brightness with lighting and adds a bias. With h = 0.5 and lit = 0.5,
                    // x2 = 0.39 + 0.12 = 0.51.
                    float x2 = Mathf.Clamp01(h * .78f + (lit - .5f) * .55f + .12f);
                    // Four-stop ramp with breaks at 0.38 and 0.75; x2 = 0.51 falls between the mid
                    // and light colours at (0.51 − 0.38)/0.37 ≈ 0.35.
                    var col = x2 < .38f ? Color.Lerp(dkPetal, mdPetal, x2 / .38f)
                            : x2 < .75f ? Color.Lerp(mdPetal, ltPetal, (x2 - .38f) / .37f)
                            : Color.Lerp(ltPetal, hiPetal, (x2 - .75f) / .25f);
                    // The non-green part of a pixel keeps a slightly darkened, warmer copy of its
                    // own colour; pixels with alpha at or below 0.02 are copied as they are.
                    o = Color.Lerp(new Color(Mathf.Min(1f, s.r * .95f + .02f), s.g * .84f, s.b * .78f), col, greenish);
                    o.a = s.a;
                }
                outc[y * W + x] = o;
            }
            return Canvas2D.FromPixels(W, H, outc);
        }

        static bool IsLeafGreen(Color p)
        {
            // A pixel counts as leaf green unless red clearly dominates both green and blue, so
            // greys and blues count as well.
            return !(p.r > p.g * 1.1f && p.r > p.b * 1.25f);
        }

        public static Canvas2D Core()
        {
            // The Core, Leaf, Glaze and Soil textures each pass three fixed colours and their own
            // seed to Palette; Soil is 32 px with a finer scale of 8.
            return Palette(64, new[] { new Color(.55f, .26f, .36f), new Color(.68f, .34f, .45f), new Color(.80f, .44f, .54f) }, 3f, 55, 1.6f);
        }
        public static Canvas2D Leaf()
        {
            return Palette(64, new[] { new Color(.28f, .48f, .22f), new Color(.40f, .62f, .28f), new Color(.58f, .76f, .36f) }, 4f, 21, 2.0f);
        }
        public static Canvas2D Glaze()
        {
            return Palette(64, new[] { new Color(.50f, .29f, .19f), new Color(.62f, .38f, .26f), new Color(.72f, .47f, .33f) }, 3f, 31, 1.4f);
        }
        public static Canvas2D Soil()
        {
            return Palette(32, new[] { new Color(.14f, .09f, .06f), new Color(.26f, .17f, .11f), new Color(.19f, .12f, .08f) }, 8f, 41, 2.0f);
        }
        public static Canvas2D PetalTexture()
        {
            var c = new Canvas2D(32, 32, new Color(1, 1, 1, 0));
            // An outer petal shape, then a paler inner ellipse shifted to the right.
            c.FillEllipse(16, 16, 11, 6.5f, new Color(1f, .80f, .88f, 1f));
            c.FillEllipse(17.5f, 16, 7, 3.8f, new Color(1f, .92f, .95f, 1f));
            // A fully transparent triangle is painted over the left tip, between x 3 and 7.5.
            c.FillTriangle(new Vector2(3, 16), new Vector2(7.5f, 19.5f), new Vector2(7.5f, 12.5f), new Color(1, 1, 1, 0));
            return c;
        }

        // ---- icons -----------------------------------------------------------------

        private static readonly Color Bark1 = new Color(.36f, .24f, .17f);
        private static readonly Color Bark2 = new Color(.50f, .36f, .26f);
        private static readonly Color PinkL = new Color(1f, .82f, .89f);
        private static readonly Color PinkM = new Color(.98f, .66f, .79f);
        private static readonly Color PinkD = new Color(.86f, .45f, .62f);
        private static readonly Color Green = new Color(.42f, .64f, .30f);
        private static readonly Color GreenD = new Color(.28f, .46f, .22f);
        private static readonly Color Shadow = new Color(0, 0, 0, .28f);

        private static Canvas2D NewIcon()
        {
            return new Canvas2D(128, 128, new Color(0, 0, 0, 0));
        }

        private static void Cluster(Canvas2D c, float x, float y, float r, int seed)
        {
            // Seeded, so each cluster is the same on every call; the seed number makes each
            // cluster in an icon different.
            var rnd = new System.Random(seed);
            c.FillCircle(x, y, r, PinkD);
            // A dark full disc with a slightly smaller mid-pink disc shifted inside it leaves a
            // darker crescent on one side.
            c.FillCircle(x - r * .08f, y + r * .10f, r * .9f, PinkM);
            for (int i = 0; i < 5; i++)
            {
                // Five blobs land within 0.55r of the centre, each with a radius of 0.22r to
                // 0.42r, alternating between light and mid pink.
                float a = (float)rnd.NextDouble() * 6.28f, d = (float)rnd.NextDouble() * r * .55f;
                c.FillCircle(x + Mathf.Cos(a) * d - r * .10f, y + Mathf.Sin(a) * d + r * .12f,
                    r * (.22f + (float)rnd.NextDouble() * .20f), i % 2 == 0 ? PinkL : PinkM);
            }
        }

        private static void Petals(Canvas2D c, params float[] xy)
        {
            // Reads the arguments as x,y pairs; an odd final value is ignored.
            for (int i = 0; i + 1 < xy.Length; i += 2) // falling petals in the inventory slot
                c.FillEllipse(xy[i], xy[i + 1], 3.2f, 1.9f, PinkL);
        }

        public static Sprite IconLarge()
        {
            // Each Icon method paints a new canvas with its Paint method and turns it into a
            // sprite, so every call paints again.
            return PaintLarge().ToSprite(null, 100f);
        }
        public static Canvas2D PaintLarge()
        {
            var c = NewIcon();
            // The shadow is drawn first so that the trunk and crown cover it.
            c.FillEllipse(64, 14, 40, 7, Shadow);
            // Each trunk is a wide dark line with a narrower light line on top, which leaves dark
            // edges on both sides.
            c.Line(64, 12, 62, 56, 11, Bark1); c.Line(64, 12, 62, 56, 6, Bark2);
            c.Line(62, 48, 38, 70, 5, Bark1); c.Line(63, 52, 90, 72, 5, Bark1);
            // The clusters are drawn in this order, so later ones overlap earlier ones; the
            // central cluster at (64,62) is last.
            Cluster(c, 64, 78, 27, 1);
            Cluster(c, 36, 70, 18, 2); Cluster(c, 93, 70, 18, 3);
            Cluster(c, 48, 98, 17, 4); Cluster(c, 82, 98, 16, 5);
            Cluster(c, 64, 62, 15, 6);
            Petals(c, 20, 40, 104, 46, 30, 22, 96, 28, 112, 62);
            return c;
        }

        public static Sprite IconYoung()
        {
            return PaintYoung().ToSprite(null, 100f);
        }
        public static Canvas2D PaintYoung()
        {
            var c = NewIcon();
            c.FillEllipse(64, 14, 26, 5, Shadow);
            c.Line(64, 12, 65, 62, 6, Bark1); c.Line(64, 12, 65, 62, 3, Bark2);
            c.Line(65, 52, 48, 70, 3, Bark1); c.Line(65, 56, 82, 72, 3, Bark1);
            Cluster(c, 64, 86, 21, 7);
            Cluster(c, 45, 74, 13, 8); Cluster(c, 84, 74, 13, 9);
            Petals(c, 30, 36, 98, 40, 108, 66);
            return c;
        }

        public static Sprite IconWeeping()
        {
            return PaintWeeping().ToSprite(null, 100f);
        }
        public static Canvas2D PaintWeeping()
        {
            var c = NewIcon();
            c.FillEllipse(64, 14, 38, 7, Shadow);
            c.Line(60, 12, 62, 54, 10, Bark1); c.Line(60, 12, 62, 54, 5, Bark2);
            c.Line(62, 52, 40, 80, 4, Bark1); c.Line(62, 52, 88, 80, 4, Bark1);
            Cluster(c, 64, 92, 24, 10);
            Cluster(c, 40, 82, 14, 11); Cluster(c, 90, 82, 14, 12);
            for (int i = 0; i < 9; i++) // thin hanging strands
            {
                // The nine strands run from x = 24 to 104 in steps of 10. Their tops peak at 84
                // for the middle strand and fall by 3 per step, and their lengths cycle through
                // 34, 42 and 50.
                float x = 24 + i * 10, yTop = 84 - Mathf.Abs(i - 4) * 3, len = 34 + (i % 3) * 8;
                // Even and odd strands lean 1.5 px in opposite directions, and two light discs
                // mark the tip and the middle of each strand.
                c.Line(x, yTop, x + (i % 2 == 0 ? 1.5f : -1.5f), yTop - len, 3.4f, PinkM);
                c.FillCircle(x, yTop - len, 3.6f, PinkL);
                c.FillCircle(x + 1, yTop - len * .5f, 3.0f, PinkL);
            }
            return c;
        }

        public static Sprite IconBonsai()
        {
            return PaintBonsai().ToSprite(null, 100f);
        }
        public static Canvas2D PaintBonsai()
        {
            var c = NewIcon();
            c.FillEllipse(64, 16, 34, 6, Shadow);
            // pot
            c.FillTriangle(new Vector2(36, 18), new Vector2(92, 18), new Vector2(98, 44), new Color(.12f, .24f, .36f, 1));
            c.FillTriangle(new Vector2(36, 18), new Vector2(98, 44), new Vector2(30, 44), new Color(.20f, .38f, .52f, 1));
            // A lighter band, then a dark strip, cover the top edge of the pot, where the trunk
            // starts at y 50.
            c.FillRect(28, 42, 100, 50, new Color(.30f, .50f, .64f, 1));
            c.FillRect(32, 49, 96, 52, new Color(.14f, .09f, .06f, 1)); // compost rim
            // twisted trunk
            c.Line(64, 50, 58, 66, 6, Bark1); c.Line(58, 66, 70, 80, 5, Bark1); c.Line(70, 80, 66, 92, 4, Bark1);
            c.Line(68, 74, 88, 82, 3, Bark1);
            Cluster(c, 66, 100, 16, 13);
            Cluster(c, 90, 88, 11, 14);
            Cluster(c, 46, 82, 11, 15);
            Petals(c, 30, 64, 104, 60);
            return c;
        }

        public static Sprite IconBush()
        {
            return PaintBush().ToSprite(null, 100f);
        }
        public static Canvas2D PaintBush()
        {
            var c = NewIcon();
            c.FillEllipse(64, 20, 40, 7, Shadow);
            c.Line(52, 22, 56, 44, 4, Bark1); c.Line(74, 22, 70, 44, 4, Bark1);
            // Green discs under the bush give a leafy base, and the pink clusters drawn after them
            // cover most of it.
            c.FillCircle(40, 34, 12, GreenD); c.FillCircle(90, 32, 11, GreenD); c.FillCircle(64, 30, 10, Green);
            Cluster(c, 64, 60, 26, 16);
            Cluster(c, 38, 52, 17, 17); Cluster(c, 92, 52, 17, 18);
            Cluster(c, 52, 80, 15, 19); Cluster(c, 78, 78, 15, 20);
            Petals(c, 22, 30, 108, 34, 100, 92);
            return c;
        }
    }
}
