/*
 * Renders carved rune-stone images for runes and hands them out as textures, sprites or IMGUI
 * plates. For, SpriteFor and DrawPlate all go through Build, which renders each rune once through
 * RuneStone.Render at 160 pixels and caches the texture by rune Id. SpriteFor keeps a second cache
 * of sprites built on those textures. RuneStone shades each pixel from a noisy rounded-rectangle
 * tile, grained stone from layered value noise, a bevelled rim, and the glyph's line segments
 * carved in with a lit lip and an accent glow. The noise seed comes only from the Id, so one rune
 * always gets the same stone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    public static class RuneIcons
    {
        /// <summary>
        /// Edge length in pixels of every rendered texture; RuneStone scales all its geometry from
        /// it.
        /// </summary>
        private const int Size = 160;

        /// <summary>
        /// Textures keyed by rune Id; nothing here removes entries, and a texture Unity has
        /// destroyed compares equal to null, so Build renders it again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>();

        public static Texture2D For(RuneDefinition rune)
        {
            return Build(rune);
        }

        /// <summary>
        /// Returns a centre-pivoted sprite covering the whole texture, or null for a null rune or a
        /// null render; a cached sprite is reused unless Unity has destroyed it.
        /// </summary>
        public static Sprite SpriteFor(RuneDefinition rune)
        {
            if (rune == null)
            {
                return null;
            }

            Sprite cached;
            if (SpriteCache.TryGetValue(rune.Id, out cached) && cached != null)
            {
                return cached;
            }

            Texture2D texture = Build(rune);
            if (texture == null)
            {
                return null;
            }

            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            // HideAndDontSave keeps the sprite out of the hierarchy and out of saved scenes, and
            // Unity does not unload it with scene changes.
            sprite.hideFlags = HideFlags.HideAndDontSave;
            SpriteCache[rune.Id] = sprite;
            return sprite;
        }

        /// <summary>
        /// Draws the stone with its alpha scaled by strength (RunesmithGui passes 0.62 for locked
        /// tiers) and frames Major runes in the accent at 45% of strength; a null rune draws the
        /// empty plate.
        /// </summary>
        public static void DrawPlate(Rect rect, RuneDefinition rune, Color accent, float strength = 1f)
        {
            if (rune == null)
            {
                DrawEmptyPlate(rect);
                return;
            }

            Texture2D texture = Build(rune);
            if (texture != null)
            {
                NornsSkin.Fill(rect, texture, new Color(1f, 1f, 1f, strength));
            }

            if (rune.Rank == RuneRank.Major)
            {
                NornsSkin.Frame(rect, new Color(accent.r, accent.g, accent.b, 0.45f * strength), 1f);
            }
        }

        /// <summary>
        /// Empty-slot plate: a 28%-opaque black square with a faint white outline.
        /// </summary>
        public static void DrawEmptyPlate(Rect rect)
        {
            NornsSkin.Fill(rect, NornsSkin.Solid(Color.white), new Color(0f, 0f, 0f, 0.28f));
            NornsSkin.Frame(rect, new Color(1f, 1f, 1f, 0.16f), 1f);
        }

        /// <summary>
        /// Shared render path: null rune gives null, otherwise the cached texture for rune.Id or a
        /// fresh render stored under that Id.
        /// </summary>
        private static Texture2D Build(RuneDefinition rune)
        {
            if (rune == null)
            {
                return null;
            }

            Texture2D cached;
            if (Cache.TryGetValue(rune.Id, out cached) && cached != null)
            {
                return cached;
            }

            Texture2D texture = RuneStone.Render(rune, Size);
            Cache[rune.Id] = texture;
            return texture;
        }
    }

    internal static class RuneStone
    {
        private static readonly Color StoneDark = new Color(0.30f, 0.29f, 0.27f);
        private static readonly Color StoneLight = new Color(0.68f, 0.66f, 0.62f);

        public static Texture2D Render(RuneDefinition rune, int size)
        {
            // Every noise field is seeded from the Id, so grain, outline and veins stay fixed for
            // one rune across sessions.
            int seed = StableSeed(rune.Id);
            // Read four floats at a time as segment endpoints in 0..1 glyph space; see
            // GlyphDistance.
            float[] segments = ClassArt.RuneSegments(rune.Glyph);
            Color accent = rune.Rank == RuneRank.Major
                ? new Color(1f, 0.80f, 0.36f)
                : Color.Lerp(ClassArt.AccentOf(rune.Class), Color.white, 0.2f);

            // At size 160 these give tile half-extents 60 by 68, corner radius 16, groove width
            // (carve) 4.16, core 9.57 and rim width (edge) 3.52.
            float cx = size * 0.5f;
            float halfW = size * 0.375f;
            float halfH = size * 0.425f;
            float corner = size * 0.1f;
            float carve = size * 0.026f;
            float core = carve * 2.3f;
            float edge = size * 0.022f;

            Color[] pixels = new Color[size * size];
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    // px follows the column (x) and py the row (y). The index y*size+x writes row
                    // y, column x in SetPixels' row-major layout, so these two lines and both
                    // pixel writes must change together.
                    float px = (x + 0.5f) - cx;
                    float py = (y + 0.5f) - cx;
                    float tileDist = TileDistance(px, py, halfW, halfH, corner, seed, size);
                    // Distance is negative inside the tile; alpha ramps from 0 at the noisy
                    // outline to opaque 1.6 pixels inside, antialiasing the edge.
                    float tileMask = Mathf.Clamp01(-tileDist / 1.6f);

                    if (tileMask <= 0.001f)
                    {
                        pixels[y * size + x] = new Color(0f, 0f, 0f, 0f);
                        continue;
                    }

                    float grain = Fbm(x * 0.075f, y * 0.075f, seed, 4);
                    float height = Mathf.Lerp(0.26f, 0.84f, grain);
                    // Streak is near 0 where the second noise field crosses 0.5, tracing thin
                    // veins: streak 0 multiplies height by 0.7, and 0.085 or more leaves it
                    // unchanged.
                    float streak = Mathf.Abs(Fbm(x * 0.045f, y * 0.045f, seed + 91, 3) * 2f - 1f);
                    height *= 1f - 0.3f * (1f - Mathf.Clamp01(streak / 0.085f));

                    // Border goes from 0 at the outline to 1 at 8.8 pixels inside (size 160); only
                    // this band gets the bevel.
                    float border = Mathf.Clamp01(-tileDist / (size * 0.055f));
                    if (border < 1f)
                    {
                        // Central differences over 2.4 pixels approximate the outward gradient of
                        // the outline, so edges facing along (0.62, -0.78) in px, py brighten, the
                        // opposite edges darken, and the effect fades as border reaches 1.
                        float gradX = TileDistance(px + 1.2f, py, halfW, halfH, corner, seed, size) - TileDistance(px - 1.2f, py, halfW, halfH, corner, seed, size);
                        float gradY = TileDistance(px, py + 1.2f, halfW, halfH, corner, seed, size) - TileDistance(px, py - 1.2f, halfW, halfH, corner, seed, size);
                        float light = -(gradX * -0.62f + gradY * 0.78f);
                        height *= 1f + light * (1f - border) * 0.85f;
                    }

                    // Bevel can push height outside 0..1; it is clamped here before blending the
                    // two stone colours.
                    Color color = Color.Lerp(StoneDark, StoneLight, Mathf.Clamp01(height));

                    // Carving is only evaluated within core plus two rim widths of a stroke (about
                    // 16.6 pixels at size 160); an empty segment list returns float.MaxValue and
                    // leaves the stone uncarved.
                    float distance = GlyphDistance(px, py, segments, size);
                    if (distance < core + edge * 2f)
                    {
                        // The sample shifted by (-edge, +edge) makes lit nonzero where that point
                        // is within carve of a stroke but the pixel itself is at least carve away,
                        // reaching full at carve plus edge, which brightens one outer lip of each
                        // groove by up to 62%.
                        float shadow = GlyphDistance(px - edge, py + edge, segments, size);
                        float lit = (1f - Smooth(shadow / carve)) * Smooth((distance - carve) / edge);
                        if (lit > 0f)
                        {
                            color *= 1f + lit * 0.62f;
                        }

                        if (distance < core)
                        {
                            // Three layers stack inside the core: walls darken up to 50% toward
                            // the stroke centre, the floor a further 42% within 1.35 carve, and
                            // within carve the colour moves up to 86% toward the accent plus 22%
                            // added accent; all are at full strength on the centreline.
                            float wallShade = 1f - Smooth(distance / core);
                            color *= 1f - 0.5f * wallShade;

                            float floorShade = 1f - Smooth(distance / (carve * 1.35f));
                            color *= 1f - 0.42f * floorShade;

                            float glow = 1f - Smooth(distance / carve);
                            if (glow > 0f)
                            {
                                color = Color.Lerp(color, accent, glow * 0.86f);
                                color += accent * (glow * 0.22f);
                            }
                        }
                    }

                    // Scaling and adding colours also changed alpha, so it is reset to the tile
                    // mask last.
                    color.a = tileMask;
                    pixels[y * size + x] = color;
                }
            }

            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Rounded-box signed distance plus outline noise. At the centre for size 160: qx = -44, qy
        /// = -52, so the box term is -44 - 16 = -60. The three-octave noise lies in 0..0.875 before
        /// the 0.5 shift, moving the outline by -6 to +4.5 pixels.
        /// </summary>
        private static float TileDistance(float px, float py, float halfW, float halfH, float corner, int seed, int size)
        {
            float qx = Mathf.Abs(px) - halfW + corner;
            float qy = Mathf.Abs(py) - halfH + corner;
            float outside = Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f)) + Mathf.Min(Mathf.Max(qx, qy), 0f) - corner;
            float noise = (Fbm(px * 0.05f + 40f, py * 0.05f + 40f, seed + 17, 3) - 0.5f) * size * 0.075f;
            return outside + noise;
        }

        /// <summary>
        /// Maps endpoints from 0..1 to a centred span of size*0.46 (±36.8 pixels at 160) and
        /// returns the distance to the nearest segment; values past the last full group of four are
        /// ignored.
        /// </summary>
        private static float GlyphDistance(float px, float py, float[] segments, int size)
        {
            float scale = size * 0.46f;
            float best = float.MaxValue;
            for (int i = 0; i + 3 < segments.Length; i += 4)
            {
                float ax = (segments[i] - 0.5f) * scale;
                float ay = (segments[i + 1] - 0.5f) * scale;
                float bx = (segments[i + 2] - 0.5f) * scale;
                float by = (segments[i + 3] - 0.5f) * scale;
                float d = SegmentDistance(px, py, ax, ay, bx, by);
                if (d < best)
                {
                    best = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Projects the point onto a-b with t clamped to 0..1; a segment with squared length under
        /// 1e-6 is treated as the point a.
        /// </summary>
        private static float SegmentDistance(float px, float py, float ax, float ay, float bx, float by)
        {
            float ex = bx - ax;
            float ey = by - ay;
            float lengthSq = ex * ex + ey * ey;
            float t = lengthSq < 1e-6f ? 0f : Mathf.Clamp01(((px - ax) * ex + (py - ay) * ey) / lengthSq);
            float dx = px - (ax + ex * t);
            float dy = py - (ay + ey * t);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Smoothstep on t clamped to 0..1, e.g. 0.25 gives 0.156 and 0.5 gives 0.5.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Integer lattice hash mapped to 0..1: products wrap, the sign bit is masked off and the
        /// result divided by int.MaxValue.
        /// </summary>
        private static float Hash(int x, int y, int seed)
        {
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0x7fffffff) / 2147483647f;
        }

        /// <summary>
        /// Value noise: blends the hashes of the four surrounding lattice corners with
        /// smoothstepped fractions; FloorToInt keeps negative inputs in the right cell.
        /// </summary>
        private static float Noise(float x, float y, int seed)
        {
            int ix = Mathf.FloorToInt(x);
            int iy = Mathf.FloorToInt(y);
            float fx = Smooth(x - ix);
            float fy = Smooth(y - iy);
            float a = Hash(ix, iy, seed);
            float b = Hash(ix + 1, iy, seed);
            float c = Hash(ix, iy + 1, seed);
            float d = Hash(ix + 1, iy + 1, seed);
            float top = a + (b - a) * fx;
            float bottom = c + (d - c) * fx;
            return top + (bottom - top) * fy;
        }

        /// <summary>
        /// Octaves halve in amplitude while frequency grows by 2.07, each reseeded by 71; the sum
        /// stays between 0 and 1 - 0.5^octaves, e.g. 0.9375 for four.
        /// </summary>
        private static float Fbm(float x, float y, int seed, int octaves)
        {
            float value = 0f;
            float amplitude = 0.5f;
            float frequency = 1f;
            for (int i = 0; i < octaves; i++)
            {
                value += Noise(x * frequency, y * frequency, seed + i * 71) * amplitude;
                frequency *= 2.07f;
                amplitude *= 0.5f;
            }
            return value;
        }

        /// <summary>
        /// Polynomial hash over the characters with wrapping int arithmetic, so it depends only on
        /// the Id's text; e.g. "A" gives 17*31+65 = 592.
        /// </summary>
        private static int StableSeed(string id)
        {
            int hash = 17;
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                hash = hash * 31 + c;
            }
            return hash;
        }
    }
}
