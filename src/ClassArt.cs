using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Classes have an identity, not words: each carries her own rune in the
    /// stave and her own portrait. Art is drawn, never photographed: runic
    /// strokes over a void, glowing at the edges. <c>Mage</c> and
    /// <c>Berserker</c> have their own palettes; any other class gets a quiet
    /// fallback.
    /// </summary>
    public static class ClassArt
    {
        /// <summary>
        /// Positions and radii below are fractions of these sizes, but stroke thickness and
        /// softness are in pixels. Changing a size therefore changes line weight relative to the
        /// image.
        /// </summary>
        public const int PortraitSize = 512;
        public const int RingSize = 512;

        // Layered the whole way down, because hairlines vanish once the texture
        // scales: a hot core over a wide, dim halo reads as thick light at any
        // size. Softness is relative to thickness (an exponential falloff), so
        // the layers keep the same proportions whatever the size.
        private const float CoreThickness = 0.9f;
        /// <summary>
        /// The core is full within 0.9 px of a stroke and gone at 0.9 + 1.1 = 2.0 px. The halo is
        /// full within 1.6 px and gone at 8.1 px. Softness must stay above zero, since the falloff
        /// divides by it.
        /// </summary>
        private const float CoreSoftness = 1.1f;
        private const float HaloThickness = 1.6f;
        private const float HaloSoftness = 6.5f;

        /// <summary>True once real art has been loaded for this class, rather
        /// than the painted stand-in.</summary>
        public static bool IsCustom(PlayerClass cls)
        {
            // Portrait is what fills CustomArt, so it runs first. Without it this returns false
            // for any class whose portrait has not been requested yet. Calling it also builds and
            // caches the texture.
            Portrait(cls);
            return CustomArt.Contains(cls);
        }

        public static Color AccentOf(PlayerClass cls)
        {
            return PaletteOf(cls).Accent;
        }

        /// <summary>The palette a class is given, or the quiet fallback for a
        /// class that has not been drawn yet — classes may be data-driven, so
        /// an unknown one must not fail.</summary>
        private static Palette PaletteOf(PlayerClass cls)
        {
            Palette result;
            // An unknown class gets the shared Fallback, never null.
            return Palettes.TryGetValue(cls, out result) ? result : Fallback;
        }

        public static Texture2D Portrait(PlayerClass cls)
        {
            Texture2D cached;
            // Unity objects compare equal to null once destroyed, so a texture destroyed elsewhere
            // is rebuilt here rather than returned dead.
            if (PortraitCache.TryGetValue(cls, out cached) && cached != null) return cached;

            Texture2D texture = LoadOverride(cls);
            if (texture != null) CustomArt.Add(cls);
            else texture = BuildPortrait(cls);
            // The result is cached either way, so an art file added after the first request is not
            // seen while this entry lives.
            PortraitCache[cls] = texture;
            return texture;
        }

        /// <summary>
        /// Real illustration, when one has been commissioned. Drop a PNG or JPG
        /// named after the class into the <c>art</c> folder beside the plugin —
        /// <c>mage.png</c>, <c>berserker.png</c> — and it replaces the painted
        /// stand-in. No code, no rebuild, just the file.
        /// </summary>
        private static Texture2D LoadOverride(PlayerClass cls)
        {
            try
            {
                // Location is empty when the assembly was loaded from bytes. There is then no
                // folder to search, and the painted portrait is used.
                string modFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(modFolder)) return null;

                // The file name is the enum name in lower case, mage for Mage. Invariant casing
                // keeps it independent of the player's culture.
                string key = cls.ToString().ToLowerInvariant();
                string artFolder = Path.Combine(modFolder, "art");

                // Extensions are tried in order, so mage.png wins over mage.jpg. A file that fails
                // to decode falls through to the next extension.
                foreach (string extension in ArtExtensions)
                {
                    string path = Path.Combine(artFolder, key + extension);
                    if (!File.Exists(path)) continue;

                    // The file is read before the texture exists, so a read error leaves no
                    // texture behind. LoadImage resizes the texture to the image, so 2x2 is only
                    // a starting size.
                    byte[] data = File.ReadAllBytes(path);
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (TryLoadImage(texture, data))
                    {
                        texture.wrapMode = TextureWrapMode.Clamp;
                        Plugin.Log.LogInfo("Illustrazione personalizzata caricata per " + cls + ": " + path);
                        return texture;
                    }
                    UnityEngine.Object.Destroy(texture);
                }

                return null;
            }
            catch (System.Exception e)
            {
                // Any read or reflection error ends the lookup with null, and the caller paints
                // the portrait instead.
                Plugin.Log.LogWarning("Illustrazione personalizzata per " + cls + " non caricata: " + e.Message);
                return null;
            }
        }

        // LoadImage lives in UnityEngine.ImageConversionModule, an assembly the
        // project does not reference, so it is found by reflection instead.
        internal static bool TryLoadImage(Texture2D texture, byte[] data)
        {
            // Type.GetType returns null rather than throwing when the type or its assembly cannot
            // be found. That makes this return false and leaves the painted art in place. The
            // lookup is repeated on every call.
            var type = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            var loadImage = type != null
                ? type.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(Texture2D), typeof(byte[]) }, null)
                : null;

            return loadImage != null && (bool)loadImage.Invoke(null, new object[] { texture, data });
        }

        private static Texture2D BuildPortrait(PlayerClass cls)
        {
            Palette p = PaletteOf(cls);
            int size = PortraitSize;
            float[] halo = new float[size * size];
            float[] stroke = new float[size * size];

            DrawStave(halo, stroke, size, cls);

            Color[] pixels = new Color[size * size];
            float mid = size * 0.5f;
            // Seeded by class, so each class gets the same stars every session and no two classes
            // share them.
            System.Random rng = new System.Random(7411 + (int)cls);

            // Background: void that lightens toward the center, with a faint
            // vignette, plus a few scattered stars.
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    // Normalised so radius is 0 at the centre, 1 at the middle of each edge and
                    // about 1.41 in the corners. At size 512, pixel 0 gives dx of about -0.998.
                    float dx = (x + 0.5f - mid) / mid;
                    float dy = (y + 0.5f - mid) / mid;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);

                    Color bg = Color.Lerp(p.Inner, p.Outer, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(radius)));
                    // The vignette is 1 at the centre and 0.45 at radius 1. It clamps to 0 in the
                    // corners (1 - 0.55 * 2 = -0.1), so the corners go black.
                    float vignette = Mathf.Clamp01(1f - 0.55f * radius * radius);
                    bg *= vignette;
                    pixels[i] = bg;
                }
            }

            // Stars go on after the background and before the strokes, so a stroke covers any star
            // it crosses.
            ScatterStars(pixels, size, rng, p);

            // Strokes over the background: the soft halo as coloured light
            // bleeding behind them, the lines themselves hot enough to carry
            // the colour after being squeezed down.
            for (int i = 0; i < pixels.Length; i++)
            {
                Color result = pixels[i];
                // The halo is added, not blended, so channels may exceed 1; the 8-bit RGBA32
                // texture clips them when stored.
                result += p.Glow * halo[i] * 0.85f;
                result = Color.Lerp(result, p.Core, stroke[i]);
                // Color arithmetic also touches alpha: the vignette multiply scales it and the
                // stars add to it. It is reset here so the portrait stays opaque.
                result.a = 1f;
                pixels[i] = result;
            }

            return Finalize(pixels, size);
        }

        private static void ScatterStars(Color[] pixels, int size, System.Random random, Palette palette)
        {
            // 170 stars at size 512, each a 3x3 dot clipped at the edges; overlapping dots add up.
            int count = size / 3;
            for (int i = 0; i < count; i++)
            {
                int sx = random.Next(size);
                int sy = random.Next(size);
                // Brightness runs from 0.25 to 0.80. With the 0.5 factor, the centre pixel gains
                // at most 0.4 of Core and each neighbour a quarter of that.
                float brightness = 0.25f + (float)random.NextDouble() * 0.55f;
                // 3x3 falloff dot
                for (int oy = -1; oy <= 1; oy++)
                {
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        int px = sx + ox;
                        int py = sy + oy;
                        if (px < 0 || py < 0 || px >= size || py >= size) continue;
                        float fall = (ox == 0 && oy == 0) ? 1f : 0.25f;
                        pixels[py * size + px] += palette.Core * brightness * fall * 0.5f;
                    }
                }
            }
        }

        /// <summary>
        /// The rune ring carved around her HUD figure: every rune of the set,
        /// evenly spaced, over a transparent background — the UI paints her
        /// accent tint behind it.
        /// </summary>
        public static Texture2D RuneRing(PlayerClass cls)
        {
            Texture2D cached;
            if (RingCache.TryGetValue(cls, out cached) && cached != null) return cached;

            Palette p = PaletteOf(cls);
            int size = RingSize;
            float[] halo = new float[size * size];
            float[] stroke = new float[size * size];
            DrawRing(halo, stroke, size);

            Color[] pixels = new Color[size * size];
            for (int i = 0; i < pixels.Length; i++)
            {
                // The halo peaks at 0.75, so on its own it reaches alpha 0.6; only the strokes
                // become opaque.
                float alpha = Mathf.Clamp01(halo[i] * 0.8f + stroke[i]);
                // 0.001 rounds to zero in an 8-bit channel, so these pixels are written as plain
                // transparent black.
                if (alpha <= 0.001f)
                {
                    pixels[i] = new Color(0f, 0f, 0f, 0f);
                    continue;
                }

                // The soft outer light keeps her tint; the lines themselves
                // burn toward the hot core, which is what reads as carved
                // rather than painted flat.
                Color result = Color.Lerp(p.Glow, p.Core, stroke[i]);
                result.a = alpha;
                pixels[i] = result;
            }

            Texture2D texture = Finalize(pixels, size);
            RingCache[cls] = texture;
            return texture;
        }

        /// <summary>How many glyphs the ring has.</summary>
        public static int RuneGlyphCount { get { return Runes.Length; } }

        /// <summary>The strokes of one ring glyph, wrapping around — a class may
        /// ask for an indexed glyph without knowing how many exist.</summary>
        public static float[] RuneSegments(int index)
        {
            // C# % keeps the sign of the dividend, so the second modulo folds negatives into
            // range: with 24 runes, -1 gives ((-1 % 24) + 24) % 24 = 23. The shared array itself
            // is returned, so writing into it changes every later rendering.
            index = ((index % Runes.Length) + Runes.Length) % Runes.Length;
            return Runes[index];
        }

        private static Texture2D Finalize(Color[] pixels, int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear; // softens the painted edges
            // HideAndDontSave keeps the texture out of the scene and out of
            // Resources.UnloadUnusedAssets. The caches hold it, and nothing here destroys it.
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// A scatter of the shared rune strokes on a transparent sheet.
        /// Deterministic per seed, so every use reads the same way.
        /// </summary>
        public static Texture2D RuneSheet(int width, int height, Color color, int count, int seed)
        {
            float[] halo = new float[width * height];
            float[] stroke = new float[width * height];
            System.Random rng = new System.Random(seed);

            // Glyphs are 20% of the height, jittered to 15-25%; at height 128 that is 19.2 to 32
            // px.
            float scale = height * 0.2f;

            for (int n = 0; n < count; n++)
            {
                // Centres span the full width but only 22%-78% of the height, which keeps glyph
                // bodies clear of the top and bottom rows.
                Vector2 center = new Vector2((float)rng.NextDouble() * width,
                                             Mathf.Lerp(height * 0.22f, height * 0.78f, (float)rng.NextDouble()));
                // Every draw comes from the one seeded generator in a fixed order. Adding,
                // removing or reordering a call here changes every sheet made from a given seed.
                float[] rune = Runes[rng.Next(Runes.Length)];
                float jitter = scale * (0.75f + (float)rng.NextDouble() * 0.5f);
                DrawGlyphOn(halo, stroke, width, height, rune, center, jitter);
            }

            Color[] pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                float alpha = Mathf.Clamp01(halo[i] * 0.7f + stroke[i]);
                Color c = color;
                c.a = alpha;
                pixels[i] = c;
            }

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Repeat; // the sheet tiles
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        private static void DrawGlyphOn(float[] halo, float[] core, int width, int height, float[] rune, Vector2 center, float scale)
        {
            // A trailing group of fewer than four numbers is ignored; DrawGlyph does the same.
            for (int i = 0; i + 3 < rune.Length; i += 4)
            {
                Vector2 a = new Vector2(center.x + (rune[i + 0] - 0.5f) * scale, center.y + (rune[i + 1] - 0.5f) * scale);
                Vector2 b = new Vector2(center.x + (rune[i + 2] - 0.5f) * scale, center.y + (rune[i + 3] - 0.5f) * scale);
                // The sheet tiles sideways, so a stroke is drawn again one width to either side
                // and what crosses an edge comes back in at the other.
                for (int tile = -1; tile <= 1; tile++)
                {
                    Vector2 shift = new Vector2(tile * width, 0f);
                    RasterizeOn(halo, width, height, a + shift, b + shift, HaloThickness, HaloSoftness, 0.75f);
                    RasterizeOn(core, width, height, a + shift, b + shift, CoreThickness, CoreSoftness, 1f);
                }
            }
        }

        /// <summary>
        /// Same falloff as Rasterize, for a buffer that need not be square; width sets the row
        /// stride.
        /// </summary>
        private static void RasterizeOn(float[] buffer, int width, int height, Vector2 a, Vector2 b,
                                        float thickness, float softness, float intensity)
        {
            float radius = thickness + softness + 1f;
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - radius));
            int maxX = Mathf.Min(width - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + radius));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - radius));
            int maxY = Mathf.Min(height - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + radius));

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float d = DistanceToSegment(new Vector2(x + 0.5f, y + 0.5f), a, b);
                    float t = 1f - Mathf.Clamp01((d - thickness) / softness);
                    if (t <= 0f) continue;
                    t = t * t * (3f - 2f * t) * intensity; // smoothstep falloff
                    int idx = y * width + x;
                    if (t > buffer[idx]) buffer[idx] = t;  // stroke-like, no dimming
                }
            }
        }

        private static void DrawStave(float[] halo, float[] core, int size, PlayerClass cls)
        {
            float mid = size * 0.5f;
            // Every measure below is a fraction of size. At 512, the circles sit at 169 and 158.7
            // px (a 10.2 px gap) and the medallion at 62.5 px. The spokes run from 62.5 to 185.3
            // px, past the outer circle. The class rune's 76.8 px box has its corners 54.3 px out,
            // inside the medallion.
            float extent = size;
            Vector2 center = new Vector2(mid, mid);

            // Outer and inner circles, with a tight gap between them.
            AddCircle(halo, core, size, center, extent * 0.330f, 96);
            AddCircle(halo, core, size, center, extent * 0.310f, 96);

            // Central medallion.
            AddCircle(halo, core, size, center, extent * 0.122f, 64);

            // Spokes between the medallion and the circles, spiced with small
            // ticks so it reads as inscribed rather than abstract.
            const int spokes = 8;
            float centerOffset = extent * 0.122f;
            float outer = extent * 0.362f;
            for (int i = 0; i < spokes; i++)
            {
                // The half-step offset of PI/8 (22.5 degrees) sets the spokes between the axes
                // rather than on them.
                float ang = i * Mathf.PI * 2f / spokes + Mathf.PI / spokes;
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                Vector2 tangent = new Vector2(-dir.y, dir.x);

                Vector2 a = center + dir * centerOffset;
                Vector2 b = center + dir * outer;
                AddSegment(halo, core, size, a, b);

                float tick = extent * 0.042f;
                // With 8 spokes each ornament appears twice, on spokes i and i + 4, directly
                // opposite each other.
                switch (i % 4)
                {
                    case 0: // crossbar
                        AddSegment(halo, core, size, b - tangent * tick, b + tangent * tick);
                        AddSegment(halo, core, size, b - dir * (extent * 0.042f) - tangent * tick * 0.6f,
                                                    b - dir * (extent * 0.042f) + tangent * tick * 0.6f);
                        break;
                    case 1: // forked tines at the end
                        AddSegment(halo, core, size, b, b + (dir + tangent).normalized * tick * 1.4f);
                        AddSegment(halo, core, size, b, b + (dir - tangent).normalized * tick * 1.4f);
                        break;
                    case 2: // small diamond
                    {
                        Vector2 d0 = b + dir * tick;
                        Vector2 d1 = b + tangent * tick;
                        Vector2 d2 = b - dir * tick;
                        Vector2 d3 = b - tangent * tick;
                        AddSegment(halo, core, size, d0, d1);
                        AddSegment(halo, core, size, d1, d2);
                        AddSegment(halo, core, size, d2, d3);
                        AddSegment(halo, core, size, d3, d0);
                        break;
                    }
                    default: // step / foot
                        AddSegment(halo, core, size, b, b + tangent * tick);
                        AddSegment(halo, core, size, b + tangent * tick, b + tangent * tick - dir * tick);
                        break;
                }
            }

            // The class's own rune, centered on the medallion.
            DrawGlyph(halo, core, size, RuneOf(cls), center, extent * 0.150f, 0f);
        }

        /// <summary>The rune a class carries in her stave; a class without one
        /// gets the plain stave.</summary>
        private static float[] RuneOf(PlayerClass cls)
        {
            // These indices point into Runes by position, so inserting or reordering entries there
            // changes which rune a class carries. Mage gets entry 3, Berserker entry 1, and any
            // other class the plain stave at 10.
            switch (cls)
            {
                case PlayerClass.Mage:
                    return Runes[3];
                case PlayerClass.Berserker:
                    return Runes[1];
                default:
                    return Runes[10];
            }
        }

        // Hand-stroked runes on a unit box (y up), four numbers per stroke.
        // One set for every rendering: the portrait's stave, the HUD ring and
        // the rune sheet.
        private static readonly float[][] Runes = new float[][]
        {
            // rúnstafir: bar, limbs, and the bar struck through
            new float[] {0.35f,0f,  0.35f,1f,   0.35f,0.85f,0.8f,0.65f,   0.35f,0.55f,0.8f,0.35f},
            // thurs — angular, thorned
            new float[] {0.2f,0f,   0.2f,1f,    0.2f,1f,0.8f,0.72f,   0.8f,0.72f,0.8f,0f},
            // uruz — bow one way
            new float[] {0.25f,0f,  0.25f,1f,   0.25f,0.78f,0.72f,0.5f,   0.72f,0.5f,0.25f,0.22f},
            // raidho — bow the other way
            new float[] {0.3f,0f,   0.3f,1f,    0.3f,1f,0.78f,0.76f,    0.3f,0.62f,0.78f,0.38f},
            // kenaz — wide chevron on a bar
            new float[] {0.25f,0f,  0.25f,1f,   0.25f,1f,0.72f,0.84f,   0.72f,0.84f,0.25f,0.55f,   0.25f,0.55f,0.78f,0f},
            // wunjo
            new float[] {0.25f,0.5f,0.78f,1f,   0.25f,0.5f,0.78f,0f},
            // hagalaz
            new float[] {0.18f,0f,  0.82f,1f,   0.18f,1f,0.82f,0f},
            // nauthiz
            new float[] {0.28f,0f,  0.28f,1f,   0.28f,1f,0.76f,0.78f,   0.76f,0.78f,0.28f,0.56f},
            // isa
            new float[] {0.24f,0f,  0.24f,1f,   0.76f,0f,0.76f,1f,      0.24f,0.66f,0.76f,0.34f},
            // seax — a knife as glyph
            new float[] {0.3f,0f,   0.3f,1f,    0.1f,0.32f,0.88f,0.72f},
            // a plain stave
            new float[] {0.5f,0f,   0.5f,1f},
            // tyr
            new float[] {0.3f,0.55f,0.55f,0.82f,  0.55f,0.82f,0.3f,1f,  0.7f,0.45f,0.45f,0.18f,  0.45f,0.18f,0.7f,0f},
            // tiwaz
            new float[] {0.38f,0.08f,0.38f,0.92f, 0.38f,0.92f,0.76f,1f,  0.38f,0.08f,0.02f,0f},
            // fehu, one stave and two limbs
            new float[] {0.3f,0f,   0.3f,1f,    0.3f,1f,0.76f,0.82f,    0.3f,0f,0.76f,0.18f},
            // sowilo
            new float[] {0.5f,0f,   0.5f,1f,    0.5f,0.68f,0.14f,1f,    0.5f,0.68f,0.86f,1f},
            // mannaz, broken at one corner
            new float[] {0.76f,1f,  0.3f,0.74f, 0.3f,0.74f,0.72f,0.4f,  0.72f,0.4f,0.24f,0f},
            // ingwaz
            new float[] {0.5f,0f,   0.5f,1f,    0.5f,1f,0.18f,0.68f,    0.5f,1f,0.82f,0.68f},
            // dagaz
            new float[] {0.28f,0f,  0.28f,1f,   0.28f,1f,0.74f,0.8f,
                         0.74f,0.8f,0.28f,0.54f,0.28f,0.54f,0.74f,0.3f,
                         0.74f,0.3f,0.28f,0.06f},
            // laguz
            new float[] {0.24f,0f,  0.24f,1f,   0.76f,0f,0.76f,1f,      0.24f,1f,0.5f,0.62f,   0.5f,0.62f,0.76f,1f},
            // perthro
            new float[] {0.18f,0f,  0.18f,1f,   0.82f,0f,0.82f,1f,      0.18f,1f,0.82f,0.46f,  0.82f,1f,0.18f,0.46f},
            // ehwaz
            new float[] {0.34f,0f,  0.34f,1f,   0.34f,1f,0.76f,0.7f},
            // inguz, the diamond
            new float[] {0.5f,0.05f,0.86f,0.5f, 0.86f,0.5f,0.5f,0.95f,
                         0.5f,0.95f,0.14f,0.5f, 0.14f,0.5f,0.5f,0.05f},
            // algiz
            new float[] {0.18f,0f,  0.18f,1f,   0.82f,0f,0.82f,1f,      0.18f,0f,0.82f,1f,     0.18f,1f,0.82f,0f},
            // gebo
            new float[] {0.5f,1f,   0.82f,0.62f, 0.82f,0.62f,0.5f,0.32f,
                         0.5f,0.32f,0.18f,0.62f, 0.18f,0.62f,0.5f,1f,
                         0.5f,0.32f,0.84f,0f,   0.5f,0.32f,0.16f,0f},
        };

        private static void DrawGlyph(float[] halo, float[] core, int size, float[] rune,
                                      Vector2 center, float scale, float rotation)
        {
            // Rotation is in radians about the box centre; 0 leaves the rune upright.
            float cos = Mathf.Cos(rotation), sin = Mathf.Sin(rotation);
            for (int i = 0; i + 3 < rune.Length; i += 4)
            {
                Vector2 a = Place(rune[i + 0], rune[i + 1], center, scale, cos, sin);
                Vector2 b = Place(rune[i + 2], rune[i + 3], center, scale, cos, sin);
                AddSegment(halo, core, size, a, b);
            }
        }

        // Every rune of the set, evenly spaced around the ring.
        private static void DrawRing(float[] halo, float[] core, int size)
        {
            // The ring takes every entry, so adding a rune adds a glyph and tightens the spacing.
            // At size 512, 24 runes sit 15 degrees apart, about 55.6 px of arc on a 212.5 px
            // radius.
            int glyphCount = Runes.Length;
            float mid = size * 0.5f;
            float ringRadius = size * 0.415f;
            float glyphSize = size * 0.055f;

            for (int index = 0; index < glyphCount; index++)
            {
                // Texture rows grow upward, so angle -PI/2 puts rune 0 straight below the centre,
                // and the rest follow counter-clockwise.
                float angle = index * Mathf.PI * 2f / glyphCount - Mathf.PI * 0.5f;
                // Rotating by angle - PI/2 turns each rune's top toward (cos angle, sin angle),
                // away from the centre.
                Vector2 c = new Vector2(mid + Mathf.Cos(angle) * ringRadius,
                                        mid + Mathf.Sin(angle) * ringRadius);

                // Each glyph is turned to face outward so the ring reads
                // around rather than upright.
                DrawGlyph(halo, core, size, Runes[index], c, glyphSize, angle - Mathf.PI * 0.5f);
            }
        }

        /// <summary>
        /// The unit box is shifted so (0.5, 0.5) lands on center, then scaled and rotated. Up in
        /// the box is up in the texture.
        /// </summary>
        private static Vector2 Place(float x, float y, Vector2 center, float scale, float cos, float sin)
        {
            float lx = (x - 0.5f) * scale;
            float ly = (y - 0.5f) * scale;
            return new Vector2(center.x + lx * cos - ly * sin,
                               center.y + lx * sin + ly * cos);
        }

        private static void AddSegment(float[] halo, float[] core, int size, Vector2 a, Vector2 b)
        {
            Rasterize(halo, size, a, b, HaloThickness, HaloSoftness, 0.75f);
            Rasterize(core, size, a, b, CoreThickness, CoreSoftness, 1f);
        }

        private static void AddCircle(float[] halo, float[] core, int size, Vector2 center, float radius, int steps)
        {
            // Chords run from angle 0 round to 2*PI, so the last point meets the first and closes
            // the loop. At 96 steps on a 169 px radius, each chord is about 11 px.
            Vector2 prev = new Vector2(center.x + radius, center.y);
            for (int s = 1; s <= steps; s++)
            {
                float a = s * Mathf.PI * 2f / steps;
                Vector2 next = new Vector2(center.x + Mathf.Cos(a) * radius, center.y + Mathf.Sin(a) * radius);
                AddSegment(halo, core, size, prev, next);
                prev = next;
            }
        }

        /// <summary>
        /// Only pixels within thickness + softness + 1 of the segment's bounding box are visited,
        /// because t is already zero past thickness + softness; that is 9.1 px around each halo
        /// segment. Pixels are measured from their centres.
        /// </summary>
        private static void Rasterize(float[] buffer, int size, Vector2 a, Vector2 b,
                                      float thickness, float softness, float intensity)
        {
            float radius = thickness + softness + 1f;
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - radius));
            int maxX = Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + radius));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - radius));
            int maxY = Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + radius));

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float d = DistanceToSegment(new Vector2(x + 0.5f, y + 0.5f), a, b);
                    float t = 1f - Mathf.Clamp01((d - thickness) / softness);
                    if (t <= 0f) continue;
                    t = t * t * (3f - 2f * t) * intensity; // smoothstep falloff
                    int idx = y * size + x;
                    // Taking the maximum rather than the sum means crossings and overlapping
                    // circle chords do not brighten, and each buffer stays between 0 and its
                    // intensity.
                    if (t > buffer[idx]) buffer[idx] = t;  // stroke-like, no dimming
                }
            }
        }

        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // A zero-length segment is treated as a point, which also keeps the division below off
            // zero.
            if (len2 < 1e-6f) return Vector2.Distance(p, a);
            // Clamping the projection to 0..1 measures to the nearer end past either tip, which
            // gives strokes round caps.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
            return Vector2.Distance(p, a + ab * t);
        }

        private class Palette
        {
            public Color Inner;   // center of the background gradient
            public Color Outer;   // edges of the background gradient
            public Color Glow;    // light bled behind the strokes
            public Color Core;    // hot cores of the strokes
            public Color Accent;  // UI chrome tint
        }

        private static readonly Dictionary<PlayerClass, Palette> Palettes = new Dictionary<PlayerClass, Palette>
        {
            {
                PlayerClass.Mage, new Palette
                {
                    Inner  = new Color(0.14f, 0.19f, 0.35f),   // lighter cobalt center
                    Outer  = new Color(0.02f, 0.03f, 0.07f),   // near-black navy edges
                    Glow   = new Color(0.32f, 0.70f, 1.00f),   // cold light
                    Core   = new Color(0.90f, 0.97f, 1.00f),
                    Accent = new Color(0.58f, 0.84f, 1.00f),
                }
            },
            {
                PlayerClass.Berserker, new Palette // warm palette
                {
                    Inner  = new Color(0.30f, 0.075f, 0.045f), // blood ember
                    Outer  = new Color(0.055f, 0.018f, 0.014f),
                    Glow   = new Color(1.00f, 0.18f, 0.06f),
                    Core   = new Color(1.00f, 0.78f, 0.36f),
                    Accent = new Color(0.96f, 0.34f, 0.17f),
                }
            },
        };

        // A class nobody has drawn yet still deserves her ring — quiet
        // hearth-light silver, not an alarm: defaults are normal, not wrong.
        private static readonly Palette Fallback = new Palette
        {
            Inner  = new Color(0.16f, 0.15f, 0.13f),
            Outer  = new Color(0.04f, 0.04f, 0.03f),
            Glow   = new Color(0.95f, 0.75f, 0.35f),
            Core   = new Color(1.00f, 0.95f, 0.82f),
            Accent = new Color(0.90f, 0.78f, 0.52f),
        };

        /// <summary>
        /// The caches live for the process, keyed per class. They are not locked, and Texture2D may
        /// only be created on Unity's main thread.
        /// </summary>
        private static readonly Dictionary<PlayerClass, Texture2D> PortraitCache = new Dictionary<PlayerClass, Texture2D>();
        private static readonly Dictionary<PlayerClass, Texture2D> RingCache = new Dictionary<PlayerClass, Texture2D>();
        private static readonly HashSet<PlayerClass> CustomArt = new HashSet<PlayerClass>();
        private static readonly string[] ArtExtensions = { ".png", ".jpg", ".jpeg" };
    }
}
