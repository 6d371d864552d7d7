using Jotunn.Managers;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// First-run class selection, presented as an "answering the Norns" moment:
    /// an atmospheric backdrop, a framed card with class artwork, the selected
    /// class's abilities, tabs to switch class, and a confirm button. Shown while
    /// the character has no class.
    /// </summary>
    public static class ClassSelectionGui
    {
        /// <summary>
        /// Seconds the world must stay ready without a break before the menu opens. It is measured
        /// in unscaled time, so a paused time scale does not stall it.
        /// </summary>
        private const float SettleDelay = 0.8f;
        /// <summary>
        /// Seconds for the alpha to reach full and for the card to finish sliding up its 24px.
        /// </summary>
        private const float FadeDuration = 0.45f;

        public static bool IsOpen { get; private set; }

        /// <summary>
        /// A negative value means the settle timer has not started. Every path that is not ready
        /// writes -1, so the wait starts again from zero.
        /// </summary>
        private static float _readySince = -1f;
        private static float _openedAt;
        private static int _selected;

        // Order here also sets the tab order in the UI.
        private static readonly ClassInfo[] Classes =
        {
            new ClassInfo { Class = PlayerClass.Mage,       Key = "mage" },
            new ClassInfo { Class = PlayerClass.Berserker,  Key = "berserker" }
        };

        public static void NotifySpawned()
        {
            // Restart the settle delay on every spawn.
            _readySince = -1f;
        }

        /// <summary>
        /// Opens the selection once the player has no class and the world has
        /// visibly settled; closes it once a class is set.
        /// </summary>
        public static void UpdateGate(Player player)
        {
            if (player == null)
            {
                // With no player, the settle wait restarts once one exists.
                _readySince = -1f;
                return;
            }

            if (ClassSystem.HasClass(player))
            {
                if (IsOpen)
                    Close();
                // Reset so that, if the class is ever lost, the full settle wait applies again.
                _readySince = -1f;
                return;
            }

            if (IsOpen)
                return;                  // already up - nothing to settle

            // Hold the menu until the world is genuinely ready. On a fresh world
            // the player exists but terrain, other players and the loading screen
            // are still settling; painting over that looks like the game crashed.
            if (!WorldReady(player))
            {
                _readySince = -1f;
                return;
            }

            // The first ready frame only stamps the time. For example, ready at 10.0s opens on the
            // first frame at or after 10.8s, and any unready frame in between sends it back to -1.
            if (_readySince < 0f)
            {
                _readySince = Time.unscaledTime;
                return;
            }
            if (Time.unscaledTime - _readySince < SettleDelay)
                return;

            Open();
        }

        // True once the local player exists in a finished world.
        private static bool WorldReady(Player player)
        {
            if (ZNetScene.instance == null || ZNetScene.instance.InLoadingScreen())
                return false;
            if (!ZNetScene.instance.IsAreaReady(player.transform.position))
                return false;
            if (Hud.instance == null)
                return false;
            // The loading screen still counts while it is fading out. Anything above 0.01 alpha is
            // treated as visible.
            if (Hud.instance.m_loadingScreen != null && Hud.instance.m_loadingScreen.alpha > 0.01f)
                return false;
            if (Game.instance == null || Game.instance.WaitingForRespawn())
                return false;
            if (player.InIntro() || player.IsTeleporting())
                return false;
            return true;
        }

        private static void Open()
        {
            if (IsOpen)
                return;

            IsOpen = true;
            // Each open starts on the first tab, whatever was selected last time.
            _selected = 0;
            _openedAt = Time.unscaledTime;
            // Paired with the release in Close. The IsOpen guards in both keep block and release
            // calls balanced.
            GUIManager.BlockInput(true);
        }

        public static void Close()
        {
            if (!IsOpen)
                return;

            IsOpen = false;
            // A later reopen has to wait a full settle delay again.
            _readySince = -1f;
            GUIManager.BlockInput(false);
        }

        /// <summary>Draws the whole selection. Called from the plugin's OnGUI.</summary>
        public static void Draw()
        {
            if (!IsOpen)
                return;

            NornsSkin.EnsureBuilt();

            // Smooth the whole thing in rather than popping it on.
            float t = Mathf.Clamp01((Time.unscaledTime - _openedAt) / FadeDuration);
            // Smoothstep easing: 0.25 becomes 0.15625, 0.5 stays 0.5, and the ends stay at 0 and
            // 1.
            t = t * t * (3f - 2f * t);

            // Everything drawn until the restore below inherits the fade alpha.
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, t);

            // Full-screen backdrop behind the card.
            NornsSkin.Fill(new Rect(0f, 0f, Screen.width, Screen.height),
                       NornsSkin.Backdrop(), Color.white);

            // A framed card holding the whole selection.
            float cardW = Mathf.Min(940f, Screen.width * 0.88f);
            // Capped at 940x600 or 88% of the screen. On an 800x600 screen the card is 704x528.
            float cardH = Mathf.Min(600f, Screen.height * 0.88f);
            // Starts 24px below centre and rises to centre as t goes from 0 to 1.
            var card = new Rect((Screen.width - cardW) * 0.5f,
                                (Screen.height - cardH) * 0.5f + (1f - t) * 24f,
                                cardW, cardH);
            DrawCard(card);

            GUI.color = prev;
        }

        private static void DrawCard(Rect card)
        {
            ClassInfo info = Classes[_selected];
            Color accent = ClassArt.AccentOf(info.Class);

            NornsSkin.Fill(card, NornsSkin.Panel(), Color.white);
            NornsSkin.Frame(card, new Color(accent.r, accent.g, accent.b, 0.30f), 1f);
            NornsSkin.Frame(new Rect(card.x + 3f, card.y + 3f, card.width - 6f, card.height - 6f),
                        new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.22f), 1f);

            float pad = 26f;
            var inner = new Rect(card.x + pad, card.y + pad, card.width - pad * 2f, card.height - pad * 2f);

            // --- Header ---
            GUI.Label(new Rect(inner.x, inner.y, inner.width, 42f), Loc.T("ui_class_select_title"), NornsSkin.Title);
            GUI.Label(new Rect(inner.x, inner.y + 42f, inner.width, 22f), Loc.T("ui_class_select_subtitle"), NornsSkin.Subtitle);
            NornsSkin.HorizontalRule(new Rect(inner.x, inner.y + 74f, inner.width, 1f),
                                 new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.55f));

            float bodyY = inner.y + 96f;
            float buttonH = 58f;
            // The body gets what is left after 96px of header, the 58px button band and an 18px
            // gap. A 600-high card gives inner 548 and body 548-96-58-18 = 376.
            float bodyH = inner.height - (bodyY - inner.y) - buttonH - 18f;

            // Left column: big art plus the class name and signature passive.
            float artW = Mathf.Min(300f, inner.width * 0.34f);
            DrawArtColumn(new Rect(inner.x, bodyY, artW, bodyH), info, accent);

            // Right column: the description and the full ability roster.
            float textX = inner.x + artW + 28f;
            DrawTextColumn(new Rect(textX, bodyY, inner.xMax - textX, bodyH), info, accent);

            DrawConfirmButton(new Rect(inner.x + inner.width * 0.18f, inner.yMax - buttonH + 6f,
                                       inner.width * 0.64f, 46f), info, accent);
        }

        private static void DrawArtColumn(Rect rect, ClassInfo info, Color accent)
        {
            Texture2D portrait = ClassArt.Portrait(info.Class);
            bool custom = ClassArt.IsCustom(info.Class);
            // Art height leaves 76px under it for the name and passive lines.
            float art = rect.height - 76f;

            // Custom art keeps its own aspect ratio (no distortion); procedural art
            // uses a square emblem area.
            Rect stage;
            if (custom)
            {
                // Max(1, ...) avoids dividing by zero on a zero-height texture. A 600x900 portrait
                // in a 300-wide column wants 450 high; if art is 300, it shrinks to 200x300.
                float aspect = portrait.width / (float)Mathf.Max(1, portrait.height);
                float w = rect.width;
                float h = w / aspect;
                if (h > art) { h = art; w = h * aspect; }
                stage = new Rect(rect.x + (rect.width - w) * 0.5f,
                                 rect.y + (art - h) * 0.5f, w, h);
            }
            else
            {
                float size = Mathf.Min(rect.width, art);
                stage = new Rect(rect.x + (rect.width - size) * 0.5f, rect.y, size, size);
            }

            // A soft halo behind the art, slightly larger than the art itself.
            NornsSkin.Fill(new Rect(stage.x - stage.width * 0.10f, stage.y - stage.height * 0.10f,
                                stage.width * 1.2f, stage.height * 1.2f),
                       NornsSkin.Disc(), new Color(accent.r, accent.g, accent.b, 0.18f));

            GUI.DrawTexture(stage, portrait);

            if (custom)
            {
                // Custom art gets just a slim double frame - no procedural
                // rotating rune ring.
                NornsSkin.Frame(stage, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.75f), 1f);
                NornsSkin.Frame(new Rect(stage.x - 4f, stage.y - 4f, stage.width + 8f, stage.height + 8f),
                            new Color(accent.r, accent.g, accent.b, 0.35f), 1f);
            }
            else
            {
                NornsSkin.Frame(stage, new Color(accent.r, accent.g, accent.b, 0.45f), 1f);

                // Slowly rotating rune ring over the emblem.
                Matrix4x4 prevMatrix = GUI.matrix;
                // This rotates GUI.matrix at 5 degrees per second, one turn every 72 seconds. The
                // matrix is restored below so the labels that follow are not rotated.
                GUIUtility.RotateAroundPivot(Time.unscaledTime * 5f, stage.center);
                Color prevColor = GUI.color;
                // Multiplies rather than replaces, so the ring still follows the fade-in alpha.
                GUI.color = new Color(1f, 1f, 1f, prevColor.a * 0.9f);
                GUI.DrawTexture(stage, ClassArt.RuneRing(info.Class));
                GUI.color = prevColor;
                GUI.matrix = prevMatrix;
            }

            GUI.Label(new Rect(rect.x, rect.y + art + 6f, rect.width, 32f), info.Name, NornsSkin.ClassName);

            float sy = rect.y + art;
            // The shared style is recoloured on every draw so it shows the current class's accent.
            NornsSkin.PassiveLine.normal.textColor = accent;
            GUI.Label(new Rect(rect.x, sy + 38f, rect.width, 20f), info.PassiveLine, NornsSkin.PassiveLine);

            // Class tabs sit under the signature passive, both classes at once.
            DrawClassTabs(new Rect(rect.x, sy + 62f, rect.width, 26f));
        }

        // Only worth showing when there is actually a choice to make.
        private static void DrawClassTabs(Rect rect)
        {
            if (Classes.Length < 2)
                return;

            // Equal widths, each narrowed by 4px to leave a gap between tabs.
            float tabW = rect.width / Classes.Length;
            for (int i = 0; i < Classes.Length; i++)
            {
                var tab = new Rect(rect.x + i * tabW, rect.y, tabW - 4f, rect.height);
                GUIStyle style = NornsSkin.Tab;
                // The highlight is drawn before the button so the label sits on top of it.
                if (i == _selected)
                    NornsSkin.Fill(tab, NornsSkin.ButtonIdle(), Color.white);
                if (GUI.Button(tab, Classes[i].Name, style))
                    _selected = i;
            }
        }

        private static void DrawTextColumn(Rect rect, ClassInfo info, Color accent)
        {
            GUI.Label(new Rect(rect.x, rect.y, rect.width, 24f), info.Tagline, NornsSkin.Tagline);

            var desc = new Rect(rect.x, rect.y + 32f, rect.width, 92f);
            GUI.Label(desc, info.Description, NornsSkin.Body);

            // Thin rule, then the spell roster.
            float ruleY = desc.yMax + 10f;
            NornsSkin.HorizontalRule(new Rect(rect.x, ruleY, rect.width * 0.75f, 1f),
                                 new Color(accent.r, accent.g, accent.b, 0.45f));

            Spell[] spells = Spell.RosterFor(info.Class);
            // Rows share the remaining height, capped at 38. Max(1, ...) covers an empty roster.
            // For example, 200px with 8 spells gives 25px rows.
            float rowH = Mathf.Min(38f, (rect.yMax - ruleY - 14f) / Mathf.Max(1, spells.Length));
            for (int i = 0; i < spells.Length; i++)
            {
                var row = new Rect(rect.x, ruleY + 12f + i * rowH, rect.width, rowH);
                DrawSpellRow(row, spells[i], accent);
            }
        }

        private static void DrawSpellRow(Rect row, Spell spell, Color accent)
        {
            float iconSize = Mathf.Min(32f, row.height - 4f);
            var iconRect = new Rect(row.x, row.y + (row.height - iconSize) * 0.5f, iconSize, iconSize);

            Texture2D icon = SpellIcons.For(spell);
            NornsSkin.Fill(iconRect, NornsSkin.Solid(Color.white), new Color(0.02f, 0.025f, 0.035f, 0.95f));
            if (icon != null)
                GUI.DrawTexture(iconRect, icon);
            NornsSkin.Frame(iconRect, new Color(accent.r, accent.g, accent.b, 0.55f), 1f);

            // Overlaps the icon's top-left corner by 3px and shows the level that unlocks the
            // spell.
            var badge = new Rect(iconRect.x - 3f, iconRect.y - 3f, 17f, 17f);
            NornsSkin.Fill(badge, NornsSkin.Disc(), accent);
            NornsSkin.HudIconBadge.normal.textColor = NornsSkin.Ink;
            GUI.Label(badge, spell.UnlockLevel.ToString(), NornsSkin.HudIconBadge);

            float textX = iconRect.xMax + 10f;
            var name = new Rect(textX, row.y, 150f, row.height);
            GUI.Label(name, spell.Name, NornsSkin.SpellName);

            var flavor = new Rect(name.xMax + 6f, row.y, row.xMax - name.xMax - 6f, row.height);
            GUI.Label(flavor, spell.Flavor, NornsSkin.SpellFlavor);
        }

        private static void DrawConfirmButton(Rect rect, ClassInfo info, Color accent)
        {
            // Hover is tested before the button is drawn so the glow lands behind it.
            bool hover = rect.Contains(Event.current.mousePosition);
            if (hover)
            {
                // A soft glow behind the button on hover.
                NornsSkin.Fill(new Rect(rect.x - 10f, rect.y - 10f, rect.width + 20f, rect.height + 20f),
                           NornsSkin.Disc(), new Color(accent.r, accent.g, accent.b, 0.12f));
            }

            if (GUI.Button(rect, Loc.F("ui_class_select_confirm", info.Name), NornsSkin.Confirm))
                Confirm(info.Class);

            NornsSkin.Frame(rect, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, hover ? 0.85f : 0.45f), 1f);
        }

        private static void Confirm(PlayerClass cls)
        {
            // Acts on the local player, not the player passed to UpdateGate.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // If SetClass rejects the class, the menu still closes. UpdateGate then finds no class
            // and reopens it after a fresh settle delay.
            ClassSystem.SetClass(player, cls);
            Close();

            XpSystem.Message(player, Loc.F("msg_class_chosen", ClassSystem.NameOf(cls)));
            SpellFx.Play(FxKind.LevelUp, player.transform.position, player.transform.position);
        }

        private class ClassInfo
        {
            public PlayerClass Class;
            public string Key;
            /// <summary>
            /// Localisation keys are built from Key, for example "class_mage_name".
            /// </summary>
            public string Name => Loc.T("class_" + Key + "_name");
            public string Tagline => Loc.T("class_" + Key + "_tagline");
            public string Description => Loc.T("class_" + Key + "_desc");
            public string PassiveLine => Loc.T("class_" + Key + "_passive_line");
        }
    }
}
