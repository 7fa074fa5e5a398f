/*
 * Paints the clock's textures procedurally onto fresh Canvas2D buffers and maps clock time to what
 * the clock should show. Every painter builds its image from Canvas2D shapes plus Foreach shading
 * callbacks that use the private value-noise, glow and compositing helpers. AccentAt interpolates
 * a tint along a keyed 24-hour curve. IconAt turns an hour and a day count into two icon indices
 * and a blend factor. It cross-fades at the start of each sun segment and changes the moon phase
 * around midnight, with moon indices offset past the sun icons.
 */
using System;
using UnityEngine;

namespace HomesteadPack
{
    // Procedural art for the clock: the frame, sun and moon-phase icons, the sky strip,
    // the glow and the markers, plus the hour → icon and hour → accent colour mapping.
    //
    //   Icon indices: 0 horizon, 1 to-noon, 2 noon, 3 to-night, 4 setting,
    //                 5..12 the eight moon phases.
    internal static class ClockArt
    {
        public const int SunIcons = 5;
        public const int MoonIcons = 8;
        /// <summary>
        /// The moon icons are placed after the sun icons.
        /// </summary>
        public const int IconCount = SunIcons + MoonIcons;

        private static readonly Color Gold = new Color(0.86f, 0.69f, 0.38f, 1f);
        private static readonly Color GoldDark = new Color(0.50f, 0.37f, 0.19f, 1f);
        /// <summary>
        /// This is transparent black. It is the starting fill of every canvas here, and it is also
        /// written to knock pixels out.
        /// </summary>
        private static readonly Color Clear = new Color(0f, 0f, 0f, 0f);

        // One day of accent colour; the 0h and 24h keys are the same night colour.
        private static readonly float[] KeyHours = new float[]
            {0f, 4f, 5.5f, 7f, 10f, 12.5f, 15.5f, 17.5f, 19f, 20.5f, 22f, 24f};
        /// <summary>
        /// KeyColors must be as long as KeyHours, because AccentAt pairs KeyColors[i] with the span
        /// that starts at KeyHours[i].
        /// </summary>
        private static readonly Color[] KeyColors = new Color[]
        {
            new Color(0.55f, 0.62f, 1.00f), new Color(0.52f, 0.60f, 0.98f),
            new Color(1.00f, 0.58f, 0.34f), new Color(1.00f, 0.82f, 0.46f),
            new Color(1.00f, 0.90f, 0.52f), new Color(1.00f, 0.96f, 0.66f),
            new Color(1.00f, 0.80f, 0.42f), new Color(1.00f, 0.54f, 0.30f),
            new Color(0.92f, 0.42f, 0.52f), new Color(0.62f, 0.46f, 0.86f),
            new Color(0.50f, 0.58f, 0.98f), new Color(0.55f, 0.62f, 1.00f)
        };

        // Start hours of the five sun segments; the last entry is where night begins.
        private static readonly float[] SegStart = new float[] { 5f, 7f, 11f, 14f, 17f, 19.5f };

        // ==================================================================== face frame
        public static Canvas2D PaintFrame()
        {
            // The Set calls below place the gold edge on rows and columns 0 and 23, the near-black
            // line on 1 and 22, and the darker gold on 3 and 20.
            Canvas2D c = new Canvas2D(24, 24, Clear);

            // Dark warm fill with a faint ripple.
            for (int y = 0; y < 24; y++)
            for (int x = 0; x < 24; x++)
            {
                // r stays within [0,1], so dk ranges from 0.075 to 0.105. The uneven channel
                // scales tint the result brown.
                float r = 0.5f + 0.5f * Mathf.Sin(x * 2.1f + Mathf.Sin(y * 0.7f) * 1.3f);
                float dk = 0.075f + r * 0.03f;
                c.Set(x, y, new Color(dk * 1.15f, dk * 0.92f, dk * 0.72f, 1f));
            }
            // 9-patch border: gold edge, dark inner line, darker gold inset.
            for (int i = 0; i < 24; i++)
            {
                c.Set(i, 0, Gold); c.Set(i, 23, Gold); c.Set(0, i, Gold); c.Set(23, i, Gold);
                c.Set(i, 1, new Color(0.04f, 0.03f, 0.02f, 1f)); c.Set(i, 22, new Color(0.04f, 0.03f, 0.02f, 1f));
                c.Set(1, i, new Color(0.04f, 0.03f, 0.02f, 1f)); c.Set(22, i, new Color(0.04f, 0.03f, 0.02f, 1f));
            }
            for (int i = 2; i < 22; i++)
            {
                c.Set(i, 3, GoldDark); c.Set(i, 20, GoldDark); c.Set(3, i, GoldDark); c.Set(20, i, GoldDark);
            }
            // Each corner ornament is a gold diamond made of two triangles that share a vertical
            // diagonal 5.2 pixels long, with a dark dot at its centre.
            Vector2[] corners = { new Vector2(5, 5), new Vector2(19, 5), new Vector2(5, 19), new Vector2(19, 19) };
            foreach (Vector2 p in corners)
            {
                c.FillTriangle(p + new Vector2(0, 2.6f), p + new Vector2(2.6f, 0), p + new Vector2(0, -2.6f), Gold);
                c.FillTriangle(p + new Vector2(0, 2.6f), p + new Vector2(-2.6f, 0), p + new Vector2(0, -2.6f), Gold);
                c.FillCircle(p.x, p.y, 0.9f, new Color(0.2f, 0.13f, 0.06f, 1f));
            }
            // The four extreme corner pixels are made transparent, which rounds off the outline of
            // the gold edge.
            c.Set(0, 0, Clear); c.Set(23, 0, Clear); c.Set(0, 23, Clear); c.Set(23, 23, Clear);
            return c;
        }

        // ===================================================================== sun icons
        public static Canvas2D PaintSun() { return PaintSunState(2); }
        public static Canvas2D PaintMoon() { return PaintMoonPhase(1); }

        // ===================================================================== sky strip
        public static Canvas2D PaintStrip()
        {
            // The strip is 256 columns wide and spans one day, so column x stands for hour (x +
            // 0.5) / 256 * 24.
            const int fw = 256, fh = 8;
            Canvas2D c = new Canvas2D(fw, fh, Clear);
            Color night = new Color(0.040f, 0.060f, 0.170f, 1f);
            Color day = new Color(1.00f, 0.92f, 0.52f, 1f);
            Color sunset = new Color(0.96f, 0.44f, 0.20f, 1f);
            // A fixed seed makes the star pattern identical on every call.
            System.Random rnd = new System.Random(5);
            for (int x = 0; x < fw; x++)
            {
                // Sine day curve across the strip, warmed near the horizon crossings.
                float h = ((x + 0.5f) / fw) - 0.25f;
                // Shifting by a quarter turn gives d = sin(2π(hour/24 - 0.25)), which is -1 at
                // midnight, 0 at 6 h and 18 h, and 1 at noon. Example: x = 128 gives h ≈ 0.252 and
                // d ≈ 1.
                float d = Mathf.Sin(h * Mathf.PI * 2f);
                // daylight is 0 when d is at or below -0.25 and 1 when d is at or above 0.45, with
                // a smooth curve in between.
                float daylight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.25f, 0.45f, d));
                Color sky = Color.Lerp(night, day, daylight);
                // The warmth peaks where d = 0 and is gone by |d| = 0.32. The sky takes at most
                // 80% of the sunset colour.
                float setWarmth = Mathf.Clamp01(1f - Mathf.Abs(d) / 0.32f);
                sky = Color.Lerp(sky, sunset, setWarmth * 0.8f);
                for (int y = 0; y < fh; y++)
                {
                    float mul = (y == 0 || y == 7) ? 0.7f : (y == 1 ? 1.08f : 1.0f);   // edge shadows + bright line
                    c.Set(x, y, new Color(sky.r * mul, sky.g * mul, sky.b * mul, 1f));
                }
                // Stars appear only where daylight is below 0.15, in about one column in twenty,
                // each on one of rows 2 to 5.
                if (daylight < 0.15f && rnd.NextDouble() < 0.05)
                    c.Set(x, 2 + rnd.Next(4), new Color(0.90f, 0.93f, 1f, 1f));
            }
            // Hour markers at 06, 12 and 18.
            int[] hours = { 6, 12, 18 };
            for (int i = 0; i < hours.Length; i++)
            {
                // Hour h maps to column round(h / 24 * 256), which gives columns 64, 128 and 192.
                int px = Mathf.RoundToInt(hours[i] / 24f * fw);
                for (int y = 0; y < fh; y++)
                    c.Set(px, y, new Color(0.96f, 0.78f, 0.42f, 0.9f));
            }
            // gold ridge lines
            for (int x = 0; x < fw; x++) { c.Set(x, 0, GoldDark); c.Set(x, 7, GoldDark); }
            // The gold border is painted last, so it covers the ends of the markers and any stars
            // on the outer rows and columns.
            for (int y = 0; y < fh; y++) { c.Set(0, y, GoldDark); c.Set(fw - 1, y, GoldDark); }
            return c;
        }

        // ========================================================================= noise
        private static float Hash2(int x, int y)
        {
            // Mixes the lattice coordinates with multiply and xor-shift steps, then keeps the low
            // 16 bits scaled to [0,1]. The value depends only on (x, y), so the painted noise is
            // identical on every run.
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            return ((h ^ (h >> 16)) & 65535u) / 65535f;
        }

        private static float VNoise(float x, float y)
        {
            // This is value noise: a bilinear blend of the hashes at the four surrounding lattice
            // corners. The fractions are eased by 3f² - 2f³ so the slope stays continuous across
            // cells, and the output stays within [0,1].
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(Hash2(ix, iy), Hash2(ix + 1, iy), fx),
                Mathf.Lerp(Hash2(ix, iy + 1), Hash2(ix + 1, iy + 1), fx), fy);
        }

        // Stacked translucent discs from r1 inward to r0.
        private static void Glow(Canvas2D c, float cx, float cy, float r0, float r1, Color col, float peak)
        {
            // Draws fourteen discs, shrinking from r1 to r0, each blended over the last. Their
            // alpha rises from 0.6 to 1.6 times peak/14, so pixels near the centre, covered by
            // every disc, build up the most. Example: peak 0.3 runs from about 0.013 to 0.034.
            for (int i = 0; i < 14; i++)
            {
                float t = i / 13f;
                c.FillCircle(cx, cy, Mathf.Lerp(r1, r0, t), new Color(col.r, col.g, col.b, peak / 14f * (0.6f + t)));
            }
        }

        // Source-over of a straight-alpha colour with coverage `a` onto `d`.
        private static Color Over(Color s, float a, Color d)
        {
            // Uses the same formula as Canvas2D's Blend, but for Foreach callbacks. oa is zero
            // only when a and d.a are both zero, and each caller returns early before that when
            // cover is zero.
            float oa = a + d.a * (1f - a);
            return new Color(
                (s.r * a + d.r * d.a * (1f - a)) / oa,
                (s.g * a + d.g * d.a * (1f - a)) / oa,
                (s.b * a + d.b * d.a * (1f - a)) / oa,
                oa);
        }

        // ===================================================================== sun state
        // k: 0 horizon, 1 to-noon, 2 noon, 3 to-night, 4 setting. Horizon states are a
        // half disc with rays on one side and fading horizon bars.
        public static Canvas2D PaintSunState(int k)
        {
            Canvas2D c = new Canvas2D(64, 64, Clear);
            const float cx = 32f;
            // States 0 and 4 are the horizon suns. Any k other than 0, 1, 2 or 4 takes the last
            // body colour and draws a full sun.
            bool horizon = k == 0 || k == 4;
            Color body = k == 4 ? new Color(0.92f, 0.42f, 0.26f)
                : k == 0 ? new Color(0.95f, 0.60f, 0.32f)
                : k == 2 ? new Color(1.00f, 0.86f, 0.55f)
                : k == 1 ? new Color(0.97f, 0.78f, 0.44f)
                : new Color(0.96f, 0.72f, 0.38f);
            Color core = Color.Lerp(body, new Color(1f, 0.93f, 0.72f), 0.55f);
            Color rim = new Color(body.r * 0.74f, body.g * 0.58f, body.b * 0.40f);
            // The horizon sun sits lower, centred on y = 25, which is exactly where the rows below
            // are cleared later.
            float cy = horizon ? 25f : cx;
            float R = horizon ? 15.5f : 14.5f;
            Glow(c, cx, cy, R, R + 16f, body, 0.3f);

            int rays = horizon ? 9 : 12;
            for (int i = 0; i < rays; i++)
            {
                // Horizon rays are spread over half a turn, at angles π(i + 0.5)/9, all of which
                // have positive sine and so point toward larger y. The full sun spreads 12 rays
                // around the circle, offset by 0.13 radians.
                float ang = horizon ? Mathf.PI * (i + 0.5f) / rays : i * Mathf.PI * 2f / rays + 0.13f;
                bool longRay = i % 2 == 0;
                // Even rays reach R + 12.5 and odd rays R + 8.5. Each ray is a faint outer
                // triangle plus a brighter inner one running from 18% to 72% of the way to the
                // tip.
                float r0 = R + 3f;
                float r1 = R + (longRay ? 12.5f : 8.5f);
                float hw = longRay ? 0.13f : 0.10f;
                Vector2 p0 = new Vector2(cx + Mathf.Cos(ang - hw) * r0, cy + Mathf.Sin(ang - hw) * r0);
                Vector2 p1 = new Vector2(cx + Mathf.Cos(ang + hw) * r0, cy + Mathf.Sin(ang + hw) * r0);
                Vector2 tip = new Vector2(cx + Mathf.Cos(ang) * r1, cy + Mathf.Sin(ang) * r1);
                c.FillTriangle(p0, p1, tip, new Color(core.r, core.g, core.b, 0.26f));
                Vector2 q0 = Vector2.Lerp(p0, tip, 0.18f);
                Vector2 q1 = Vector2.Lerp(p1, tip, 0.18f);
                c.FillTriangle(q0, q1, Vector2.Lerp(p0, tip, 0.72f) * 0.5f + Vector2.Lerp(p1, tip, 0.72f) * 0.5f,
                    new Color(core.r, core.g, core.b, 0.5f));
            }

            c.Foreach((x, y, col) =>
            {
                float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                // Coverage ramps across a pixel at radius R. The colour goes from core to body
                // moving outward, darkens toward the rim in the outer 20% of the radius, and picks
                // up faint noise before being composited over the glow and rays.
                float cover = Mathf.Clamp01(R + 0.5f - dist);
                if (cover <= 0f) return col;
                float f = Mathf.Clamp01(dist / R);
                Color s = Color.Lerp(core, body, Mathf.SmoothStep(0f, 1f, f * 1.05f));
                s = Color.Lerp(s, rim, Mathf.SmoothStep(0.8f, 1f, f) * 0.85f);
                float n = (VNoise(x * 0.35f, y * 0.35f) - 0.5f) * 0.1f;
                s = new Color(s.r + n, s.g + n * 0.8f, s.b + n * 0.5f, 1f);
                return Over(s, cover, col);
            });

            if (horizon)
            {
                // Clearing rows 0 to 24 removes the lower part of the disc, glow and rays, leaving
                // half a sun. The three bars get narrower and fainter the farther they are from
                // the cut.
                for (int py = 0; py < 25; py++)
                for (int px = 0; px < 64; px++)
                    c.Set(px, py, Clear);
                c.FillRect(8f, 24f, 56f, 26f, new Color(body.r, body.g, body.b, 0.8f));
                c.FillRect(16f, 20.5f, 48f, 22f, new Color(body.r, body.g, body.b, 0.42f));
                c.FillRect(24f, 17f, 40f, 18.2f, new Color(body.r, body.g, body.b, 0.22f));
            }
            return c;
        }

        // ==================================================================== moon phase
        // k & 7 is the phase (0 new, 4 full); the disc is lit by a light rotating around it.
        public static Canvas2D PaintMoonPhase(int k)
        {
            Canvas2D c = new Canvas2D(64, 64, Clear);
            const float m = 32f;
            const float R = 21f;
            // The phase angle is (k & 7)/8 of a turn. L is the light direction in the x-z plane,
            // with +z facing the viewer. Example: k = 0 gives (0, 0, -1), lighting from behind for
            // a dark new moon. k = 4 gives (0, 0, 1) for a full moon, and k = 2 lights the +x
            // side.
            float ph = (k & 7) / 8f * Mathf.PI * 2f;
            Vector3 L = new Vector3(Mathf.Sin(ph), 0f, -Mathf.Cos(ph));
            Glow(c, m, m, R, R + 12f, new Color(0.55f, 0.65f, 0.9f), k == 4 ? 0.26f : 0.14f);

            c.Foreach((x, y, col) =>
            {
                float nx = (x + 0.5f - m) / R, ny = (y + 0.5f - m) / R;
                float r2 = nx * nx + ny * ny;
                // Coverage is the distance inside the rim measured in pixels, plus 0.5, so the
                // edge antialiases over about one pixel.
                float cover = Mathf.Clamp01((1f - Mathf.Sqrt(r2)) * R + 0.5f);
                if (cover <= 0f) return col;
                float nz = Mathf.Sqrt(Mathf.Max(0f, 1f - r2));
                // nz is the depth of the sphere's surface normal, so nx*L.x + nz*L.z is the
                // lighting term. The terminator softens between -0.04 and 0.18, and the unlit side
                // blends to dark blue in the final Lerp.
                float lit = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((nx * L.x + nz * L.z + 0.04f) / 0.22f));
                float n = VNoise(x * 0.22f, y * 0.22f) * 0.6f + VNoise(x * 0.6f, y * 0.6f) * 0.4f;
                Color s = Color.Lerp(new Color(0.90f, 0.91f, 0.94f), new Color(0.60f, 0.65f, 0.78f),
                    Mathf.Clamp01((Mathf.Sqrt(r2) - 0.45f) * 1.7f));
                s = Color.Lerp(s, new Color(0.62f, 0.67f, 0.78f), Mathf.Clamp01((n - 0.5f) * 1.6f) * 0.55f);
                s = Color.Lerp(new Color(0.10f, 0.13f, 0.22f), s, lit);
                return Over(s, cover, col);
            });

            // Small cross-shaped stars: (x, y, arm length).
            Vector3[] stars =
            {
                new Vector3(52f, 52f, 2f), new Vector3(10f, 54f, 1.4f),
                new Vector3(55f, 14f, 1.4f), new Vector3(9f, 12f, 1.1f)
            };
            // Each star is two short crossing lines. All four stars sit outside the disc radius,
            // over the glow only.
            foreach (Vector3 st in stars)
            {
                Color g = new Color(0.85f, 0.89f, 0.97f, 0.7f);
                c.Line(st.x - st.z, st.y, st.x + st.z, st.y, 0.9f, g);
                c.Line(st.x, st.y - st.z, st.x, st.y + st.z, 0.9f, g);
            }
            return c;
        }

        // ========================================================================= glow
        // Soft white radial halo.
        public static Canvas2D PaintGlow()
        {
            Canvas2D c = new Canvas2D(64, 64, Clear);
            c.Foreach((x, y, col) => {
                // d is the distance from the centre in units of the 32-pixel radius. Alpha (1 -
                // d)² is 1 at the centre and 0 from the inscribed circle outward, and the colour
                // is always white.
                float d = Mathf.Sqrt((x + .5f - 32f) * (x + .5f - 32f) + (y + .5f - 32f) * (y + .5f - 32f)) / 32f;
                float g = Mathf.Pow(Mathf.Clamp01(1f - d), 2f);
                return new Color(1f, 1f, 1f, g);
            });
            return c;
        }

        // ===================================================================== accent
        public static Color AccentAt(float hour)
        {
            // The hour is first wrapped into [0,24), then the first key span containing it is
            // interpolated with smoothstep. Example: 11.25 h lies halfway between 10 and 12.5, so
            // the result is the midpoint of keys 4 and 5. If no span matches, the return after the
            // loop gives the night colour.
            hour = Mathf.Repeat(hour, 24f);
            for (int i = 0; i < KeyHours.Length - 1; i++)
                if (hour >= KeyHours[i] && hour <= KeyHours[i + 1])
                    return Color.Lerp(KeyColors[i], KeyColors[i + 1],
                        Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(KeyHours[i], KeyHours[i + 1], hour)));
            return KeyColors[0];
        }

        // ============================================================= the day cycle
        private static int MoonFrame(int day) { return SunIcons + (((day % MoonIcons) + MoonIcons) % MoonIcons); }

        // Sun segment containing `hour`, or -1 at night.
        private static int Segment(float hour)
        {
            // Night is before 5 h or from 19.5 h on. Otherwise the result is the first k whose
            // next start is later than the hour. Example: 12 h is past 11 and before 14, so
            // segment 2, the noon icon.
            if (hour < SegStart[0] || hour >= SegStart[SunIcons]) return -1;
            for (int k = 0; k < SunIcons; k++)
                if (hour < SegStart[k + 1]) return k;
            return SunIcons - 1;
        }

        // hour → the two icon indices and blend factor to draw. Within 0.4h of midnight
        // or of a segment start the outgoing icon blends into the incoming one.
        public static void IconAt(float hour, int day, out int a, out int b, out float t)
        {
            hour = Mathf.Repeat(hour, 24f);
            if (hour >= 23.6f || hour < 0.4f)                // around midnight: next moon phase
            {
                // The midnight window runs from 23.6 to 0.4 h. Before midnight it fades from day's
                // phase to day + 1. After midnight it fades from day - 1 to day, so t is about 0.5
                // on both sides of 0 h. MoonFrame wraps any day, negatives included, so day -1
                // gives index 5 + 7 = 12.
                a = MoonFrame(hour >= 12f ? day : day - 1);
                b = MoonFrame(hour >= 12f ? day + 1 : day);
                t = Mathf.SmoothStep(0f, 1f, hour >= 12f ? (hour - 23.6f) / 0.8f : (hour + 0.4f) / 0.8f);
                return;
            }
            int s = Segment(hour);
            // Outside every fade window there is a single icon: the segment index by day, or that
            // day's moon phase at night.
            a = s < 0 ? MoonFrame(day) : s;
            b = a; t = 0f;
            for (int k = 0; k < SegStart.Length; k++)
            {
                float p = SegStart[k];
                // Within 0.4 h either side of a segment start, the fade runs from the previous
                // icon to the next. At 5 h the previous icon is the moon, and at 19.5 h the next
                // one is. Example: 6.8 h is near 7, so a = 0, b = 1 and t = smoothstep(0.25) ≈
                // 0.16.
                if (Mathf.Abs(hour - p) < 0.4f)
                {
                    a = k == 0 ? MoonFrame(day) : k - 1;
                    b = k == SunIcons ? MoonFrame(day) : k;
                    t = Mathf.SmoothStep(0f, 1f, (hour - (p - 0.4f)) / 0.8f);
                    return;
                }
            }
        }

        // ============================================================== time markers
        // A small gold chevron: dark outline, gold body, brighter heart.
        public static Canvas2D PaintMarker()
        {
            // Three nested triangles are drawn largest and darkest first, each over the last. The
            // outer one comes within a pixel of the canvas edges, so a dark outline shows around
            // the gold.
            Canvas2D c = new Canvas2D(32, 32, Clear);
            c.FillTriangle(new Vector2(1f, 29f), new Vector2(31f, 29f), new Vector2(16f, 1f),
                new Color(0.10f, 0.06f, 0.03f, 1f));
            c.FillTriangle(new Vector2(5f, 26f), new Vector2(27f, 26f), new Vector2(16f, 7f),
                new Color(1f, 0.85f, 0.42f, 1f));
            c.FillTriangle(new Vector2(9f, 24f), new Vector2(23f, 24f), new Vector2(16f, 12f),
                new Color(1f, 0.95f, 0.72f, 1f));
            return c;
        }
    }
}
