/*
 * Draws the character-sheet window with immediate-mode GUI: a dimmed backdrop, a card with the
 * class header, an identity column on the left and either the thread ladder or the rune codex page
 * on the right. Toggle or OpenFromShrine reset the per-session fields and block game input, Draw
 * then renders the card each time it is called, and Close releases input again. The static fields
 * are shared by every draw method: the tab index picks the right-hand page, and a pending class
 * disables the card and overlays a reweave confirmation. Shrine mode adds class tabs and
 * specialization buttons that change the player's class data directly.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// The character sheet. The identity panel sits beside the fate's thread, a
    /// ladder with the class passive and each spell slot placed by its unlock
    /// level. A second tab holds the rune codex.
    /// </summary>
    public static class ClassCodexGui
    {
        /// <summary>
        /// Length of the fade-in in unscaled seconds; Draw divides elapsed time by it, so 0.11 s
        /// after opening the window is drawn at alpha 0.5.
        /// </summary>
        const float FadeDuration = 0.22f;
        /// <summary>
        /// Unscaled time the fade starts from; set on Open and again after a confirmed reweave, so
        /// the fade replays for the new class.
        /// </summary>
        static float _openedAt;
        /// <summary>
        /// None means no confirmation is showing; any other value disables the card and draws the
        /// reweave overlay. Only DrawClassTabs sets it, and only to a class other than the current
        /// one.
        /// </summary>
        static PlayerClass _pendingClass;
        /// <summary>
        /// Index of the content tab: 0 shows the thread ladder, 1 the rune codex page; it matches
        /// the label order in DrawContentTabs.
        /// </summary>
        static int _tab;
        /// <summary>
        /// Passed by reference to RuneCodexPage.Draw so that page can keep its selection across
        /// frames; cleared on each Open.
        /// </summary>
        static string _selectedRuneId;

        /// <summary>
        /// Gates Draw, Close and UpdateGate; every other entry point checks it first.
        /// </summary>
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Shrine mode shows the class tabs, the specialization buttons and a different footer
        /// hint.
        /// </summary>
        public static bool OpenedFromShrine { get; private set; }

        /// <summary>
        /// Closes whichever mode is open; when closed, opens the codex outside shrine mode.
        /// </summary>
        public static void Toggle()
        {
            if (IsOpen) { Close(); return; }
            Open(false);
        }

        /// <summary>
        /// Open does not check IsOpen, so calling this while the codex is already open switches it
        /// to shrine mode and resets the tab and rune selection.
        /// </summary>
        public static void OpenFromShrine() => Open(true);

        /// <summary>
        /// Refuses to open without a local player that has a class, or while the class selection
        /// window is up, so the two windows never block input together.
        /// </summary>
        static void Open(bool fromShrine)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !ClassSystem.HasClass(player)) return;
            if (ClassSelectionGui.IsOpen) return;

            IsOpen = true;
            OpenedFromShrine = fromShrine;
            // Resets the session state so a previous visit's tab, selection or pending reweave
            // does not carry over.
            _pendingClass = PlayerClass.None;
            _tab = 0;
            _selectedRuneId = null;
            RuneCodexPage.Reset();
            // The fade is measured from here, using unscaled time so a paused or slowed game does
            // not stall it.
            _openedAt = Time.unscaledTime;
            // Paired with BlockInput(false) in Close.
            GUIManager.BlockInput(true);
        }

        public static void Close()
        {
            // The guard keeps a repeated Close from releasing input a second time.
            if (!IsOpen) return;
            IsOpen = false;
            OpenedFromShrine = false;
            // Dropping the pending class means a half-finished confirmation is not shown on the
            // next open.
            _pendingClass = PlayerClass.None;
            RuneCodexPage.Reset();
            GUIManager.BlockInput(false);
        }

        /// <summary>Closes the codex if the player is gone or no longer has a class.</summary>
        public static void UpdateGate(Player player)
        {
            // Only an open codex is checked; a missing player or a lost class closes it and
            // releases input.
            if (!IsOpen) return;
            if (player == null || !ClassSystem.HasClass(player)) Close();
        }

        /// <summary>
        /// Renders the whole window in order: faded backdrop, the card (disabled while a reweave is
        /// pending), then the confirmation overlay on top.
        /// </summary>
        public static void Draw()
        {
            if (!IsOpen) return;

            Player player = Player.m_localPlayer;
            // Returns without closing; closing for a missing player is left to UpdateGate.
            if (player == null) return;
            NornsSkin.EnsureBuilt();

            // Alpha climbs linearly from 0 to 1 over FadeDuration and then stays at 1 because of
            // the clamp.
            float fade = Mathf.Clamp01((Time.unscaledTime - _openedAt) / FadeDuration);
            // The incoming GUI colour is saved so the fade tint can be undone at the end of Draw.
            Color tint = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, fade);
            NornsSkin.Fill(new Rect(0f, 0f, Screen.width, Screen.height),
                NornsSkin.Backdrop(), Color.white);

            // The card is capped at 1120 by 740 and otherwise takes 94% of the screen; on a 1024
            // by 768 screen that gives about 962.6 by 721.9, centred.
            float width = Mathf.Min(1120f, Screen.width * 0.94f);
            float height = Mathf.Min(740f, Screen.height * 0.94f);
            Rect card = new Rect((Screen.width - width) * 0.5f,
                (Screen.height - height) * 0.5f, width, height);

            // While a reweave is pending the card is drawn with GUI disabled, so its tabs and
            // buttons ignore clicks; the previous enabled state is then restored.
            bool enabledBefore = GUI.enabled;
            if (_pendingClass != PlayerClass.None) GUI.enabled = false;
            DrawCard(card, player);
            GUI.enabled = enabledBefore;
            // Drawn after the card with GUI enabled again, so the overlay sits on top and its
            // buttons take the clicks.
            if (_pendingClass != PlayerClass.None)
                DrawClassChangeConfirmation(card, player, _pendingClass);
            GUI.color = tint;
        }

        /// <summary>
        /// Lays out the card: double frame, class title and specialization subtitle, optional class
        /// tabs, content tabs, the identity column, the selected page and the footer hint, all
        /// placed from the content rect inset 22 px from the card.
        /// </summary>
        static void DrawCard(Rect card, Player player)
        {
            PlayerClass cls = ClassSystem.GetClass(player);
            int level = ClassSystem.GetLevel(player);
            Color accent = ClassArt.AccentOf(cls);

            NornsSkin.Fill(card, NornsSkin.Panel(), Color.white);
            NornsSkin.Frame(card, new Color(accent.r, accent.g, accent.b, 0.3f));
            NornsSkin.Frame(new Rect(card.x + 3f, card.y + 3f, card.width - 6f, card.height - 6f),
                new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.22f));

            Rect content = new Rect(card.x + 22f, card.y + 22f, card.width - 44f, card.height - 44f);

            // Class title with the specialization line beneath it. This sits
            // left of the shrine class tabs in shrine mode, otherwise it spans
            // the whole header.
            float classTitleWidth = OpenedFromShrine ? content.width - 360f : content.width;
            // In shrine mode the title is narrowed by 360 px so it does not run under the 348 px
            // class tabs at the right edge.
            GUI.Label(new Rect(content.x, content.y, classTitleWidth, 38f),
                ClassSystem.NameOf(cls).ToUpperInvariant(), NornsSkin.Title);
            string identity = SpecializationIdentity(player, level);
            GUI.Label(new Rect(content.x, content.y + 34f, classTitleWidth, 20f), identity,
                NornsSkin.Subtitle);

            // The shrine's class tabs. Choosing another class asks for
            // confirmation before the thread is rewoven.
            if (OpenedFromShrine)
                DrawClassTabs(new Rect(content.xMax - 348f, content.y + 4f, 348f, 42f),
                    player, cls);

            // The gold rule at 58 px separates the header from the content tabs placed at 66 px.
            NornsSkin.HorizontalRule(new Rect(content.x, content.y + 58f, content.width, 1f),
                new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.55f));

            // Local content tabs. They organize the already-open codex without
            // replacing the parent window's existing class/reweave mode.
            DrawContentTabs(new Rect(content.x, content.y + 66f, content.width, 34f), accent);

            // The body starts 110 px below the content top, under the tabs, and leaves 22 px at
            // the bottom for the footer.
            float bodyTop = content.y + 110f;
            float bodyHeight = content.yMax - bodyTop - 22f;
            // The identity column takes 23.5% of the width, clamped to 210 to 264 px; with a 1076
            // px content width that is about 252.9 px, and the right page gets the rest after an
            // 18 px gap.
            float leftWidth = Mathf.Clamp(content.width * 0.235f, 210f, 264f);
            Rect left = new Rect(content.x, bodyTop, leftWidth, bodyHeight);
            DrawIdentity(left, player, cls, level, accent);
            float rightX = left.xMax + 18f;
            Rect right = new Rect(rightX, bodyTop, content.xMax - rightX, bodyHeight);

            // Any tab other than 0 shows the rune codex.
            if (_tab == 0)
                DrawThread(right, player, level, accent);
            else
                RuneCodexPage.Draw(right, player, accent, OpenedFromShrine, ref _selectedRuneId);

            GUI.Label(new Rect(content.x, content.yMax - 18f, content.width, 18f),
                FooterHint(), NornsSkin.PassiveLine);
        }

        /// <summary>
        /// Draws two fixed 176 px tabs placed every 182 px; clicking one sets _tab, and the
        /// selected tab gets an accent fill and a stronger frame.
        /// </summary>
        static void DrawContentTabs(Rect rect, Color accent)
        {
            string[] labels = { Loc.T("ui_codex_tab_thread"), Loc.T("ui_codex_tab_runes") };
            for (int i = 0; i < labels.Length; i++)
            {
                Rect tab = new Rect(rect.x + i * 182f, rect.y, 176f, rect.height);
                bool selected = _tab == i;
                if (selected)
                    NornsSkin.Fill(tab, NornsSkin.Solid(Color.white),
                        new Color(accent.r, accent.g, accent.b, 0.18f));
                if (GUI.Button(tab, labels[i], NornsSkin.Tab))
                    _tab = i;
                // The frame is drawn after the button so it stays visible over the button's own
                // background.
                NornsSkin.Frame(tab, new Color(accent.r, accent.g, accent.b,
                    selected ? 0.72f : 0.16f));
            }
        }

        /// <summary>
        /// Picks one of four footer texts from shrine mode and tab, each wrapping the close hint
        /// built from the configured codex key.
        /// </summary>
        static string FooterHint()
        {
            string close = Loc.F("ui_codex_close_hint", NornsConfig.CodexKey.Value);
            if (!OpenedFromShrine)
                return _tab == 1 ? Loc.F("ui_codex_footer_runes_shrine", close) : close;
            return _tab == 1
                ? Loc.F("ui_codex_footer_runes_set", close)
                : Loc.F("ui_codex_footer_reweave", close);
        }

        /// <summary>
        /// Splits the rect evenly between the two selectable classes; with 348 px and a 6 px gap
        /// each tab is 171 px wide.
        /// </summary>
        static void DrawClassTabs(Rect rect, Player player, PlayerClass current)
        {
            PlayerClass[] classes = { PlayerClass.Mage, PlayerClass.Berserker };
            float gap = 6f;
            float tabWidth = (rect.width - gap * (classes.Length - 1)) / classes.Length;
            for (int i = 0; i < classes.Length; i++)
            {
                PlayerClass value = classes[i];
                Rect tab = new Rect(rect.x + i * (tabWidth + gap), rect.y, tabWidth, rect.height);
                Color accent = ClassArt.AccentOf(value);
                if (value == current)
                    NornsSkin.Fill(tab, NornsSkin.Solid(Color.white),
                        new Color(accent.r, accent.g, accent.b, 0.24f));
                string name = ClassSystem.NameOf(value).ToUpperInvariant();
                string label = value == current ? Loc.F("ui_codex_class_active", name) : name;
                // Clicking the active class does nothing; clicking the other only records it as
                // pending, so no class changes before confirmation.
                if (GUI.Button(tab, label, NornsSkin.Tab) && value != current)
                    _pendingClass = value;
                NornsSkin.Frame(tab, new Color(accent.r, accent.g, accent.b,
                    value == current ? 0.6f : 0.25f));
            }
        }

        /// <summary>
        /// Dims the card and draws a centred 282 px panel explaining the reweave, with cancel and
        /// confirm buttons.
        /// </summary>
        static void DrawClassChangeConfirmation(Rect card, Player player, PlayerClass target)
        {
            NornsSkin.Fill(card, NornsSkin.Solid(Color.white), new Color(0f, 0f, 0f, 0.62f));

            // The panel is at most 540 px wide and keeps at least 40 px of card on each side; it
            // is centred by offsetting half its 282 px height from the card centre.
            float width = Mathf.Min(540f, card.width - 80f);
            Rect panel = new Rect(card.center.x - width * 0.5f, card.center.y - 141f, width, 282f);
            Color accent = ClassArt.AccentOf(target);
            NornsSkin.Fill(panel, NornsSkin.Panel(), Color.white);
            NornsSkin.Frame(panel, new Color(accent.r, accent.g, accent.b, 0.7f));
            NornsSkin.Frame(new Rect(panel.x + 3f, panel.y + 3f, panel.width - 6f, panel.height - 6f),
                new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.3f));

            Rect content = new Rect(panel.x + 26f, panel.y + 26f, panel.width - 52f, panel.height - 52f);
            GUI.Label(new Rect(content.x, content.y, content.width, 36f),
                Loc.F("ui_reweave_title", ClassSystem.NameOf(target).ToUpperInvariant()),
                NornsSkin.Title);

            // The target class's saved level and XP decide the wording: XP above zero resumes at
            // the saved level, zero begins fresh.
            int targetLevel = ClassSystem.GetLevelForClass(player, target);
            int targetXp = ClassSystem.GetXpForClass(player, target);
            string targetName = ClassSystem.NameOf(target);
            string destination = targetXp > 0
                ? Loc.F("ui_reweave_resumes", targetName, targetLevel)
                : Loc.F("ui_reweave_begins", targetName);
            GUI.Label(new Rect(content.x, content.y + 48f, content.width, 82f),
                destination + "\n" + Loc.T("ui_reweave_body"), NornsSkin.CodexCardBody);
            GUI.Label(new Rect(content.x, content.y + 136f, content.width, 22f),
                Loc.T("ui_reweave_reset"), NornsSkin.PassiveLine);

            float gap = 12f;
            // Two equal buttons share the content width with a 12 px gap, anchored 46 px above the
            // content bottom.
            float buttonWidth = (content.width - gap) * 0.5f;
            Rect cancel = new Rect(content.x, content.yMax - 46f, buttonWidth, 42f);
            Rect confirm = new Rect(cancel.xMax + gap, content.yMax - 46f, buttonWidth, 42f);
            if (GUI.Button(cancel, Loc.T("ui_reweave_cancel"), NornsSkin.Tab))
                _pendingClass = PlayerClass.None;
            // Confirming changes the class at once, clears the pending state and restarts the
            // fade; the codex stays open, and the next frame's DrawCard reads the new class.
            if (GUI.Button(confirm, Loc.T("ui_reweave_confirm"), NornsSkin.Confirm))
            {
                ClassSystem.SetClass(player, target);
                _pendingClass = PlayerClass.None;
                _openedAt = Time.unscaledTime;
                XpSystem.Message(player, Loc.F("msg_thread_changed", ClassSystem.NameOf(target)));
                SpellFx.Play(FxKind.LevelUp, player.transform.position, player.transform.position);
            }
        }

        /// <summary>
        /// Stacks the portrait, the level standing and the specialization block top to bottom
        /// inside a framed dark column.
        /// </summary>
        static void DrawIdentity(Rect rect, Player player, PlayerClass cls, int level, Color accent)
        {
            NornsSkin.Fill(rect, NornsSkin.Solid(Color.white), new Color(0.015f, 0.018f, 0.025f, 0.52f));
            NornsSkin.Frame(rect, new Color(accent.r, accent.g, accent.b, 0.22f));

            // The portrait is 34% of the column height clamped to 132 to 184 px, but never wider
            // than the column minus 24; for a 252 by 520 column that is 176.8 px.
            float portraitSize = Mathf.Min(rect.width - 24f, Mathf.Clamp(rect.height * 0.34f, 132f, 184f));
            Rect portrait = new Rect(rect.x + (rect.width - portraitSize) * 0.5f,
                rect.y + 12f, portraitSize, portraitSize);
            // The accent disc is 16% larger than the portrait and shifted 8% up and left, so it
            // stays centred behind it.
            NornsSkin.Fill(new Rect(portrait.x - portraitSize * 0.08f, portrait.y - portraitSize * 0.08f,
                portraitSize * 1.16f, portraitSize * 1.16f), NornsSkin.Disc(), new Color(accent.r, accent.g, accent.b, 0.16f));
            GUI.DrawTexture(portrait, ClassArt.Portrait(cls));
            NornsSkin.Frame(portrait, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.6f));

            // The standing block is 25% of the column height clamped to 112 to 140 px; the
            // specialization block gets what remains, never less than 78 px.
            float standingH = Mathf.Clamp(rect.height * 0.25f, 112f, 140f);
            Rect standing = new Rect(rect.x + 12f, portrait.yMax + 10f, rect.width - 24f, standingH);
            DrawStanding(standing, player, cls, level, accent);

            float specTop = standing.yMax + 8f;
            DrawSpecialization(new Rect(rect.x + 12f, specTop, rect.width - 24f,
                Mathf.Max(78f, rect.yMax - specTop - 12f)), player, cls, level);
        }

        /// <summary>
        /// Shows the level, a progress bar toward the next level and a progress or capped line.
        /// </summary>
        static void DrawStanding(Rect rect, Player player, PlayerClass cls, int level, Color accent)
        {
            ClassSystem.GetLevelProgress(player, out int into, out int span);
            bool capped = level >= ClassSystem.MaxLevel;
            GUI.Label(new Rect(rect.x, rect.y, rect.width, 30f), Loc.F("ui_codex_level", level), NornsSkin.ClassName);

            // The level progress bar.
            Rect track = new Rect(rect.x, rect.y + 34f, rect.width, 6f);
            NornsSkin.Fill(track, NornsSkin.Solid(Color.white), new Color(0f, 0f, 0f, 0.55f));
            // At the cap the bar is full; a zero span gives an empty bar instead of a division by
            // zero; otherwise into 150 of span 600 fills a quarter.
            float width = capped ? 1f : span > 0 ? Mathf.Clamp01(into / (float)span) : 0f;
            if (width > 0f)
                NornsSkin.Fill(new Rect(track.x, track.y, track.width * width, track.height),
                    NornsSkin.Solid(Color.white), new Color(accent.r, accent.g, accent.b, 0.85f));
            NornsSkin.Frame(track, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.4f));

            // The progress text names the next level as level + 1; at the cap it is replaced by
            // the capped text.
            GUI.Label(new Rect(rect.x, rect.y + 44f, rect.width, 18f),
                capped ? Loc.T("ui_codex_thread_cut") : Loc.F("ui_codex_progress", into, span, level + 1),
                NornsSkin.PassiveLine);
        }

        /// <summary>
        /// Every class other than Berserker falls through to the mage view.
        /// </summary>
        static void DrawSpecialization(Rect rect, Player player, PlayerClass cls, int level)
        {
            if (cls == PlayerClass.Berserker)
            {
                DrawBerserkerSpecialization(rect, player, level);
                return;
            }

            DrawMageSpecialization(rect, player, level);
        }

        /// <summary>
        /// Has three outcomes: below the level cap it only says when the choice unlocks; at the cap
        /// outside a shrine it shows the bound specialization's description; at a shrine it also
        /// shows a grid of choice buttons.
        /// </summary>
        static void DrawMageSpecialization(Rect rect, Player player, int level)
        {
            MageSpecialization bound = ClassSystem.GetMageSpecialization(player);
            Color boundAccent = MageSpecializations.AccentOf(bound);
            // The replaces-core note and the extra 16 px of offset below appear only when a
            // specialization is bound and the player is at the cap.
            bool choiceMade = bound != MageSpecialization.None && level >= ClassSystem.MaxLevel;

            // Specialization status line, in the bound specialization's colour.
            NornsSkin.PassiveLine.normal.textColor = bound == MageSpecialization.None
                ? NornsSkin.GoldBright : boundAccent;
            GUI.Label(new Rect(rect.x, rect.y, rect.width, 18f),
                bound == MageSpecialization.None
                    ? Loc.T("ui_codex_specialization")
                    : MageSpecializations.NameOf(bound).ToUpperInvariant(),
                NornsSkin.PassiveLine);
            NornsSkin.PassiveLine.normal.textColor = NornsSkin.Muted;
            if (choiceMade)
                GUI.Label(new Rect(rect.x, rect.y + 18f, rect.width, 16f),
                    Loc.T("ui_codex_replaces_core"), NornsSkin.PassiveLine);

            // Below the cap nothing else is drawn; the message sits 38 px down, under the status
            // line.
            if (level < ClassSystem.MaxLevel)
            {
                GUI.Label(new Rect(rect.x, rect.y + 38f, rect.width, rect.height - 38f),
                    Loc.F("ui_codex_final_unlocks", ClassSystem.MaxLevel),
                    NornsSkin.CodexCardBody);
                return;
            }

            // Outside a shrine the choice cannot be changed; the visit-shrine hint is added only
            // when unbound and more than 75 px are available.
            if (!OpenedFromShrine)
            {
                GUI.Label(new Rect(rect.x, rect.y + 22f, rect.width, Mathf.Min(50f, rect.height - 22f)),
                    MageSpecializations.DescriptionOf(bound), NornsSkin.CodexCardBody);
                if (bound == MageSpecialization.None && rect.height > 75f)
                    GUI.Label(new Rect(rect.x, rect.y + 73f, rect.width, rect.height - 73f),
                        Loc.T("ui_codex_visit_shrine"), NornsSkin.CodexCardBody);
                return;
            }

            // Compact two-column grid of specialization choices.
            MageSpecialization[] choices = MageSpecializations.Choices;
            float gap = 4f;
            float buttonWidth = (rect.width - gap) / 2f;
            float firstY = rect.y + (choiceMade ? 38f : 22f);
            for (int i = 0; i < choices.Length; i++)
            {
                MageSpecialization value = choices[i];
                string label = MageSpecializations.ShortNameOf(value);
                Rect button = new Rect(rect.x + (i % 2) * (buttonWidth + gap),
                    firstY + (i / 2) * 26f, buttonWidth, 24f);
                Color accent = MageSpecializations.AccentOf(value);
                bool selected = value == bound;
                if (selected)
                {
                    NornsSkin.Fill(button, NornsSkin.Solid(Color.white), new Color(accent.r, accent.g, accent.b, 0.3f));
                    NornsSkin.Frame(button, new Color(accent.r, accent.g, accent.b, 0.9f));
                }
                NornsSkin.Tab.normal.textColor = selected ? NornsSkin.Parchment : NornsSkin.Muted;
                // The click takes effect only if SetMageSpecialization reports success; bound is
                // then updated locally so the buttons still to be drawn and the description below
                // match the new choice in this frame.
                if (GUI.Button(button, label, NornsSkin.Tab) &&
                    ClassSystem.SetMageSpecialization(player, value))
                {
                    XpSystem.Message(player, value == MageSpecialization.None
                        ? Loc.T("msg_spec_unbound")
                        : Loc.F("msg_spec_awakened", MageSpecializations.NameOf(value)));
                    bound = value;
                }
            }
            // Returns the shared Tab style to Muted after the per-button colours.
            NornsSkin.Tab.normal.textColor = NornsSkin.Muted;

            // The description starts 78 px down, or 94 px when the replaces-core line is shown,
            // and is drawn only if more than 16 px of height remain.
            float descY = rect.y + (choiceMade ? 94f : 78f);
            if (rect.yMax - descY > 16f)
                GUI.Label(new Rect(rect.x, descY, rect.width, rect.yMax - descY),
                    MageSpecializations.DescriptionOf(bound), NornsSkin.CodexCardBody);
        }

        /// <summary>
        /// Mirrors the mage view step for step with the Berserker specialization data and setters.
        /// </summary>
        static void DrawBerserkerSpecialization(Rect rect, Player player, int level)
        {
            BerserkerSpecialization bound = ClassSystem.GetBerserkerSpecialization(player);
            Color boundAccent = BerserkerSpecializations.AccentOf(bound);
            bool choiceMade = bound != BerserkerSpecialization.None &&
                              level >= ClassSystem.MaxLevel;

            NornsSkin.PassiveLine.normal.textColor = bound == BerserkerSpecialization.None
                ? NornsSkin.GoldBright : boundAccent;
            GUI.Label(new Rect(rect.x, rect.y, rect.width, 18f),
                bound == BerserkerSpecialization.None
                    ? Loc.T("ui_codex_specialization")
                    : BerserkerSpecializations.NameOf(bound).ToUpperInvariant(),
                NornsSkin.PassiveLine);
            NornsSkin.PassiveLine.normal.textColor = NornsSkin.Muted;
            if (choiceMade)
                GUI.Label(new Rect(rect.x, rect.y + 18f, rect.width, 16f),
                    Loc.T("ui_codex_replaces_core"), NornsSkin.PassiveLine);

            if (level < ClassSystem.MaxLevel)
            {
                GUI.Label(new Rect(rect.x, rect.y + 38f, rect.width, rect.height - 38f),
                    Loc.F("ui_codex_final_unlocks", ClassSystem.MaxLevel),
                    NornsSkin.CodexCardBody);
                return;
            }

            if (!OpenedFromShrine)
            {
                GUI.Label(new Rect(rect.x, rect.y + 22f, rect.width, Mathf.Min(50f, rect.height - 22f)),
                    BerserkerSpecializations.DescriptionOf(bound), NornsSkin.CodexCardBody);
                if (bound == BerserkerSpecialization.None && rect.height > 75f)
                    GUI.Label(new Rect(rect.x, rect.y + 73f, rect.width, rect.height - 73f),
                        Loc.T("ui_codex_visit_shrine"), NornsSkin.CodexCardBody);
                return;
            }

            // Same two-column grid as the mage view: column i % 2, row i / 2, 26 px per row.
            BerserkerSpecialization[] choices = BerserkerSpecializations.Choices;
            float gap = 4f;
            float buttonWidth = (rect.width - gap) / 2f;
            float firstY = rect.y + (choiceMade ? 38f : 22f);
            for (int i = 0; i < choices.Length; i++)
            {
                BerserkerSpecialization value = choices[i];
                Rect button = new Rect(rect.x + (i % 2) * (buttonWidth + gap),
                    firstY + (i / 2) * 26f, buttonWidth, 24f);
                Color accent = BerserkerSpecializations.AccentOf(value);
                bool selected = value == bound;
                if (selected)
                {
                    NornsSkin.Fill(button, NornsSkin.Solid(Color.white), new Color(accent.r, accent.g, accent.b, 0.3f));
                    NornsSkin.Frame(button, new Color(accent.r, accent.g, accent.b, 0.9f));
                }
                NornsSkin.Tab.normal.textColor = selected ? NornsSkin.Parchment : NornsSkin.Muted;
                // As in the mage view, the message and the local bound update happen only when the
                // setter succeeds.
                if (GUI.Button(button, BerserkerSpecializations.ShortNameOf(value), NornsSkin.Tab) &&
                    ClassSystem.SetBerserkerSpecialization(player, value))
                {
                    XpSystem.Message(player, value == BerserkerSpecialization.None
                        ? Loc.T("msg_spec_unbound")
                        : Loc.F("msg_spec_awakened", BerserkerSpecializations.NameOf(value)));
                    bound = value;
                }
            }
            NornsSkin.Tab.normal.textColor = NornsSkin.Muted;

            // Same description placement as the mage view: 78 or 94 px down, skipped unless more
            // than 16 px remain.
            float descY = rect.y + (choiceMade ? 94f : 78f);
            if (rect.yMax - descY > 16f)
                GUI.Label(new Rect(rect.x, descY, rect.width, rect.yMax - descY),
                    BerserkerSpecializations.DescriptionOf(bound), NornsSkin.CodexCardBody);
        }

        /// <summary>
        /// The thread page: the class passive and every spell slot on a vertical
        /// rail placed by unlock level, with the player's position marked and the
        /// rail filled up to it.
        /// </summary>
        static void DrawThread(Rect rect, Player player, int level, Color accent)
        {
            // The specialization colour fills the rail and tints the final slots, while core slots
            // keep the class accent.
            Color hue = SpecializationAccent(player, accent);
            PlayerClass cls = ClassSystem.GetClass(player);

            // A slot counts as awakened only if it holds a spell and the player has reached its
            // unlock level.
            int awakened = 0;
            for (int i = 0; i < Spell.SlotCount; i++)
            {
                Spell s = Spell.Slot(player, i);
                if (s != null && level >= s.UnlockLevel) awakened++;
            }

            GUI.Label(new Rect(rect.x, rect.y, rect.width * 0.55f, 28f),
                Loc.T("ui_codex_section_thread"), NornsSkin.CodexSection);
            GUI.Label(new Rect(rect.x + rect.width * 0.45f, rect.y, rect.width * 0.55f, 28f),
                Loc.F("ui_codex_awakened_counter", awakened, Spell.SlotCount), NornsSkin.CodexCounter);

            // The rail runs from 74 px below the page top, under the section heading, to 46 px
            // above the bottom, at a fixed 108 px from the left edge.
            float railTop = rect.y + 28f + 46f;
            float railBottom = rect.yMax - 46f;
            float lineX = rect.x + 108f;
            float[] nodes = ResolveNodeHeights(player, railTop, railBottom);

            // The rail, filled in the specialization's colour down to the
            // player's level.
            float playerY = HeightForLevel(level, railTop, railBottom);
            NornsSkin.Fill(new Rect(lineX - 2f, railTop, 4f, railBottom - railTop),
                NornsSkin.Solid(Color.white), new Color(0.30f, 0.28f, 0.26f, 0.85f));
            NornsSkin.Fill(new Rect(lineX - 2f, railTop, 4f, playerY - railTop),
                NornsSkin.Solid(Color.white), new Color(hue.r, hue.g, hue.b, 0.95f));

            // "You are here."
            DrawThreadMarker(player, level, lineX, Mathf.Clamp(playerY, railTop + 20f, railBottom - 20f));

            // The passive stands at the thread's beginning.
            DrawThreadNode(new Rect(rect.x, nodes[0], rect.width, 0f), lineX,
                cls == PlayerClass.Berserker ? BerserkerClass.PassiveName : MageClass.PassiveName,
                Loc.T("ui_codex_always_active"),
                cls == PlayerClass.Berserker ? BerserkerClass.PassiveDescription(level) : MageClass.PassiveDescription(level),
                "1",
                SpellIcons.Named(cls == PlayerClass.Berserker ? "wrathbound" : "seidr_blood"),
                true, accent);

            // An empty slot is placed at the level cap and shown as the final thread with the
            // shrine hint; slots at or past CoreSlotCount count as final and use the
            // specialization colour.
            for (int i = 0; i < Spell.SlotCount; i++)
            {
                Spell spell = Spell.Slot(player, i);
                int unlockLevel = spell != null ? spell.UnlockLevel : ClassSystem.MaxLevel;
                bool known = spell != null && level >= unlockLevel;
                bool isFinal = i >= Spell.CoreSlotCount;
                Color nodeAccent = isFinal ? hue : accent;

                DrawThreadNode(new Rect(rect.x, nodes[i + 1], rect.width, 0f), lineX,
                    spell != null ? spell.Name : Loc.T("ui_codex_final_thread"),
                    known ? ThreadStatLine(player, spell) : Loc.F("ui_codex_unlocks_at", unlockLevel),
                    spell != null ? spell.Describe(level) : FinalThreadHint(player),
                    isFinal ? Loc.T("ui_codex_final_badge") : unlockLevel.ToString(),
                    spell != null ? SpellIcons.For(spell) : SpellIcons.Named("final_thread"),
                    known, nodeAccent);
            }
        }

        /// <summary>Vertical rail position for a level, linear from level 1 to the cap.</summary>
        static float HeightForLevel(int level, float top, float bottom)
        {
            // Level 1 maps to the top and level 50 to the bottom; level 25 gives 24 / 49, about
            // 0.49, and higher levels clamp to the bottom.
            float p = Mathf.Clamp01((level - 1f) / 49f);
            return Mathf.Lerp(top, bottom, p);
        }

        /// <summary>
        /// Node heights by unlock level, pushed apart to a minimum spacing so the
        /// labels stay legible. When the rail is too short, every node is spaced
        /// evenly instead.
        /// </summary>
        static float[] ResolveNodeHeights(Player player, float top, float bottom)
        {
            // Slot 0 is the passive and slot i + 1 holds spell slot i, each in screen y.
            float[] nodes = new float[7];
            float available = bottom - top;
            const float minSpacing = 78f;
            // Six gaps of 78 px need 468 px; when the rail is no longer than that, the nodes are
            // spaced evenly from top to bottom.
            if (minSpacing * (nodes.Length - 1) >= available)
            {
                for (int i = 0; i < nodes.Length; i++)
                    nodes[i] = top + available * i / (nodes.Length - 1);
                return nodes;
            }

            // Each node starts at its unlock level's height, and an empty slot takes the level
            // cap.
            nodes[0] = HeightForLevel(1, top, bottom);
            for (int i = 0; i < Spell.SlotCount; i++)
            {
                Spell s = Spell.Slot(player, i);
                int unlock = s != null ? s.UnlockLevel : ClassSystem.MaxLevel;
                nodes[i + 1] = HeightForLevel(unlock, top, bottom);
            }

            // A single downward pass pushes each node at least 78 px below the one before it, so
            // earlier nodes never move.
            for (int i = 1; i < nodes.Length; i++)
                if (nodes[i] - nodes[i - 1] < minSpacing) nodes[i] = nodes[i - 1] + minSpacing;

            // Any overflow past the bottom is taken back by moving all nodes up, but only as far
            // as the space above the first node allows; for example an overflow of 40 px with 25
            // px free above shifts everything up 25 and leaves 15.
            float overflow = nodes[nodes.Length - 1] - bottom;
            if (overflow > 0f)
            {
                float shift = Mathf.Min(overflow, nodes[0] - top);
                for (int i = 0; i < nodes.Length; i++) nodes[i] -= shift;
                overflow -= shift;
            }

            // If the nodes still overflow the rail, space them evenly.
            if (overflow > 0.5f)
                for (int i = 0; i < nodes.Length; i++)
                    nodes[i] = top + available * i / (nodes.Length - 1);
            return nodes;
        }

        /// <summary>The player's place on the thread, with the level and the
        /// progress toward the next one. Hidden at the level cap.</summary>
        static void DrawThreadMarker(Player player, int level, float lineX, float y)
        {
            // At the cap nothing is drawn, since there is no next level to measure progress
            // toward.
            if (level >= ClassSystem.MaxLevel) return;
            ClassSystem.GetLevelProgress(player, out int into, out int span);
            // A zero span draws an empty bar rather than dividing by zero.
            float width = span > 0 ? Mathf.Clamp01(into / (float)span) : 0f;

            // A gold tick across the rail marks the spot; the level label, bar and progress text
            // sit in a 78 px column to the left of the rail.
            NornsSkin.Fill(new Rect(lineX - 11f, y - 1.5f, 22f, 3f), NornsSkin.Solid(Color.white), NornsSkin.GoldBright);
            NornsSkin.CodexStats.normal.textColor = NornsSkin.GoldBright;
            GUI.Label(new Rect(lineX - 100f, y - 20f, 78f, 18f),
                Loc.F("ui_codex_level_short", level), NornsSkin.CodexStats);
            NornsSkin.CodexStats.normal.textColor = NornsSkin.Muted;

            var bar = new Rect(lineX - 100f, y - 1f, 78f, 4f);
            NornsSkin.Fill(bar, NornsSkin.Solid(Color.white), new Color(0.18f, 0.15f, 0.12f, 0.95f));
            if (width > 0f)
                NornsSkin.Fill(new Rect(bar.x, bar.y, bar.width * width, bar.height), NornsSkin.Solid(Color.white), NornsSkin.GoldBright);
            GUI.Label(new Rect(lineX - 100f, y + 5f, 78f, 16f),
                Loc.F("ui_codex_progress_short", into, span), NornsSkin.CodexStats);
        }

        /// <summary>
        /// One bead of the ladder: a medallion on the threadline, the level label
        /// to its left, the spell's name, stat line and description to its right.
        /// Unknown spells are drawn smaller and greyed out.
        /// </summary>
        static void DrawThreadNode(Rect row, float lineX, string title, string statLine,
            string body, string levelLabel, Texture2D icon, bool known, Color accent)
        {
            // The medallion is a 30 px radius for known entries and 23 px otherwise, centred on
            // the rail at the row's y.
            float medallion = known ? 30f : 23f;
            Rect node = new Rect(lineX - medallion, row.y - medallion,
                                 medallion * 2f, medallion * 2f);
            NornsSkin.Fill(node, NornsSkin.Disc(), new Color(0.09f, 0.07f, 0.06f, known ? 1f : 0.92f));
            Rect art = new Rect(node.x + 5f, node.y + 5f, node.width - 10f, node.height - 10f);
            // Without an icon, the level label is printed inside the medallion instead.
            if (icon != null)
            {
                Color previous = GUI.color;
                // Unknown icons are greyed, but the current alpha is kept so the window fade still
                // applies.
                if (!known) GUI.color = new Color(0.42f, 0.42f, 0.44f, previous.a);
                GUI.DrawTexture(art, icon, ScaleMode.ScaleToFit);
                GUI.color = previous;
            }
            else
            {
                NornsSkin.ClassName.normal.textColor = known ? accent : NornsSkin.Muted;
                GUI.Label(art, levelLabel, NornsSkin.ClassName);
            }
            NornsSkin.Frame(node, known
                ? new Color(accent.r, accent.g, accent.b, 0.95f)
                : new Color(0.42f, 0.40f, 0.38f, 0.55f));

            // Level label to the left of the line.
            NornsSkin.CodexStats.normal.textColor = known ? accent : NornsSkin.Muted;
            // The badge sits left of the rail, centred on the row's y.
            GUI.Label(new Rect(lineX - 100f, row.y - 9f, 46f, 18f), levelLabel, NornsSkin.CodexStats);

            // Text begins 22 px past the medallion's right edge and runs to the row's right edge,
            // with title, stats and body stacked above and below the row line.
            float textX = lineX + medallion + 22f;
            float textW = row.xMax - textX;

            NornsSkin.CodexSpellName.normal.textColor = known ? NornsSkin.Parchment : new Color(0.62f, 0.60f, 0.58f);
            GUI.Label(new Rect(textX, row.y - 30f, textW, 24f), title, NornsSkin.CodexSpellName);

            NornsSkin.CodexStats.normal.textColor = known ? accent : NornsSkin.Muted;
            GUI.Label(new Rect(textX, row.y - 7f, textW, 18f), statLine, NornsSkin.CodexStats);

            NornsSkin.CodexCardBody.normal.textColor = known ? NornsSkin.Parchment : new Color(0.56f, 0.54f, 0.52f);
            GUI.Label(new Rect(textX, row.y + 12f, textW, 38f), body, NornsSkin.CodexCardBody);

            // These shared styles are reset to fixed base colours so later labels elsewhere do not
            // inherit this node's known or unknown colouring.
            NornsSkin.CodexCardBody.normal.textColor = NornsSkin.Parchment;
            NornsSkin.CodexSpellName.normal.textColor = NornsSkin.Parchment;
            NornsSkin.CodexStats.normal.textColor = NornsSkin.Muted;
            NornsSkin.ClassName.normal.textColor = NornsSkin.GoldBright;
        }

        /// <summary>
        /// Builds the cooldown, cost, resource and cast line; a positive cast time is shown as a
        /// duration, otherwise the instant text is used.
        /// </summary>
        static string ThreadStatLine(Player player, Spell spell)
        {
            if (spell == null) return string.Empty;
            string cast = spell.CastTimeFor(player) > 0f
                ? Loc.F("ui_codex_cast_time", spell.CastTimeFor(player)) : Loc.T("ui_codex_instant");
            return Loc.F("ui_codex_stat_line",
                spell.CooldownFor(player), spell.ResourceCostFor(player), spell.ResourceName.ToLowerInvariant(), cast);
        }

        /// <summary>
        /// Any class other than Berserker gets the mage shrine hint.
        /// </summary>
        static string FinalThreadHint(Player player)
        {
            return ClassSystem.GetClass(player) == PlayerClass.Berserker
                ? Loc.T("ui_codex_shrine_hint_berserker")
                : Loc.T("ui_codex_shrine_hint_mage");
        }

        /// <summary>
        /// Returns the subtitle: the bound specialization's name in capitals with the level, or the
        /// unbound text with the level.
        /// </summary>
        static string SpecializationIdentity(Player player, int level)
        {
            if (ClassSystem.GetClass(player) == PlayerClass.Berserker)
            {
                BerserkerSpecialization berserker = ClassSystem.GetBerserkerSpecialization(player);
                if (berserker != BerserkerSpecialization.None)
                    return Loc.F("ui_codex_header_spec", BerserkerSpecializations.NameOf(berserker).ToUpperInvariant(), level);
                return Loc.F("ui_codex_header_unbound", level);
            }
            MageSpecialization mage = ClassSystem.GetMageSpecialization(player);
            if (mage != MageSpecialization.None)
                return Loc.F("ui_codex_header_spec", MageSpecializations.NameOf(mage).ToUpperInvariant(), level);
            return Loc.F("ui_codex_header_unbound", level);
        }

        /// <summary>
        /// Returns the bound specialization's accent for Berserker or Mage, and the given class
        /// accent only for any other class.
        /// </summary>
        static Color SpecializationAccent(Player player, Color fallback)
        {
            if (ClassSystem.GetClass(player) == PlayerClass.Berserker)
                return BerserkerSpecializations.AccentOf(ClassSystem.GetBerserkerSpecialization(player));
            if (ClassSystem.GetClass(player) == PlayerClass.Mage)
                return MageSpecializations.AccentOf(ClassSystem.GetMageSpecialization(player));
            return fallback;
        }

    }
}
