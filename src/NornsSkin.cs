/*
 * Supplies the colours, IMGUI styles and runtime-generated textures used to draw the ability bar
 * and the codex, plus small drawing helpers. EnsureBuilt creates every style from GUI.skin.label,
 * so it belongs in OnGUI code and must run before any style field is read. It rebuilds the styles
 * whenever Loc.Revision changes. ResolveFonts picks the fonts: an OS font for languages flagged by
 * Loc.NeedsNonLatinFont, otherwise Jotunn's GUIManager fonts, otherwise none. Textures are made on
 * first request and cached in static fields. Fill multiplies its tint by the current GUI.color
 * alpha, and Frame and HorizontalRule draw through it.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Drawing assets of the ability bar and the codex: palette, textures, styles. Everything is
    /// built at runtime, to keep the package without loose assets in it.
    /// </summary>
    public static class NornsSkin
    {
        public static readonly Color Gold = new Color(0.85f, 0.72f, 0.44f);
        public static readonly Color GoldBright = new Color(1f, 0.9f, 0.66f);
        public static readonly Color Parchment = new Color(0.87f, 0.83f, 0.75f);
        public static readonly Color Muted = new Color(0.62f, 0.60f, 0.56f);
        public static readonly Color Ink = new Color(0.05f, 0.05f, 0.06f);

        // Shades to replace Color.white on values displayed in HUD styles: Unity applies the style
        // tint to every character, so white on white appears flat.
        public static readonly Color TextBright = new Color(0.95f, 0.93f, 0.88f);
        public static readonly Color TextDim = new Color(0.74f, 0.71f, 0.67f);
        public static readonly Color TextBody = new Color(0.88f, 0.85f, 0.8f);
        public static readonly Color Positive = new Color(0.66f, 0.92f, 0.56f);
        public static readonly Color Negative = new Color(0.98f, 0.55f, 0.47f);
        public static readonly Color Disabled = new Color(0.68f, 0.65f, 0.61f);

        // ----------------------------------------------------------------- styles

        public static GUIStyle Title, Subtitle, ClassName, Confirm, Tab, HudClass, HudProgress;
        public static GUIStyle HudSlotName, HudSlotSub, HudSlotCost, HudIconBadge, HudCast;
        public static GUIStyle PassiveLine;
        public static GUIStyle CodexSpellName, CodexStats, CodexSection, CodexCounter, CodexCardBody, Body;
        public static GUIStyle Tagline, SpellName, SpellFlavor, BadgeText;

        /// <summary>Body of card text: a single wrapped flavour line in the cards.</summary>
        public static GUIStyle FlavorWrapped;

        /// <summary>Small button of the confirmation dialog: the background comes from <see cref="Confirm"/>.</summary>
        public static GUIStyle SmallButton;

        /// <summary>
        /// The cached-texture getters test these with Unity's bool conversion, so a texture that
        /// has been destroyed counts as missing and is built again.
        /// </summary>
        private static Texture2D _panel, _backdrop, _disc, _rule, _buttonIdle, _buttonHover;
        private static bool _built;

        // Language the styles were built for: rebuilt on a change, together with the
        // cached Jotunn fonts, which are valid for the Latin subset only.
        private static int _builtRevision = -1;

        /// <summary>Builds the styles with Jotunn's norse fonts: Unity presets are kept only as fallback.</summary>
        public static void EnsureBuilt()
        {
            // On a rebuild every style is replaced by a new object. Any caller that kept a
            // reference to an earlier GUIStyle keeps the old font and settings.
            if (_built && _builtRevision == Loc.Revision) return;
            _built = true;
            _builtRevision = Loc.Revision;

            // Both fonts can stay null. A GUIStyle with a null font falls back to the skin's
            // default font.
            Font display, body;
            ResolveFonts(out display, out body);

            // Each style copies GUI.skin.label, so it inherits that label's padding, margins and
            // states. Only the fields listed here are overridden.
            Title = new GUIStyle(GUI.skin.label)
            {
                font = display, fontSize = 34,
                alignment = TextAnchor.MiddleCenter, normal = { textColor = GoldBright },
                wordWrap = false
            };
            Subtitle = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 15, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Muted }, wordWrap = true
            };
            ClassName = new GUIStyle(GUI.skin.label)
            {
                font = display, fontSize = 26, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = GoldBright }
            };
            Tagline = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 16, fontStyle = FontStyle.Italic,
                normal = { textColor = Gold }, wordWrap = true
            };
            Body = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 15,
                normal = { textColor = Parchment }, wordWrap = true, richText = true
            };
            SpellName = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 16, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft, normal = { textColor = Parchment }
            };
            SpellFlavor = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 13, fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleLeft, normal = { textColor = Muted }, wordWrap = false
            };
            BadgeText = new GUIStyle(GUI.skin.label)
            {
                font = display, fontSize = 15, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Ink }
            };
            // Confirm is a label style whose hover and active states turn white. It gets button
            // backgrounds at the end of EnsureBuilt.
            Confirm = new GUIStyle(GUI.skin.label)
            {
                font = display, fontSize = 22, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = GoldBright }, hover = { textColor = Color.white }, active = { textColor = Color.white }
            };
            Tab = new GUIStyle(GUI.skin.label)
            {
                font = display, fontSize = 18, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Muted }, hover = { textColor = GoldBright }
            };
            PassiveLine = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 13, fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleCenter, normal = { textColor = Muted }
            };
            CodexSpellName = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 16, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft, normal = { textColor = Parchment }
            };
            CodexStats = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 12, alignment = TextAnchor.MiddleLeft,
                normal = { textColor = Muted }
            };
            CodexSection = new GUIStyle(GUI.skin.label)
            {
                font = display, fontSize = 20, alignment = TextAnchor.MiddleLeft,
                normal = { textColor = GoldBright }
            };
            CodexCounter = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 12, fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleRight, normal = { textColor = Muted }
            };
            CodexCardBody = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 13,
                normal = { textColor = Parchment }, wordWrap = true, richText = true,
                clipping = TextClipping.Clip
            };
            FlavorWrapped = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 13, fontStyle = FontStyle.Italic,
                alignment = TextAnchor.UpperLeft, normal = { textColor = Muted }, wordWrap = true
            };
            SmallButton = new GUIStyle(GUI.skin.label)
            {
                font = display, fontSize = 14, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Gold }, hover = { textColor = GoldBright }, active = { textColor = Color.white }
            };

            HudClass = new GUIStyle(GUI.skin.label)
            {
                font = display, fontSize = 17, alignment = TextAnchor.MiddleLeft, normal = { textColor = GoldBright }
            };
            HudProgress = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 13, alignment = TextAnchor.MiddleRight, normal = { textColor = Muted }
            };
            HudSlotName = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Parchment }
            };
            HudSlotSub = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 12, alignment = TextAnchor.MiddleCenter, normal = { textColor = Muted }
            };
            // White at 0.32 alpha, so cost text stays faint whatever it is drawn over.
            HudSlotCost = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 10, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 1f, 1f, 0.32f) }
            };
            HudIconBadge = new GUIStyle(GUI.skin.label)
            {
                font = body, fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Color.white }
            };
            HudCast = new GUIStyle(GUI.skin.label)
            {
                font = display, fontSize = 15, alignment = TextAnchor.MiddleCenter, normal = { textColor = GoldBright }
            };

            // Backgrounds of the buttons drawn as labels.
            Confirm.normal.background = ButtonIdle();
            // Hover and active share the brighter bar, so pressing looks the same as hovering.
            Confirm.hover.background = ButtonHover();
            Confirm.active.background = ButtonHover();
            // A fully transparent 1x1 texture gives idle tabs no fill. Hover then shows ButtonIdle
            // and active shows ButtonHover.
            Tab.normal.background = Solid(new Color(0f, 0f, 0f, 0f));
            Tab.hover.background = ButtonIdle();
            Tab.active.background = ButtonHover();
            SmallButton.normal.background = ButtonIdle();
            SmallButton.hover.background = ButtonHover();
            SmallButton.active.background = ButtonHover();
        }

        // ----------------------------------------------------- runtime fonts

        /// <summary>
        /// Dynamic fonts of the system for the languages Jotunn's does not carry. They are
        /// cached per language because building them is not free, and valid until the language
        /// changes: EnsureBuilt rebuilds the styles at that point.
        /// </summary>
        private static Font _systemFont;
        /// <summary>
        /// Language that _systemFont was created for. SystemFont compares it with Loc.Language to
        /// decide whether the cached font is still valid.
        /// </summary>
        private static string _systemFontLanguage;

        /// <summary>
        /// Order of choice: the OS font for non-Latin languages first. If that font cannot be
        /// created, it falls through to the Jotunn fonts.
        /// </summary>
        private static void ResolveFonts(out Font display, out Font body)
        {
            display = null;
            body = null;
            if (Loc.NeedsNonLatinFont)
            {
                Font sys = SystemFont();
                if (sys != null) { display = sys; body = sys; return; }
            }
            try
            {
                GUIManager g = GUIManager.Instance;
                // Display prefers NorseBold and falls back to Norse; body prefers AveriaSerif and
                // falls back to AveriaSerifBold. The surrounding catch swallows any exception from
                // GUIManager, which leaves the fonts null.
                if (g != null) { display = g.NorseBold ?? g.Norse; body = g.AveriaSerif ?? g.AveriaSerifBold; }
            }
            catch { }
        }

        /// <summary>
        /// Ordered candidates of a dynamic OS font: per language, its script alternative first,
        /// then the generic ones the runtime's own fallback chain tries.
        /// </summary>
        private static string[] FontCandidates()
        {
            // Matches the exact language strings below. Any other language gets the generic
            // Latin-script list.
            switch (Loc.Language)
            {
                case "Chinese":
                    return new[] { "Microsoft YaHei", "SimHei", "SimSun", "Noto Sans CJK SC", "Source Han Sans SC", "PingFang SC", "Arial Unicode MS" };
                case "Chinese_Trad":
                    return new[] { "Microsoft JhengHei", "PMingLiU", "MingLiU", "Noto Sans CJK TC", "Source Han Sans TC", "PingFang TC", "Arial Unicode MS" };
                case "Japanese":
                    return new[] { "Yu Gothic", "Meiryo", "MS Gothic", "Noto Sans CJK JP", "Source Han Sans JP", "Hiragino Sans", "Arial Unicode MS" };
                case "Korean":
                    return new[] { "Malgun Gothic", "Gulim", "Batang", "Noto Sans CJK KR", "Source Han Sans KR", "Apple SD Gothic Neo", "Arial Unicode MS" };
                default:
                    return new[] { "Segoe UI", "Tahoma", "Verdana", "Arial", "DejaVu Sans", "Liberation Sans", "Noto Sans", "Helvetica" };
            }
        }

        private static Font SystemFont()
        {
            // The cache holds only while the language matches. After a failed creation _systemFont
            // is null, so the next call tries again and logs again.
            if (_systemFont != null && _systemFontLanguage == Loc.Language) return _systemFont;
            _systemFontLanguage = Loc.Language;
            _systemFont = null;
            try
            {
                // Unity picks from the name array in order, skipping fonts that are not installed.
                // Size 16 is only a starting size, since each style sets its own fontSize.
                Font f = Font.CreateDynamicFontFromOSFont(FontCandidates(), 16);
                if (f != null)
                {
                    // HideAndDontSave keeps the font out of the hierarchy and out of
                    // Resources.UnloadUnusedAssets, so the static reference stays usable.
                    f.hideFlags = HideFlags.HideAndDontSave;
                    _systemFont = f;
                    Plugin.Log.LogInfo("Font di sistema per " + Loc.Language + ": " + f.name);
                }
                else Plugin.Log.LogWarning("Nessun font di sistema trovato per " + Loc.Language + ": il testo dei pannelli potrebbe non essere leggibile.");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Font di sistema non creato: " + e.Message); }
            return _systemFont;
        }

        // ------------------------------------------------------ primitive drawing

        private static readonly Dictionary<int, Texture2D> SolidCache = new Dictionary<int, Texture2D>();

        public static Texture2D Solid(Color color)
        {
            // Keyed by the hash of the 8-bit colour. Colours that round to the same channels share
            // one texture: 0.2 and 0.201 both become 51.
            int key = ((Color32)color).GetHashCode();
            Texture2D t;
            // The bool test on t also rebuilds a cached texture that Unity has destroyed.
            if (SolidCache.TryGetValue(key, out t) && t) return t;
            t = New(1, 1);
            t.SetPixel(0, 0, color);
            t.Apply();
            SolidCache[key] = t;
            return t;
        }

        /// <summary>Dark panel with a vertical gradient: shared fill of panels and cards.</summary>
        public static Texture2D Panel()
        {
            if (_panel) return _panel;
            // An 8-pixel width is enough for a texture that varies only vertically. The fixed seed
            // gives the same noise on every build.
            const int W = 8, H = 256;
            var px = new Color[W * H];
            var rng = new System.Random(90210);
            for (int y = 0; y < H; y++)
            {
                // Row 0, the texture's bottom, gets t = 1 and the lighter colour. Row 255 gets t =
                // 0 and the darker one.
                float t = 1f - y / (float)(H - 1);
                Color baseColor = Color.Lerp(new Color(0.055f, 0.055f, 0.065f), new Color(0.105f, 0.100f, 0.098f), t);
                for (int x = 0; x < W; x++)
                {
                    // The same offset of at most ±0.009 is added to r, g and b, so the grain stays
                    // grey. Alpha stays at 0.985.
                    float noise = ((float)rng.NextDouble() - 0.5f) * 0.018f;
                    px[y * W + x] = new Color(baseColor.r + noise, baseColor.g + noise, baseColor.b + noise, 0.985f);
                }
            }
            _panel = New(W, H);
            _panel.SetPixels(px);
            _panel.Apply();
            return _panel;
        }

        /// <summary>Radial dim behind the codex, by plain alpha.</summary>
        public static Texture2D Backdrop()
        {
            if (_backdrop) return _backdrop;
            const int W = 256, H = 256;
            var px = new Color[W * H];
            float c = W / 2f;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Pixel centres are mapped to -1..1 on each axis. Dividing by 1.414 puts the
                    // corners at d ≈ 1.
                    float dx = (x + 0.5f - c) / c, dy = (y + 0.5f - c) / c;
                    float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / 1.414f);
                    // Squaring keeps the centre lighter for longer. At an edge midpoint d ≈ 0.707
                    // and d² ≈ 0.5, so alpha ≈ 0.78, between 0.62 at the centre and 0.94 at the
                    // corners.
                    float a = Mathf.Lerp(0.62f, 0.94f, d * d);
                    px[y * W + x] = new Color(0f, 0f, 0f, a);
                }
            _backdrop = New(W, H);
            _backdrop.SetPixels(px);
            _backdrop.Apply();
            return _backdrop;
        }

        /// <summary>Circle with a smoothly anti-aliased edge: picked-slot highlight and casting ring.</summary>
        public static Texture2D Disc()
        {
            if (_disc) return _disc;
            const int S = 64;
            var px = new Color[S * S];
            float c = S / 2f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float dx = (x + 0.5f - c) / c, dy = (y + 0.5f - c) / c;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Fully opaque out to 0.86 of the radius, then smoothly transparent at the
                    // rim. The disc is white so that Fill's tint sets its colour.
                    float a = 1f - Mathf.SmoothStep(0.86f, 1f, dist);
                    px[y * S + x] = new Color(1f, 1f, 1f, a);
                }
            _disc = New(S, S);
            _disc.SetPixels(px);
            _disc.Apply();
            return _disc;
        }

        /// <summary>Horizontal rule that fades at both ends.</summary>
        public static Texture2D Rule()
        {
            if (_rule) return _rule;
            const int W = 256;
            var px = new Color[W];
            for (int x = 0; x < W; x++)
            {
                // t runs from 0 to 1 across the width. sin² gives alpha 0 at both ends and 1 in
                // the middle; at t = 0.25, sin ≈ 0.707 and alpha = 0.5.
                float t = x / (float)(W - 1);
                float fade = Mathf.Sin(t * Mathf.PI);
                px[x] = new Color(1f, 1f, 1f, fade * fade);
            }
            _rule = New(W, 1);
            _rule.SetPixels(px);
            _rule.Apply();
            return _rule;
        }

        public static Texture2D ButtonIdle()
        {
            if (_buttonIdle) return _buttonIdle;
            // Top colour is lighter than the bottom. VerticalBar puts the bottom colour in row 0
            // and the top colour in row 63.
            _buttonIdle = VerticalBar(new Color(0.16f, 0.14f, 0.11f, 0.95f), new Color(0.09f, 0.08f, 0.07f, 0.95f));
            return _buttonIdle;
        }

        public static Texture2D ButtonHover()
        {
            if (_buttonHover) return _buttonHover;
            _buttonHover = VerticalBar(new Color(0.34f, 0.28f, 0.17f, 0.98f), new Color(0.16f, 0.13f, 0.09f, 0.98f));
            return _buttonHover;
        }

        private static Texture2D VerticalBar(Color top, Color bottom)
        {
            var px = new Color[64];
            // y / 63 runs from exactly 0 to exactly 1, so the end rows carry the two given
            // colours.
            for (int y = 0; y < 64; y++) px[y] = Color.Lerp(bottom, top, y / 63f);
            var t = New(1, 64);
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        private static Texture2D New(int width, int height)
        {
            // RGBA32 with no mipmaps. Clamp stops bilinear sampling from wrapping to the opposite
            // edge, which would blend the two ends of a gradient into each other.
            var t = new Texture2D(width, height, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // Keeps generated textures out of the hierarchy and away from asset unloading, as with
            // the OS font.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>Draws a texture already multiplied with the alpha of <see cref="GUI.color"/>.</summary>
        public static void Fill(Rect rect, Texture2D texture, Color tint)
        {
            // Only the alpha of the current GUI.color is carried into the tint; its RGB is
            // replaced by the tint's. Restoring prev afterwards leaves the caller's GUI.color
            // unchanged.
            Color prev = GUI.color;
            tint.a *= prev.a;
            GUI.color = tint;
            GUI.DrawTexture(rect, texture);
            GUI.color = prev;
        }

        /// <summary>
        /// Four strips laid inside the rect along its edges. The corner squares are drawn twice, so
        /// a translucent colour looks denser there.
        /// </summary>
        public static void Frame(Rect rect, Color color, float thickness = 1f)
        {
            // A white texture lets Fill's tint supply the colour.
            Texture2D s = Solid(Color.white);
            Fill(new Rect(rect.x, rect.y, rect.width, thickness), s, color);
            Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), s, color);
            Fill(new Rect(rect.x, rect.y, thickness, rect.height), s, color);
            Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), s, color);
        }

        public static void HorizontalRule(Rect rect, Color color)
        {
            Fill(rect, Rule(), color);
        }

        /// <summary>
        /// One shared content object reused for measuring, so FitLabel allocates nothing per call.
        /// </summary>
        private static readonly GUIContent Scratch = new GUIContent();

        /// <summary>Draws text choosing the largest size that fits the width: avoids frame clipping on JP/KR texts.</summary>
        public static void FitLabel(Rect rect, string text, GUIStyle style, int maxSize, int minSize)
        {
            // FitLabel sets style.fontSize directly, so the passed style keeps the chosen size
            // after the call.
            Scratch.text = text;
            int size = maxSize;
            style.fontSize = size;
            // Steps down one point at a time. With maxSize 18 and minSize 12, text that first fits
            // at 15 is drawn at 15. Text that never fits is drawn at 12, even if it still
            // overflows.
            while (size > minSize && style.CalcSize(Scratch).x > rect.width)
            {
                size--;
                style.fontSize = size;
            }
            GUI.Label(rect, text, style);
        }
    }
}
