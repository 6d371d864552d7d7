/*
 * Draws the rune sheet each IMGUI pass and turns mouse events into socket and unsocket requests.
 * Draw lays out the socket row, then the scrollable grid of carried runes, then settles leftover
 * drag state, and paints the hover card and drag ghost last so they sit on top. A drag is held in
 * static fields shared across frames: a press on a tile starts it, and a release or later click
 * over a socket of the matching rank socket the rune. Results of socket calls appear for a few
 * seconds in the note beside the carved-runes heading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// The rune sheet: three sockets up top, the runes carved so far
    /// below. A carried rune is dragged or clicked into a socket; a
    /// socketed rune can be removed again.
    /// </summary>
    public static class RuneCodexPage
    {
        private static Vector2 _scroll;
        private static string _message;
        /// <summary>
        /// Starts far in the past so no note counts as fresh before the first Notify.
        /// </summary>
        private static float _messageAt = -999f;
        private static RuneDefinition _hovered;
        private static Vector2 _hoverScreenPoint;

        /// <summary>
        /// Rune currently being dragged.
        /// </summary>
        private static string _dragId;
        /// <summary>
        /// True from the press that picked up a rune until its matching release; false while the
        /// rune waits in hand for a placing click.
        /// </summary>
        private static bool _dragHolding;
        /// <summary>
        /// Screen-space position of that press, compared on release against DragThreshold to tell a
        /// click from a real drag.
        /// </summary>
        private static Vector2 _dragDownScreenPoint;
        private const float DragThreshold = 6f;

        // Tile metrics for the carried strip.
        private const float SocketHeight = 96f;
        private const float TileSize = 104f;
        private const float TileGap = 8f;

        /// <summary>
        /// Clears the drag, hover, note and scroll state that the static fields otherwise carry
        /// from one opening of the page to the next.
        /// </summary>
        public static void Reset()
        {
            _dragId = null;
            _dragHolding = false;
            _hovered = null;
            _message = null;
            _scroll = Vector2.zero;
        }

        /// <summary>
        /// Call order matters: sockets and tiles run before ResolveDragOutsideTargets, so a press
        /// or release they handle is consumed with Use() and never reaches the fallback that drops
        /// the rune. selectedId is read and may be rewritten, either cleared here or set when a
        /// tile press begins a drag.
        /// </summary>
        public static void Draw(Rect rect, Player player, Color accent, bool interactive, ref string selectedId)
        {
            // A selected rune of another class is cleared.
            RuneDefinition selected = RuneCatalog.ById(selectedId);
            if (selected != null && selected.Class != ClassSystem.GetClass(player))
            {
                selectedId = null;
            }

            // Cleared every pass, so the hover card shows only if some TrackHover call this pass
            // finds the mouse over a rune.
            _hovered = null;

            float y = rect.y;
            Label(new Rect(rect.x, y, rect.width, 22f), Loc.T("ui_runes_set_title"),
                NornsSkin.CodexSection, NornsSkin.GoldBright);
            DrawSockets(new Rect(rect.x, y + 26f, rect.width, SocketHeight), player, accent, interactive);

            float carriedY = rect.y + 26f + SocketHeight + 16f;
            Label(new Rect(rect.x, carriedY, rect.width * 0.55f, 22f), Loc.T("ui_runes_carved_title"),
                NornsSkin.CodexSection, NornsSkin.GoldBright);
            DrawHeaderNote(new Rect(rect.x + rect.width * 0.55f, carriedY, rect.width * 0.45f, 22f), interactive);
            DrawCarried(new Rect(rect.x, carriedY + 26f, rect.width, rect.yMax - (carriedY + 26f)),
                player, accent, interactive, ref selectedId);

            // Runs after every socket and tile has had its chance at the event, so only unhandled
            // clicks and releases reach it.
            ResolveDragOutsideTargets();

            // The hover card is suppressed while a rune is in hand, leaving only the ghost under
            // the cursor.
            if (_dragId == null)
            {
                DrawHoverCard(accent);
            }
            DrawDragGhost(accent);
        }

        private static RuneDefinition Dragged => RuneCatalog.ById(_dragId);

        private static void BeginDrag(RuneDefinition rune)
        {
            _dragId = rune.Id;
            _dragHolding = true;
            // Stored in screen space because the press is caught inside the carried scroll view,
            // while the release may be handled outside it.
            _dragDownScreenPoint = GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
        }

        private static void EndDrag()
        {
            _dragId = null;
            _dragHolding = false;
        }

        /// <summary>
        /// A press with no movement keeps the rune in hand so a later
        /// click can place it. A press that moved and is released outside
        /// a socket lets go of the rune.
        /// </summary>
        private static void ResolveDragOutsideTargets()
        {
            if (_dragId == null || Event.current == null)
            {
                return;
            }

            // Release of the picking-up press. For example, a release 4 px from the press keeps
            // the rune in hand, while one 10 px away counts as a drag dropped off-target and ends
            // it.
            if (_dragHolding && Event.current.type == EventType.MouseUp)
            {
                _dragHolding = false;
                Vector2 now = GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
                if (Vector2.Distance(now, _dragDownScreenPoint) > DragThreshold)
                {
                    EndDrag();
                }
                // Otherwise the rune stays in hand until the next click.
                return;
            }

            // A rune already in hand and not being held: this is a second click that no fitting
            // socket consumed.
            if (!_dragHolding && Event.current.type == EventType.MouseDown)
            {
                // A click outside a socket lets go of the rune.
                EndDrag();
            }
        }

        private static void DrawDragGhost(Color accent)
        {
            RuneDefinition dragged = Dragged;
            if (dragged == null || Event.current == null)
            {
                return;
            }

            // Uses the mouse position in the outer GUI space, since this runs after the scroll
            // view has closed.
            Vector2 cursor = Event.current.mousePosition;
            RuneIcons.DrawPlate(new Rect(cursor.x - 26f, cursor.y - 26f, 52f, 52f), dragged, accent, 0.85f);
        }

        private static void DrawHeaderNote(Rect rect, bool interactive)
        {
            // A recent Notify message takes priority over the hints for 4.5 seconds of unscaled
            // time, so it still expires while game time is paused.
            if (!string.IsNullOrEmpty(_message) && Time.unscaledTime - _messageAt < 4.5f)
            {
                Label(rect, _message, NornsSkin.CodexCounter, NornsSkin.GoldBright);
                return;
            }
            if (!interactive)
            {
                Label(rect, Loc.T("ui_runes_need_shrine"), NornsSkin.CodexCounter, NornsSkin.Disabled);
                return;
            }
            Label(rect, Loc.T(_dragId != null ? "ui_runes_drop_hint" : "ui_runes_drag_hint"),
                NornsSkin.CodexCounter, _dragId != null ? NornsSkin.GoldBright : NornsSkin.TextDim);
        }

        private static void TrackHover(Rect rect, RuneDefinition rune)
        {
            if (rune == null || Event.current == null) return;
            if (!rect.Contains(Event.current.mousePosition)) return;
            _hovered = rune;
            // Saved as a screen point because tiles call this inside the scroll view.
            // DrawHoverCard converts it back once outside the view.
            _hoverScreenPoint = GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
        }

        private static void DrawHoverCard(Color accent)
        {
            if (_hovered == null) return;

            const float width = 316f;
            string header = Loc.F("ui_runes_hover_header", _hovered.Name, _hovered.Title);
            string meta = Loc.F("ui_runes_hover_meta",
                Loc.T(_hovered.Rank == RuneRank.Major ? "ui_runes_rank_major" : "ui_runes_rank_minor"),
                _hovered.BossName, RuneCatalog.BiomeForTier(_hovered.Tier));

            float effectHeight = NornsSkin.CodexCardBody.CalcHeight(new GUIContent(_hovered.Effect), width);
            float flavorHeight = NornsSkin.FlavorWrapped.CalcHeight(new GUIContent(_hovered.Flavor), width);
            // Padding and line heights around the two measured text blocks. With an effect of 40
            // and a flavor of 30, the card is 14+20+16+6+40+8+30+12 = 146 tall.
            float height = 14f + 20f + 16f + 6f + effectHeight + 8f + flavorHeight + 12f;

            Vector2 guiPoint = GUIUtility.ScreenToGUIPoint(_hoverScreenPoint);
            Rect card = new Rect(guiPoint.x + 20f, guiPoint.y + 18f, width + 24f, height);
            // If the card would overflow the right edge, it flips to the left of the cursor. The
            // following lines then clamp it to a 10 px margin on every side.
            if (card.xMax > Screen.width - 10f) card.x = guiPoint.x - 20f - (width + 24f);
            if (card.x < 10f) card.x = 10f;
            if (card.yMax > Screen.height - 10f) card.y = Screen.height - 10f - height;
            if (card.y < 10f) card.y = 10f;

            NornsSkin.Fill(card, NornsSkin.Panel(), Color.white);
            NornsSkin.Fill(card, NornsSkin.Solid(Color.white), new Color(0f, 0f, 0f, 0.3f));
            NornsSkin.Frame(card, new Color(accent.r, accent.g, accent.b, 0.75f), 1f);

            float cy = card.y + 12f;
            Label(new Rect(card.x + 12f, cy, width, 20f), header, NornsSkin.CodexSpellName, NornsSkin.TextBright);
            cy += 20f;
            Label(new Rect(card.x + 12f, cy, width, 16f), meta, NornsSkin.CodexStats,
                _hovered.Rank == RuneRank.Major ? Color.Lerp(accent, Color.white, 0.35f) : NornsSkin.TextDim);
            cy += 16f + 6f;
            Label(new Rect(card.x + 12f, cy, width, effectHeight), _hovered.Effect, NornsSkin.CodexCardBody, NornsSkin.TextBody);
            cy += effectHeight + 8f;
            Label(new Rect(card.x + 12f, cy, width, flavorHeight), _hovered.Flavor, NornsSkin.FlavorWrapped, NornsSkin.TextDim);
        }

        // ---------- the three sockets ----------

        private static void DrawSockets(Rect rect, Player player, Color accent, bool interactive)
        {
            // After 20 px of gaps, the major socket takes 40% and each of the other two takes half
            // of what is left. At width 520, that gives 200, 150 and 150, and with the 10 px gaps
            // the three cells fill the width exactly.
            float majorWidth = (rect.width - 20f) * 0.40f;
            float minorWidth = ((rect.width - 20f) - majorWidth) * 0.5f;
            float x = rect.x;
            for (int slot = 0; slot < RuneSystem.SocketCount; slot++)
            {
                // Cell width is chosen per slot, so the major socket can sit at any index
                // RuneSystem.MajorSlot names.
                float cellWidth = slot == RuneSystem.MajorSlot ? majorWidth : minorWidth;
                DrawSocket(new Rect(x, rect.y, cellWidth, rect.height), player, slot, accent, interactive);
                x += cellWidth + 10f;
            }
        }

        private static void DrawSocket(Rect rect, Player player, int slot, Color accent, bool interactive)
        {
            RuneDefinition occupant = RuneSystem.Socketed(player, slot);
            bool major = RuneSystem.IsMajorSlot(slot);
            RuneDefinition dragged = interactive ? Dragged : null;
            // A socket accepts a drop only when the dragged rune's rank equals the rank RuneSystem
            // assigns to that slot. Sockets of the other rank stay inert and dim.
            bool fits = dragged != null && dragged.Rank == RuneSystem.RankForSlot(slot);
            bool hover = dragged != null && Event.current != null && rect.Contains(Event.current.mousePosition);

            if (fits)
            {
                // The drop is handled before anything is drawn, so the socket repaints in the same
                // pass with the new occupant and without the drag highlight.
                HandleDrop(rect, player, slot);
            }

            // Empty stone reads as a carved channel; occupied stone lifts.
            float baseFill = occupant != null ? 0.06f : 0.025f;
            if (fits)
            {
                baseFill += hover ? 0.13f : 0.05f;
            }
            NornsSkin.Fill(rect, NornsSkin.Solid(Color.white), new Color(1f, 1f, 1f, baseFill));

            float frameStrength = occupant != null ? 0.66f : 0.24f;
            if (dragged != null)
            {
                // While any rune is dragged, the frame shows fit rather than occupancy: 1 for a
                // hovered fit, 0.8 for another fit, and 0.1 for a wrong-rank socket.
                frameStrength = fits ? (hover ? 1f : 0.8f) : 0.1f;
            }
            NornsSkin.Frame(rect, new Color(accent.r, accent.g, accent.b, frameStrength), major ? 2f : 1f);

            string label = Loc.T(major ? "ui_runes_slot_major" : slot == 1 ? "ui_runes_slot_minor_1" : "ui_runes_slot_minor_2");
            Label(new Rect(rect.x + 10f, rect.y + 6f, rect.width - 20f, 16f), label,
                NornsSkin.CodexStats, major ? NornsSkin.GoldBright : NornsSkin.TextDim);

            TrackHover(rect, occupant);

            Rect iconRect = new Rect(rect.x + 10f, rect.y + 26f, 54f, 54f);
            if (occupant != null)
            {
                RuneIcons.DrawPlate(iconRect, occupant, accent, 1f);
            }
            else
            {
                RuneIcons.DrawEmptyPlate(iconRect);
            }
            float textX = iconRect.xMax + 10f;
            float textWidth = rect.xMax - textX - 10f;

            if (occupant == null)
            {
                Label(new Rect(textX, rect.y + 26f, textWidth, 54f), Loc.T("ui_runes_empty"),
                    NornsSkin.CodexStats, NornsSkin.Disabled);
                return;
            }

            Label(new Rect(textX, rect.y + 28f, textWidth, 20f), occupant.Name,
                NornsSkin.CodexSpellName, NornsSkin.TextBright);
            Label(new Rect(textX, rect.y + 47f, textWidth, 18f), occupant.Title,
                NornsSkin.CodexStats, Color.Lerp(accent, Color.white, 0.3f));

            if (!interactive)
            {
                return;
            }
            if (!Button(new Rect(textX, rect.yMax - 30f, Mathf.Min(textWidth, 120f), 22f), Loc.T("ui_runes_remove")))
            {
                return;
            }

            // occupant was read before the call, so the message can still name the rune after it
            // leaves the socket. The passive refresh runs only on success.
            if (RuneSystem.TryUnsocket(player, slot, out string error))
            {
                RuneEffects.RefreshPassive(player);
                Notify(Loc.F("msg_rune_unset", occupant.Name));
            }
            else
            {
                Notify(error);
            }
        }

        private static void HandleDrop(Rect rect, Player player, int slot)
        {
            if (Event.current == null || !rect.Contains(Event.current.mousePosition))
            {
                return;
            }

            // Two ways to place a rune: releasing the press that picked it up (a drag), or a fresh
            // click while it waits in hand after a plain click.
            bool engrave = _dragHolding && Event.current.type == EventType.MouseUp;
            bool settle = !_dragHolding && Event.current.type == EventType.MouseDown;
            if (!engrave && !settle)
            {
                return;
            }

            RuneDefinition dragged = Dragged;
            // The rune is read before EndDrag clears _dragId. Use() then marks the event handled
            // so ResolveDragOutsideTargets and other controls ignore it.
            EndDrag();
            Event.current.Use();
            Socket(player, dragged, slot);
        }

        // ---------- carried strip ----------

        private static void DrawCarried(Rect rect, Player player, Color accent, bool interactive, ref string selectedId)
        {
            NornsSkin.Fill(rect, NornsSkin.Solid(Color.white), new Color(1f, 1f, 1f, 0.022f));
            NornsSkin.Frame(rect, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.2f), 1f);

            List<RuneDefinition> carried = RuneSystem.Available(player);
            if (carried.Count == 0)
            {
                Label(new Rect(rect.x + 16f, rect.y, rect.width - 32f, rect.height), Loc.T("ui_runes_none_carved"),
                    NornsSkin.CodexCardBody, NornsSkin.TextDim);
                return;
            }

            // Gives as many tile columns as fit after a 12 px margin, with at least one. At width
            // 600, (600 - 12 + 8) / 112 gives 5 columns.
            int columns = Mathf.Max(1, Mathf.FloorToInt((rect.width - 12f + TileGap) / (TileSize + TileGap)));
            // For example, 12 runes in 5 columns need 3 rows, so the content is 3 * 112 + 4 = 340
            // tall.
            int rows = Mathf.CeilToInt(carried.Count / (float)columns);
            float contentHeight = rows * (TileSize + TileGap) + 4f;
            Rect view = new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, rect.height - 2f);
            // 18 px narrower than the view to leave room for the vertical scrollbar. That
            // scrollbar is forced on only when the content is taller than the view.
            Rect content = new Rect(0f, 0f, view.width - 18f, contentHeight);

            _scroll = GUI.BeginScrollView(view, _scroll, content, false, contentHeight > view.height);
            for (int i = 0; i < carried.Count; i++)
            {
                RuneDefinition rune = carried[i];
                Rect tile = new Rect(
                    6f + (i % columns) * (TileSize + TileGap),
                    6f + (i / columns) * (TileSize + TileGap),
                    TileSize, TileSize);

                // DrawTile returns true only when a press on this tile started a drag, so picking
                // a rune up also selects it.
                if (DrawTile(tile, rune, accent, interactive, rune.Id == selectedId))
                {
                    selectedId = rune.Id;
                }
            }
            GUI.EndScrollView();
        }

        private static bool DrawTile(Rect rect, RuneDefinition rune, Color accent, bool interactive, bool selected)
        {
            bool begun = false;
            // Only one drag at a time: a second tile cannot steal the
            // press while a rune is already in hand.
            if (interactive && _dragId == null && Event.current != null
                && Event.current.type == EventType.MouseDown && Event.current.button == 0
                && rect.Contains(Event.current.mousePosition))
            {
                BeginDrag(rune);
                Event.current.Use();
                begun = true;
            }

            // The tile of the rune in hand is drawn at 30% strength, loses its selection highlight
            // and gives no hover card, marking where the rune came from.
            bool inHand = rune.Id == _dragId;
            float fade = inHand ? 0.3f : 1f;

            NornsSkin.Fill(rect, NornsSkin.Solid(Color.white),
                selected && !inHand
                    ? new Color(accent.r, accent.g, accent.b, 0.22f)
                    : new Color(1f, 1f, 1f, 0.05f));
            NornsSkin.Frame(rect,
                selected && !inHand
                    ? new Color(accent.r, accent.g, accent.b, 0.85f)
                    : new Color(1f, 1f, 1f, 0.1f), 1f);

            RuneIcons.DrawPlate(new Rect(rect.x + (rect.width - 44f) * 0.5f, rect.y + 6f, 44f, 44f), rune, accent, fade);
            Label(new Rect(rect.x + 3f, rect.y + 52f, rect.width - 6f, 17f), rune.Name,
                NornsSkin.HudSlotName, Fade(NornsSkin.TextBright, fade));
            Label(new Rect(rect.x + 3f, rect.y + 70f, rect.width - 6f, 16f),
                Loc.T(rune.Rank == RuneRank.Major ? "ui_runes_rank_major" : "ui_runes_rank_minor"),
                NornsSkin.HudSlotSub,
                Fade(rune.Rank == RuneRank.Major ? Color.Lerp(accent, Color.white, 0.35f) : NornsSkin.TextDim, fade));

            if (!inHand)
            {
                TrackHover(rect, rune);
            }
            return begun;
        }

        private static Color Fade(Color color, float strength)
        {
            // Color is a struct, so only the local copy's alpha is scaled and the caller's colour
            // is untouched.
            color.a *= strength;
            return color;
        }

        private static void Socket(Player player, RuneDefinition rune, int slot)
        {
            // On success, passive rune effects are recomputed at once and a confirmation replaces
            // the note. On failure, RuneSystem's error text is shown instead.
            if (RuneSystem.TrySocket(player, rune, slot, out string error))
            {
                RuneEffects.RefreshPassive(player);
                Notify(Loc.F("msg_rune_set", rune.Name));
            }
            else
            {
                Notify(error);
            }
        }

        private static void Notify(string message)
        {
            // Empty text is ignored, so a call that fails without an error message leaves the
            // previous note and its timer as they were.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            _message = message;
            _messageAt = Time.unscaledTime;
        }

        // ---------- small drawing helpers ----------

        private static void Label(Rect rect, string text, GUIStyle style, Color color)
        {
            // The colour is set on the style just for this call and then restored, so a style
            // reused by other labels keeps its own colour.
            Color saved = style.normal.textColor;
            style.normal.textColor = color;
            GUI.Label(rect, text, style);
            style.normal.textColor = saved;
        }

        private static bool Button(Rect rect, string label)
        {
            // The gold frame is painted after the button, so it sits on top of the button's skin.
            bool pressed = GUI.Button(rect, label, NornsSkin.SmallButton);
            NornsSkin.Frame(rect, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.42f), 1f);
            return pressed;
        }
    }
}
