/*
 * Draws a full-screen IMGUI anvil for the local player's class: a socket band with the active
 * bonus summary, a scrolling list of the class's runes grouped by tier, a detail pane for the
 * selected rune, and a footer for messages. Open and Close flip IsOpen and pair Jotunn's input
 * blocking on and off; Draw renders only while open and issues GUI calls, so it belongs in an
 * OnGUI pass; UpdateGate closes the window once the player is gone, dead or classless. Selection,
 * scroll position and the last message sit in static fields shared by every frame. Carving happens
 * inline: the button in DrawActions calls RuneSystem.TryForge and reports the result in the
 * footer.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Norns
{
    public static class RunesmithGui
    {
        /// <summary>
        /// Seconds of unscaled time for the window to fade in after Open.
        /// </summary>
        private const float FadeDuration = 0.2f;
        /// <summary>
        /// Seconds a notification stays in the footer before the close hint returns.
        /// </summary>
        private const float MessageDuration = 4.5f;

        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Unscaled time of the last Open; Draw derives the fade alpha from it.
        /// </summary>
        private static float _openedAt;
        private static Vector2 _scroll;
        /// <summary>
        /// Open and Close leave this alone, so the previous selection returns on the next open;
        /// DrawDetail ignores it if the rune's class no longer matches the player's.
        /// </summary>
        private static string _selectedId;
        private static string _message;
        /// <summary>
        /// Starts far in the past so nothing counts as a recent message before the first Notify.
        /// </summary>
        private static float _messageAt = -999f;

        private static readonly Color Satisfied = NornsSkin.Positive;
        private static readonly Color Lacking   = NornsSkin.Negative;
        private static readonly Color Locked    = NornsSkin.Disabled;
        private static readonly Color NameBright = NornsSkin.TextBright;
        private static readonly Color NameDim    = NornsSkin.TextDim;
        private static readonly Color BodyText   = NornsSkin.TextBody;

        /// <summary>
        /// Opens only for a local player with a class and while neither the class selection nor the
        /// codex window is open; resets fade, scroll and message and blocks game input.
        /// </summary>
        public static void Open()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !ClassSystem.HasClass(player))
            {
                return;
            }

            if (ClassSelectionGui.IsOpen || ClassCodexGui.IsOpen)
            {
                return;
            }

            IsOpen = true;
            _openedAt = Time.unscaledTime;
            _scroll = Vector2.zero;
            _message = null;
            GUIManager.BlockInput(true);
        }

        /// <summary>
        /// Guarded so BlockInput(false) is only sent after a matching Open.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            _message = null;
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Closes an open window once the player is missing, dead or no longer has a class.
        /// </summary>
        public static void UpdateGate(Player player)
        {
            if (!IsOpen)
            {
                return;
            }

            if (player == null || player.IsDead() || !ClassSystem.HasClass(player))
            {
                Close();
            }
        }

        /// <summary>
        /// Scales GUI.color alpha from 0 to 1 over FadeDuration, e.g. 0.1 s after Open everything
        /// draws at half alpha; the previous GUI.color is restored so later OnGUI code is
        /// unaffected.
        /// </summary>
        public static void Draw()
        {
            if (!IsOpen)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            NornsSkin.EnsureBuilt();
            float fade = Mathf.Clamp01((Time.unscaledTime - _openedAt) / FadeDuration);
            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, fade);

            NornsSkin.Fill(new Rect(0f, 0f, Screen.width, Screen.height), NornsSkin.Backdrop(), Color.white);

            // Card is at most 1060 by 700 and never more than 94% of the screen, centred.
            float width = Mathf.Min(1060f, Screen.width * 0.94f);
            float height = Mathf.Min(700f, Screen.height * 0.94f);
            Rect card = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            DrawCard(card, player);

            GUI.color = previous;
        }

        /// <summary>
        /// Top to bottom: title, subtitle with the class name, a rule at 58, the 116-high socket
        /// band at 70, another rule, then list and detail side by side, leaving 24 pixels below for
        /// the 20-high footer.
        /// </summary>
        private static void DrawCard(Rect card, Player player)
        {
            PlayerClass cls = ClassSystem.GetClass(player);
            Color accent = ClassArt.AccentOf(cls);

            NornsSkin.Fill(card, NornsSkin.Panel(), Color.white);
            NornsSkin.Frame(card, new Color(accent.r, accent.g, accent.b, 0.30f), 1f);
            NornsSkin.Frame(new Rect(card.x + 3f, card.y + 3f, card.width - 6f, card.height - 6f),
                new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.22f), 1f);

            float padding = 22f;
            Rect inner = new Rect(card.x + padding, card.y + padding, card.width - padding * 2f, card.height - padding * 2f);

            GUI.Label(new Rect(inner.x, inner.y, inner.width, 38f), Loc.T("ui_anvil_title"), NornsSkin.Title);
            Label(new Rect(inner.x, inner.y + 34f, inner.width, 20f), Loc.F("ui_anvil_subtitle", ClassSystem.NameOf(cls)), NornsSkin.Subtitle, NornsSkin.Muted);
            NornsSkin.HorizontalRule(new Rect(inner.x, inner.y + 58f, inner.width, 1f),
                new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.55f));

            Rect sockets = new Rect(inner.x, inner.y + 70f, inner.width, 116f);
            DrawSocketBand(sockets, player, accent);

            NornsSkin.HorizontalRule(new Rect(inner.x, sockets.yMax + 10f, inner.width, 1f),
                new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.34f));

            float bodyTop = sockets.yMax + 22f;
            float bodyHeight = inner.yMax - bodyTop - 24f;
            // List gets 46% of the inner width, detail the rest after an 18 gap; a 1060 card has
            // inner width 1016, giving 467 and 531.
            float listWidth = Mathf.Round(inner.width * 0.46f);
            Rect left = new Rect(inner.x, bodyTop, listWidth, bodyHeight);
            Rect right = new Rect(left.xMax + 18f, bodyTop, inner.xMax - left.xMax - 18f, bodyHeight);

            DrawRuneList(left, player, cls, accent);
            DrawDetail(right, player, accent);

            DrawFooter(new Rect(inner.x, inner.yMax - 20f, inner.width, 20f));
        }

        /// <summary>
        /// The bonus panel takes 30% of the band at the right; sockets share the rest less an 18
        /// gap, minus two 10-pixel gaps between them. With inner width 1016: stone 305, socketTotal
        /// 693, and three sockets would be 224.33 wide each.
        /// </summary>
        private static void DrawSocketBand(Rect rect, Player player, Color accent)
        {
            float stoneWidth = Mathf.Round(rect.width * 0.30f);
            float gap = 10f;
            float socketTotal = rect.width - stoneWidth - 18f;
            float socketWidth = (socketTotal - gap * 2f) / RuneSystem.SocketCount;

            for (int slot = 0; slot < RuneSystem.SocketCount; slot++)
            {
                Rect socketRect = new Rect(rect.x + slot * (socketWidth + gap), rect.y, socketWidth, rect.height);
                DrawSocket(socketRect, player, slot, accent);
            }

            Rect stone = new Rect(rect.xMax - stoneWidth, rect.y, stoneWidth, rect.height);
            NornsSkin.Fill(stone, NornsSkin.Solid(Color.white), new Color(1f, 1f, 1f, 0.03f));
            NornsSkin.Frame(stone, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.22f), 1f);
            Label(new Rect(stone.x + 10f, stone.y + 6f, stone.width - 20f, 18f),
                Loc.T("ui_anvil_active_bonuses"), NornsSkin.CodexStats, NornsSkin.GoldBright);
            Label(new Rect(stone.x + 10f, stone.y + 24f, stone.width - 20f, stone.height - 30f),
                RuneEffects.Summary(player), NornsSkin.CodexCardBody, BodyText);
        }

        private static void DrawSocket(Rect rect, Player player, int slot, Color accent)
        {
            RuneDefinition socketed = RuneSystem.Socketed(player, slot);
            bool major = RuneSystem.IsMajorSlot(slot);
            float borderAlpha = socketed != null ? 0.62f : 0.24f;
            NornsSkin.Fill(rect, NornsSkin.Solid(Color.white), new Color(1f, 1f, 1f, socketed != null ? 0.055f : 0.025f));
            NornsSkin.Frame(rect, new Color(accent.r, accent.g, accent.b, borderAlpha), major ? 2f : 1f);

            Label(new Rect(rect.x + 8f, rect.y + 5f, rect.width - 16f, 16f),
                RuneSystem.SlotLabel(slot) + (major ? string.Empty : Loc.F("ui_anvil_socket_minor_suffix", slot == 1 ? "I" : "II")),
                NornsSkin.CodexStats, major ? NornsSkin.GoldBright : NornsSkin.Muted);

            Rect plate = new Rect(rect.x + 8f, rect.y + 24f, 52f, 52f);
            if (socketed != null)
            {
                DrawGlyphPlate(plate, socketed, accent, 1f);
            }
            else
            {
                RuneIcons.DrawEmptyPlate(plate);
            }

            Rect text = new Rect(plate.xMax + 8f, rect.y + 26f, rect.width - plate.width - 26f, 48f);
            if (socketed != null)
            {
                Label(new Rect(text.x, text.y, text.width, 20f), socketed.Name, NornsSkin.CodexSpellName, NameBright);
                Label(new Rect(text.x, text.y + 19f, text.width, 18f), socketed.Title, NornsSkin.CodexStats,
                    Color.Lerp(accent, Color.white, 0.3f));
            }
            else
            {
                Label(text, Loc.T("ui_anvil_empty"), NornsSkin.CodexStats, Locked);
            }
        }

        /// <summary>
        /// Two passes over the same list: the first counts tier changes to size the content as 50
        /// per row plus 28 per header plus 8 padding, the second draws. A header starts whenever
        /// Tier differs from the previous rune, so both passes agree even if tiers repeat out of
        /// order.
        /// </summary>
        private static void DrawRuneList(Rect rect, Player player, PlayerClass cls, Color accent)
        {
            NornsSkin.Fill(rect, NornsSkin.Solid(Color.white), new Color(1f, 1f, 1f, 0.022f));
            NornsSkin.Frame(rect, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.2f), 1f);

            List<RuneDefinition> runes = RuneCatalog.ForClass(cls);
            int groups = 0;
            int lastTier = -1;
            foreach (RuneDefinition rune in runes)
            {
                if (rune.Tier != lastTier)
                {
                    lastTier = rune.Tier;
                    groups++;
                }
            }
            float contentHeight = runes.Count * 50f + groups * 28f + 8f;

            Rect outer = new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, rect.height - 2f);
            // View width leaves 18 pixels for the always-shown vertical scrollbar.
            Rect view = new Rect(0f, 0f, outer.width - 18f, contentHeight);
            _scroll = GUI.BeginScrollView(outer, _scroll, view, false, true);

            float y = 4f;
            lastTier = -1;
            foreach (RuneDefinition rune in runes)
            {
                if (rune.Tier != lastTier)
                {
                    lastTier = rune.Tier;

                    bool tierUnlocked = RuneSystem.IsTierUnlocked(rune);
                    // Header shows boss and biome in upper case; a locked tier adds a badge in the
                    // right 116 pixels.
                    string header = Loc.F("ui_anvil_group_header", rune.BossName.ToUpperInvariant(), RuneCatalog.BiomeForTier(rune.Tier).ToUpperInvariant());

                    Label(new Rect(8f, y + 4f, view.width - 116f, 18f), header,
                        NornsSkin.CodexStats, NornsSkin.GoldBright);
                    if (!tierUnlocked)
                    {
                        Label(new Rect(view.width - 116f, y + 4f, 108f, 18f), Loc.T("ui_anvil_locked_badge"),
                            NornsSkin.CodexCounter, Locked);
                    }
                    NornsSkin.HorizontalRule(new Rect(8f, y + 22f, view.width - 16f, 1f),
                        new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.45f));
                    y += 28f;
                }

                DrawRow(new Rect(4f, y, view.width - 8f, 46f), player, rune, accent);
                y += 50f;
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// The background fill comes first, then a borderless Tab-styled button over the whole row
        /// sets the selection, then frame and text draw on top, so a click anywhere in the row
        /// selects it.
        /// </summary>
        private static void DrawRow(Rect rect, Player player, RuneDefinition rune, Color accent)
        {
            bool tierUnlocked = RuneSystem.IsTierUnlocked(rune);
            bool forged = RuneSystem.IsKnown(player, rune);
            int slot = RuneSystem.SlotOf(player, rune);
            bool selected = rune.Id == _selectedId;

            NornsSkin.Fill(rect, NornsSkin.Solid(Color.white), selected
                ? new Color(accent.r, accent.g, accent.b, 0.20f)
                : new Color(1f, 1f, 1f, 0.05f));
            if (GUI.Button(rect, GUIContent.none, NornsSkin.Tab))
            {
                _selectedId = rune.Id;
            }
            NornsSkin.Frame(rect, selected ? new Color(accent.r, accent.g, accent.b, 0.85f) : new Color(1f, 1f, 1f, 0.075f), 1f);

            Rect plate = new Rect(rect.x + 6f, rect.y + 5f, 34f, 34f);
            // Rows in a locked tier draw their plate at 62% alpha and their name dimmed.
            DrawGlyphPlate(plate, rune, accent, tierUnlocked ? 1f : 0.62f);

            float textX = plate.xMax + 10f;
            float textW = rect.width - (textX - rect.x) - 104f;
            Label(new Rect(textX, rect.y + 4f, textW, 20f), Loc.F("ui_anvil_row_title", rune.Name, rune.Title), NornsSkin.CodexSpellName,
                tierUnlocked ? NameBright : NameDim);
            Label(new Rect(textX, rect.y + 23f, textW, 17f),
                Loc.T(rune.Rank == RuneRank.Major ? "ui_runes_rank_major" : "ui_runes_rank_minor"), NornsSkin.CodexStats,
                rune.Rank == RuneRank.Major ? Color.Lerp(accent, Color.white, 0.35f) : NameDim);

            // Precedence: locked tier, then socketed in any slot, then carved, then not yet
            // carved; the colour follows the same order.
            string state = Loc.T(!tierUnlocked ? "ui_anvil_state_locked"
                : slot >= 0 ? "ui_anvil_state_set"
                : forged ? "ui_anvil_state_carved"
                : "ui_anvil_state_uncarved");
            Color stateColor = !tierUnlocked ? Locked
                : slot >= 0 ? Satisfied
                : forged ? NornsSkin.GoldBright
                : NameBright;
            Label(new Rect(rect.xMax - 100f, rect.y + 12f, 92f, 19f), state, NornsSkin.CodexCounter, stateColor);
        }

        private static void DrawGlyphPlate(Rect rect, RuneDefinition rune, Color accent, float strength)
        {
            RuneIcons.DrawPlate(rect, rune, accent, strength);
        }

        /// <summary>
        /// Shows a placeholder when nothing is selected or the rune belongs to another class;
        /// otherwise plate, name, title, rank and boss, flavour, effect, requirements, and the
        /// action row pinned to the bottom.
        /// </summary>
        private static void DrawDetail(Rect rect, Player player, Color accent)
        {
            NornsSkin.Fill(rect, NornsSkin.Solid(Color.white), new Color(1f, 1f, 1f, 0.022f));
            NornsSkin.Frame(rect, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.2f), 1f);

            RuneDefinition rune = RuneCatalog.ById(_selectedId);
            if (rune == null || rune.Class != ClassSystem.GetClass(player))
            {
                Label(new Rect(rect.x + 18f, rect.y + 18f, rect.width - 36f, rect.height - 36f),
                    Loc.T("ui_anvil_placeholder"), NornsSkin.CodexCardBody, BodyText);
                return;
            }

            Rect inner = new Rect(rect.x + 18f, rect.y + 18f, rect.width - 36f, rect.height - 36f);
            Rect plate = new Rect(inner.x, inner.y, 86f, 86f);
            DrawGlyphPlate(plate, rune, accent, 1f);

            float textX = plate.xMax + 14f;
            float textW = inner.xMax - textX;
            Label(new Rect(textX, inner.y + 2f, textW, 30f), rune.Name, NornsSkin.CodexSection, NornsSkin.GoldBright);
            Label(new Rect(textX, inner.y + 30f, textW, 22f), rune.Title, NornsSkin.CodexSpellName,
                Color.Lerp(accent, Color.white, 0.3f));
            Label(new Rect(textX, inner.y + 51f, textW, 20f),
                Loc.F("ui_anvil_detail_meta", Loc.T(rune.Rank == RuneRank.Major ? "ui_runes_rank_major" : "ui_runes_rank_minor"), rune.BossName),
                NornsSkin.CodexStats, NameDim);

            float y = inner.y + 98f;
            Label(new Rect(inner.x, y, inner.width, 40f), rune.Flavor, NornsSkin.FlavorWrapped, NameDim);
            y += 44f;

            Label(new Rect(inner.x, y, inner.width, 46f), rune.Effect, NornsSkin.CodexCardBody, BodyText);
            y += 50f;

            // Height 0 is passed because DrawRequirements uses only the origin and width and grows
            // downward.
            DrawRequirements(new Rect(inner.x, y, inner.width, 0f), player, rune);
            DrawActions(new Rect(inner.x, inner.yMax - 40f, inner.width, 32f), player, rune);
        }

        /// <summary>
        /// Returns the y just below what it drew. A socketed or carved rune gets one status line;
        /// otherwise each requirement shows have and need from the player's inventory, green when
        /// enough. The tier lock is not checked here, so a locked rune still lists its cost.
        /// </summary>
        private static float DrawRequirements(Rect rect, Player player, RuneDefinition rune)
        {
            float y = rect.y;
            int slot = RuneSystem.SlotOf(player, rune);
            if (slot >= 0)
            {
                Label(new Rect(rect.x, y, rect.width, 20f), Loc.F("ui_anvil_already_in_slot", RuneSystem.SlotLabel(slot).ToLowerInvariant()),
                    NornsSkin.CodexStats, Satisfied);
                return y + 24f;
            }

            if (RuneSystem.IsKnown(player, rune))
            {
                Label(new Rect(rect.x, y, rect.width, 20f), Loc.T("ui_anvil_carved_go_shrine"), NornsSkin.CodexStats, Satisfied);
                return y + 24f;
            }

            Label(new Rect(rect.x, y, rect.width, 20f), Loc.T("ui_anvil_carving_cost"), NornsSkin.CodexStats, NornsSkin.GoldBright);
            y += 22f;

            Inventory inventory = player.GetInventory();
            foreach (RuneRequirement requirement in rune.Requirements)
            {
                int have = RuneSystem.CountItem(inventory, requirement.Prefab);
                bool enough = have >= requirement.Amount;
                Label(new Rect(rect.x + 8f, y, rect.width - 16f, 19f),
                    Loc.F("ui_anvil_requirement", RuneCatalog.ItemDisplayName(requirement.Prefab), have, requirement.Amount),
                    NornsSkin.CodexStats, enough ? Satisfied : Lacking);
                y += 20f;
            }

            return y + 4f;
        }

        /// <summary>
        /// Checks in order: tier locked, already socketed, already carved; only a rune past all
        /// three gets the button. Pressing it forges at once in this GUI pass and posts either the
        /// carved message or TryForge's failure text.
        /// </summary>
        private static void DrawActions(Rect rect, Player player, RuneDefinition rune)
        {
            if (!RuneSystem.IsTierUnlocked(rune))
            {
                Label(rect, Loc.F("ui_anvil_boss_locked", rune.BossName), NornsSkin.PassiveLine, Locked);
                return;
            }

            if (RuneSystem.SlotOf(player, rune) >= 0)
            {
                Label(rect, Loc.T("ui_anvil_already_set"), NornsSkin.PassiveLine, Satisfied);
                return;
            }

            if (RuneSystem.IsKnown(player, rune))
            {
                Label(rect, Loc.T("ui_anvil_already_carved"), NornsSkin.PassiveLine, Satisfied);
                return;
            }

            if (!Button(rect, Loc.T("ui_anvil_carve_button")))
            {
                return;
            }

            string failure;
            if (RuneSystem.TryForge(player, rune, out failure))
            {
                Notify(Loc.F("msg_rune_carved", rune.Name));
            }
            else
            {
                Notify(failure);
            }
        }

        /// <summary>
        /// Shows the last message for MessageDuration seconds of unscaled time, otherwise the close
        /// hint.
        /// </summary>
        private static void DrawFooter(Rect rect)
        {
            if (!string.IsNullOrEmpty(_message) && Time.unscaledTime - _messageAt < MessageDuration)
            {
                Label(rect, _message, NornsSkin.PassiveLine, NornsSkin.GoldBright);
                return;
            }

            Label(rect, Loc.T("ui_anvil_close_hint"), NornsSkin.PassiveLine, NameDim);
        }

        /// <summary>
        /// Empty text is dropped, so a failure with no message leaves the footer unchanged.
        /// </summary>
        private static void Notify(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            _message = message;
            _messageAt = Time.unscaledTime;
        }

        /// <summary>
        /// GUIStyles are shared objects, so the text colour is set only for this label and put back
        /// afterwards.
        /// </summary>
        private static void Label(Rect rect, string text, GUIStyle style, Color color)
        {
            Color previous = style.normal.textColor;
            style.normal.textColor = color;
            GUI.Label(rect, text, style);
            style.normal.textColor = previous;
        }

        /// <summary>
        /// The gold outline is drawn after the button so it sits on top of it.
        /// </summary>
        private static bool Button(Rect rect, string label)
        {
            bool pressed = GUI.Button(rect, label, NornsSkin.SmallButton);
            NornsSkin.Frame(rect, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.42f), 1f);
            return pressed;
        }
    }
}
