/*
 * Draws the class header, a row of ability slots and a channel cast bar with IMGUI, and runs an
 * in-game editor for moving and scaling that bar and rebinding slot shortcuts. UpdateInput runs
 * each frame to toggle the editor. Draw runs in the GUI pass and reads the draft layout while
 * editing, or the saved config otherwise. The editor keeps its anchor and scale in static draft
 * fields and writes them to config through SaveLayout on drag release, scroll, reset and close.
 * Harmony prefixes also block hotbar use while an ability shortcut is down, hold back the guardian
 * power right after a cast gesture, and cancel staff projectiles that Casting asks to suppress.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace Norns
{
    /// <summary>Six-slot combat display showing class, level-gated abilities, cooldowns, and casts.</summary>
    public static class HudOverlay
    {
        /// <summary>
        /// Slot sizes are in unscaled GUI units, and Draw scales them around the anchor. Six slots
        /// and five gaps give a base width of 6*96 + 5*8 = 616.
        /// </summary>
        private const float SlotWidth = 96f;
        private const float SlotHeight = 92f;
        private const float SlotGap = 8f;

        /// <summary>
        /// True from a left mouse-down inside the bar's bounds until the matching mouse-up, and
        /// only while editing.
        /// </summary>
        private static bool _dragging;
        /// <summary>
        /// Mouse position minus the anchor at drag start, so the bar keeps the grab point under the
        /// cursor instead of jumping its centre to it.
        /// </summary>
        private static Vector2 _dragOffset;
        /// <summary>
        /// Draft anchor as fractions of screen width and height, with y measured down from the top
        /// as in GUI coordinates.
        /// </summary>
        private static Vector2 _draftAnchor;
        private static float _draftScale;
        /// <summary>
        /// Index of the slot waiting for a key press to rebind, or -1 when no capture is pending.
        /// </summary>
        private static int _capturingSlot = -1;

        /// <summary>
        /// While true, Draw uses the draft anchor and scale and also draws the frame and editor
        /// panel.
        /// </summary>
        public static bool IsEditing { get; private set; }

        public static void UpdateInput(Player player)
        {
            // Losing the player or the class closes the editor, which also saves the layout and
            // releases the input block.
            if (player == null || !ClassSystem.HasClass(player)) { CloseEditor(); return; }
            if (ClassSelectionGui.IsOpen || ClassCodexGui.IsOpen) return;
            if (NornsConfig.HudEditShortcut.Value.IsDown())
            {
                // Returning here keeps the toggle press from also being handled by the Escape
                // check below in the same frame.
                if (IsEditing) CloseEditor(); else OpenEditor();
                return;
            }
            // Escape closes the editor only when no capture is pending, because
            // CaptureShortcutEvent uses Escape to cancel a capture.
            if (IsEditing && _capturingSlot < 0 && Input.GetKeyDown(KeyCode.Escape)) CloseEditor();
        }

        public static void Shutdown() => CloseEditor();

        private static void OpenEditor()
        {
            // The guard keeps a second open from re-seeding the drafts and discarding unsaved
            // edits.
            if (IsEditing) return;
            IsEditing = true;
            // Drafts start from the saved config so editing continues from the current layout.
            _draftAnchor = new Vector2(NornsConfig.HudAnchorX.Value, NornsConfig.HudAnchorY.Value);
            _draftScale = NornsConfig.HudScale.Value;
            _capturingSlot = -1;
            _dragging = false;
            GUIManager.BlockInput(true);
        }

        private static void CloseEditor()
        {
            // Without this guard, closing while not editing would still write the config and
            // unblock input.
            if (!IsEditing) return;
            SaveLayout();
            IsEditing = false;
            _capturingSlot = -1;
            _dragging = false;
            GUIManager.BlockInput(false);
        }

        public static void Draw()
        {
            // A HUD hidden in config is still drawn while editing, so it can be placed.
            if (!NornsConfig.ShowHud.Value && !IsEditing) return;
            if (ClassSelectionGui.IsOpen) return;

            var player = Player.m_localPlayer;
            if (player == null || !ClassSystem.HasClass(player)) return;
            if (Hud.instance == null) return;

            NornsSkin.EnsureBuilt();

            var cls = ClassSystem.GetClass(player);
            var level = ClassSystem.GetLevel(player);
            var roster = Spell.RosterFor(player);
            var accent = ClassArt.AccentOf(cls);
            var baseWidth = SlotWidth * 6f + SlotGap * 5f;
            var scale = IsEditing ? _draftScale : NornsConfig.HudScale.Value;
            // Converts the stored fractions to pixels; for example (0.5, 0.82) on a 1920x1080
            // screen gives (960, 885.6).
            var anchor = IsEditing
                ? new Vector2(_draftAnchor.x * Screen.width, _draftAnchor.y * Screen.height)
                : new Vector2(NornsConfig.HudAnchorX.Value * Screen.width, NornsConfig.HudAnchorY.Value * Screen.height);
            // Screen-space box around the scaled bar, reaching 96*scale above the anchor and
            // 146*scale tall. At scale 1 with that anchor it is x 652, y 789.6, 616 by 146.
            var bounds = new Rect(anchor.x - baseWidth * scale * 0.5f, anchor.y - SlotWidth * scale,
                baseWidth * scale, 146f * scale);

            if (IsEditing)
            {
                // Input handling may move or rescale the draft in this event, so scale, anchor and
                // bounds are recomputed to draw at the new layout in the same pass.
                HandleLayoutInput(bounds, baseWidth);
                scale = _draftScale;
                anchor = new Vector2(_draftAnchor.x * Screen.width, _draftAnchor.y * Screen.height);
                bounds = new Rect(anchor.x - baseWidth * scale * 0.5f, anchor.y - SlotWidth * scale,
                    baseWidth * scale, 146f * scale);
            }

            var oldMatrix = GUI.matrix;
            // Everything drawn until the matrix is restored is laid out in unscaled units and
            // scaled about the anchor, so the bar stays centred on it at any scale.
            GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), anchor);

            var left = anchor.x - baseWidth * 0.5f;
            // The slot row is centred vertically on the anchor, and the header sits 48 units above
            // it.
            var top = anchor.y - SlotHeight * 0.5f;
            DrawHeader(player, cls, level, new Rect(left, top - 48f, baseWidth, 46f), accent);

            for (int i = 0; i < Spell.SlotCount; i++)
            {
                var rect = new Rect(left + i * (SlotWidth + SlotGap), top, SlotWidth, SlotHeight);
                // Only the slot at index CoreSlotCount takes the specialization accent, and only
                // when it holds a spell.
                var slotAccent = i == Spell.CoreSlotCount && roster[i] != null ? SpecializationAccent(player, accent) : accent;
                // Indices past the roster's end are drawn as empty slots.
                DrawSlot(rect, i, i < roster.Length ? roster[i] : null, level, slotAccent);
            }

            if (Casting.IsChanneling)
                DrawCastBar(new Rect(left + baseWidth * 0.15f, top - 72f - 6f, baseWidth * 0.7f, 30f), accent);

            // The matrix is restored before the editor frame and panel because they use unscaled
            // screen pixels.
            GUI.matrix = oldMatrix;
            if (IsEditing)
            {
                NornsSkin.Frame(bounds, new Color(NornsSkin.GoldBright.r, NornsSkin.GoldBright.g, NornsSkin.GoldBright.b, 0.92f), 1f);
                DrawEditorPanel();
            }
        }

        private static void HandleLayoutInput(Rect bounds, float baseWidth)
        {
            var e = Event.current;
            // This runs inside the GUI pass; without a current event there is nothing to handle.
            if (e == null) return;
            if (e.type == EventType.MouseDown && e.button == 0 && bounds.Contains(e.mousePosition))
            {
                _dragging = true;
                var anchor = new Vector2(_draftAnchor.x * Screen.width, _draftAnchor.y * Screen.height);
                // The anchor is converted from the draft fractions, not taken from bounds, so the
                // offset matches what the drag step subtracts.
                _dragOffset = e.mousePosition - anchor;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && e.button == 0 && _dragging)
            {
                var position = e.mousePosition - _dragOffset;
                var halfWidth = baseWidth * _draftScale * 0.5f;
                var above = SlotWidth * _draftScale;
                var below = (146f - SlotWidth) * _draftScale;
                // The anchor is clamped so the scaled box, which spans from 96 units above it to
                // 50 below, stays at least 8 px inside the screen.
                // It is stored as a screen fraction so the position follows resolution changes.
                position.x = Mathf.Clamp(position.x, halfWidth + 8f, Screen.width - halfWidth - 8f);
                position.y = Mathf.Clamp(position.y, above + 8f, Screen.height - below - 8f);
                _draftAnchor = new Vector2(position.x / Screen.width, position.y / Screen.height);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && _dragging)
            {
                _dragging = false;
                // Releasing a drag writes the layout to config at once, not only when the editor
                // closes.
                SaveLayout();
                e.Use();
            }
            else if (e.type == EventType.ScrollWheel && bounds.Contains(e.mousePosition))
            {
                // Each unit of scroll delta changes scale by 0.055, so a delta of 3 from 1.0 gives
                // 0.835. The range matches the clamp in SaveLayout. Scrolling works with or
                // without a drag in progress.
                _draftScale = Mathf.Clamp(_draftScale - e.delta.y * 0.055f, 0.55f, 1.8f);
                SaveLayout();
                e.Use();
            }
        }

        private static void DrawEditorPanel()
        {
            // Capture runs before the buttons are labelled, so a newly bound key shows on its
            // button in the same pass.
            CaptureShortcutEvent();
            // The panel is at most 780 wide and keeps 16 px margins on narrower screens.
            var width = Mathf.Min(780f, Screen.width - 32f);
            var panel = new Rect((Screen.width - width) * 0.5f, 18f, width, 108f);
            NornsSkin.Fill(panel, NornsSkin.Panel(), new Color(1f, 1f, 1f, 0.97f));
            NornsSkin.Frame(panel, new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.7f), 1f);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 8f, panel.width - 28f, 22f), Loc.T("ui_hud_editor_title"), NornsSkin.HudClass);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 29f, panel.width - 28f, 20f), Loc.T("ui_hud_editor_hint"), NornsSkin.Body);
            const float gap = 7f;
            // The width is split into seven equal buttons, the slot buttons then Reset. At width
            // 780 each is (780 - 28 - 42) / 7, about 101.4.
            var buttonWidth = (panel.width - 28f - gap * 6f) / 7f;
            var x = panel.x + 14f;
            for (int i = 0; i < Spell.SlotCount; i++)
            {
                var label = _capturingSlot == i ? Loc.F("ui_hud_editor_capturing", i + 1) : Loc.F("ui_hud_editor_slot", i + 1, NornsConfig.ShortcutLabel(i));
                // Clicking a slot button arms capture for it, and the next non-modifier key press
                // is bound to that slot.
                if (GUI.Button(new Rect(x, panel.y + 61f, buttonWidth, 32f), label, NornsSkin.Tab)) _capturingSlot = i;
                x += buttonWidth + gap;
            }
            if (GUI.Button(new Rect(x, panel.y + 61f, buttonWidth, 32f), Loc.T("ui_hud_editor_reset"), NornsSkin.Tab)) ResetEditor();
        }

        private static void CaptureShortcutEvent()
        {
            if (_capturingSlot < 0) return;
            var e = Event.current;
            if (e == null || e.type != EventType.KeyDown) return;
            // Escape cancels the capture and leaves the binding unchanged.
            if (e.keyCode == KeyCode.Escape) { _capturingSlot = -1; e.Use(); return; }
            // Bare modifier presses are ignored, so the user can hold Shift, Ctrl or Alt first and
            // the capture waits for the main key.
            if (e.keyCode == KeyCode.None || IsModifier(e.keyCode)) return;

            // Modifiers held at the moment of the key press become part of the shortcut; holding
            // LeftShift and pressing Q gives Q with LeftShift.
            var modifiers = new List<KeyCode>();
            AddModifier(modifiers, KeyCode.LeftAlt, e.keyCode);
            AddModifier(modifiers, KeyCode.RightAlt, e.keyCode);
            AddModifier(modifiers, KeyCode.LeftControl, e.keyCode);
            AddModifier(modifiers, KeyCode.RightControl, e.keyCode);
            AddModifier(modifiers, KeyCode.LeftShift, e.keyCode);
            AddModifier(modifiers, KeyCode.RightShift, e.keyCode);
            // Writing the config entry applies the new binding immediately, separate from the
            // layout saving.
            NornsConfig.AbilityShortcuts[_capturingSlot].Value = new KeyboardShortcut(e.keyCode, modifiers.ToArray());
            _capturingSlot = -1;
            e.Use();
        }

        private static void AddModifier(List<KeyCode> result, KeyCode modifier, KeyCode main)
        {
            if (modifier != main && Input.GetKey(modifier)) result.Add(modifier);
        }

        private static bool IsModifier(KeyCode key) => key == KeyCode.LeftAlt || key == KeyCode.RightAlt
            || key == KeyCode.LeftControl || key == KeyCode.RightControl
            || key == KeyCode.LeftShift || key == KeyCode.RightShift;

        private static void ResetEditor()
        {
            // The default places the bar centred horizontally, 82% of the screen height down, at
            // scale 1; every slot shortcut also returns to its default.
            _draftAnchor = new Vector2(0.5f, 0.82f);
            _draftScale = 1f;
            for (int i = 0; i < Spell.SlotCount; i++) NornsConfig.AbilityShortcuts[i].Value = NornsConfig.DefaultAbilityShortcut(i);
            SaveLayout();
        }

        private static void SaveLayout()
        {
            // The guard skips saving while the config entries are not yet bound.
            if (NornsConfig.HudAnchorX == null) return;
            // These fixed-fraction clamps are separate from the pixel clamp used while dragging,
            // so the saved value can differ from the draft.
            NornsConfig.HudAnchorX.Value = Mathf.Clamp(_draftAnchor.x, 0.04f, 0.96f);
            NornsConfig.HudAnchorY.Value = Mathf.Clamp(_draftAnchor.y, 0.08f, 0.94f);
            NornsConfig.HudScale.Value = Mathf.Clamp(_draftScale, 0.55f, 1.8f);
        }

        private static void DrawHeader(Player player, PlayerClass cls, int level, Rect rect, Color accent)
        {
            ClassSystem.GetLevelProgress(player, out var current, out var needed);
            // At the level cap the progress text and bar switch to a full, gold-tinted state.
            var cap = level >= ClassSystem.MaxLevel;
            var specialization = SpecializationLabel(player);
            GUI.Label(new Rect(rect.x + 2f, rect.y, rect.width * 0.72f, 20f),
                Loc.F("ui_hud_class_line", ClassSystem.NameOf(cls).ToUpperInvariant(), specialization, level), NornsSkin.HudClass);
            GUI.Label(new Rect(rect.x, rect.y, rect.width - 2f, 20f),
                cap ? Loc.T("ui_hud_thread_cut") : Loc.F("ui_hud_progress", current, needed), NornsSkin.HudProgress);
            var bar = new Rect(rect.x, rect.y + 23f, rect.width, 3f);
            NornsSkin.Fill(bar, NornsSkin.Solid(Color.white), new Color(0f, 0f, 0f, 0.5f));
            // Fill fraction: 1 at the cap, otherwise current/needed clamped to 0..1, and 0 when
            // needed is not positive. For example 30 of 120 fills a quarter.
            var t = cap ? 1f : needed > 0 ? Mathf.Clamp01((float)current / needed) : 0f;
            if (t > 0f)
            {
                var fill = cap ? new Color(NornsSkin.Gold.r, NornsSkin.Gold.g, NornsSkin.Gold.b, 0.6f) : new Color(accent.r, accent.g, accent.b, 0.85f);
                NornsSkin.Fill(new Rect(bar.x, bar.y, bar.width * t, bar.height), NornsSkin.Solid(Color.white), fill);
            }
            // Only Berserkers get the fury gauge, which sits below the progress bar.
            if (cls == PlayerClass.Berserker)
            {
                var gaugeRect = new Rect(rect.x, rect.y + 30f, rect.width, 16f);
                NornsSkin.Fill(gaugeRect, NornsSkin.Solid(Color.white), new Color(0.025f, 0.006f, 0.004f, 0.96f));
                var inner = new Rect(gaugeRect.x + 2f, gaugeRect.y + 2f, gaugeRect.width - 4f, gaugeRect.height - 4f);
                NornsSkin.Fill(inner, NornsSkin.Solid(Color.white), new Color(0.18f, 0.012f, 0.006f, 0.88f));
                var furyFraction = BerserkerFury.Normalized;
                if (furyFraction > 0f)
                {
                    // The fill colour moves from deep red when empty toward orange when full.
                    var glow = Color.Lerp(new Color(0.82f, 0.055f, 0.012f), new Color(1f, 0.58f, 0.08f), furyFraction);
                    var filled = new Rect(inner.x, inner.y, inner.width * furyFraction, inner.height);
                    NornsSkin.Fill(filled, NornsSkin.Solid(Color.white), glow);
                    // A faint highlight covers the top third of the filled part.
                    NornsSkin.Fill(new Rect(filled.x, filled.y, filled.width, filled.height * 0.34f), NornsSkin.Solid(Color.white), new Color(1f, 0.72f, 0.28f, 0.22f));
                }
                // Three dividers mark 25%, 50% and 75% of the gauge.
                for (int i = 1; i < 4; i++) NornsSkin.Fill(new Rect(inner.x + inner.width * i * 0.25f, inner.y, 1f, inner.height), NornsSkin.Solid(Color.white), new Color(0f, 0f, 0f, 0.46f));
                NornsSkin.Frame(gaugeRect, new Color(1f, 0.38f, 0.08f, 0.9f), 1f);
                NornsSkin.Frame(new Rect(gaugeRect.x + 1f, gaugeRect.y + 1f, gaugeRect.width - 2f, gaugeRect.height - 2f), new Color(1f, 0.72f, 0.24f, 0.32f), 1f);
                // HudSlotSub is a shared style, so its text colour is set before each label that
                // uses it, here and in DrawSlot.
                NornsSkin.HudSlotSub.normal.textColor = new Color(1f, 0.9f, 0.68f);
                var status = Loc.F("ui_hud_fury", BerserkerFury.Value, BerserkerFury.Maximum);
                GUI.Label(gaugeRect, status, NornsSkin.HudSlotSub);
            }
        }

        private static string SpecializationLabel(Player player)
        {
            // Berserkers use their own specialization, and any other class is looked up as a mage
            // specialization. None yields an empty suffix.
            if (ClassSystem.GetClass(player) == PlayerClass.Berserker)
            {
                var specialization = ClassSystem.GetBerserkerSpecialization(player);
                return specialization == BerserkerSpecialization.None ? string.Empty : Loc.F("ui_hud_specialization_suffix", BerserkerSpecializations.NameOf(specialization).ToUpperInvariant());
            }
            var mage = ClassSystem.GetMageSpecialization(player);
            return mage == MageSpecialization.None ? string.Empty : Loc.F("ui_hud_specialization_suffix", MageSpecializations.NameOf(mage).ToUpperInvariant());
        }

        private static Color SpecializationAccent(Player player, Color fallback)
        {
            if (ClassSystem.GetClass(player) == PlayerClass.Berserker) return BerserkerSpecializations.AccentOf(ClassSystem.GetBerserkerSpecialization(player));
            // Classes other than Berserker and Mage keep the class accent.
            if (ClassSystem.GetClass(player) == PlayerClass.Mage) return MageSpecializations.AccentOf(ClassSystem.GetMageSpecialization(player));
            return fallback;
        }

        private static void DrawSlot(Rect rect, int slot, Spell spell, int level, Color accent)
        {
            NornsSkin.Fill(rect, NornsSkin.Panel(), new Color(1f, 1f, 1f, 0.92f));
            if (spell == null)
            {
                NornsSkin.Frame(rect, new Color(1f, 1f, 1f, 0.1f), 1f);
                return;
            }
            // A slot is locked below the spell's unlock level. It is ready only when unlocked with
            // no cooldown left.
            var locked = level < spell.UnlockLevel;
            var cd = Casting.CooldownRemaining(slot);
            var ready = !locked && cd <= 0f;

            var iconSize = 58f;
            var icon = new Rect(rect.x + (rect.width - iconSize) * 0.5f, rect.y + 5f, iconSize, iconSize);
            var sigil = SpellIcons.For(spell);
            NornsSkin.Fill(icon, NornsSkin.Solid(Color.white), new Color(0.025f, 0.03f, 0.04f, 0.95f));
            if (sigil != null)
            {
                var oldColor = GUI.color;
                GUI.color = locked ? new Color(0.38f, 0.4f, 0.44f, oldColor.a * 0.55f) : new Color(1f, 1f, 1f, oldColor.a);
                GUI.DrawTexture(icon, sigil);
                GUI.color = oldColor;
            }
            else
            {
                // Without an icon texture, a disc showing the unlock level stands in.
                NornsSkin.Fill(new Rect(icon.x + 8f, icon.y + 8f, icon.width - 16f, icon.height - 16f),
                    NornsSkin.Disc(), locked ? new Color(0.25f, 0.25f, 0.27f) : accent);
                GUI.Label(icon, spell.UnlockLevel.ToString(), NornsSkin.BadgeText);
            }
            NornsSkin.Frame(icon, locked ? new Color(1f, 1f, 1f, 0.1f) : new Color(accent.r, accent.g, accent.b, ready ? 0.72f : 0.28f), 1f);

            if (!locked && cd > 0f)
            {
                // The darkened overlay height is the share of cooldown remaining; 3 s left of 12
                // darkens the top quarter. The 0.01 floor prevents division by zero.
                var share = Mathf.Clamp01(cd / Mathf.Max(0.01f, spell.CooldownFor(Player.m_localPlayer)));
                NornsSkin.Fill(new Rect(icon.x, icon.y, icon.width, icon.height * share),
                    NornsSkin.Solid(Color.white), new Color(0f, 0f, 0f, 0.72f));
                // Ten seconds or more show whole seconds and less shows one decimal, so 12.4 reads
                // "12" and 4.26 reads "4.3".
                var seconds = cd >= 10f ? string.Format("{0:0}", cd) : string.Format("{0:0.0}", cd);
                NornsSkin.HudSlotSub.normal.textColor = NornsSkin.GoldBright;
                GUI.Label(icon, seconds, NornsSkin.HudSlotSub);
            }

            if (!locked)
            {
                var cost = spell.ResourceCostFor(Player.m_localPlayer);
                var costLabel = Loc.F("ui_hud_cost", cost, spell.ResourceShort);
                // Costs of 100 or more get a wider badge to fit three digits.
                var costWidth = cost >= 100f ? 34f : 27f;
                var costBadge = new Rect(icon.xMax - costWidth - 1f, icon.yMax - 15f, costWidth, 14f);
                // Fury-cost spells get a red badge, and all other resources a blue one.
                var berserkerCost = spell.Resource == AbilityResource.Fury;
                NornsSkin.Fill(costBadge, NornsSkin.Solid(Color.white), berserkerCost
                    ? new Color(0.16f, 0.025f, 0.012f, 0.84f) : new Color(0.02f, 0.08f, 0.1f, 0.78f));
                NornsSkin.HudIconBadge.normal.textColor = berserkerCost ? new Color(1f, 0.55f, 0.2f) : new Color(0.68f, 0.94f, 1f);
                GUI.Label(costBadge, costLabel, NornsSkin.HudIconBadge);

                // A positive health cost adds a second badge in the icon's lower-left corner.
                var healthCost = MageSpecializationEffects.HealthCost(Player.m_localPlayer, spell);
                if (healthCost > 0f)
                {
                    var outlayBadge = new Rect(icon.x + 1f, icon.yMax - 15f, 31f, 14f);
                    NornsSkin.Fill(outlayBadge, NornsSkin.Solid(Color.white), new Color(0.16f, 0.008f, 0.012f, 0.88f));
                    NornsSkin.HudIconBadge.normal.textColor = new Color(1f, 0.46f, 0.42f);
                    GUI.Label(outlayBadge, Loc.F("ui_hud_health_cost", healthCost), NornsSkin.HudIconBadge);
                }
            }

            // A ready border pulses in alpha between 0.56 and 0.80 about every 2 seconds. It uses
            // unscaled time, so time scaling does not change the pulse speed.
            var border = locked ? new Color(1f, 1f, 1f, 0.12f) : ready
                ? new Color(accent.r, accent.g, accent.b, 0.68f + 0.12f * Mathf.Sin(Time.unscaledTime * 3.2f))
                : new Color(accent.r, accent.g, accent.b, 0.28f);
            NornsSkin.Frame(rect, border, 1f);

            NornsSkin.HudSlotName.normal.textColor = locked ? new Color(0.45f, 0.45f, 0.45f) : NornsSkin.Parchment;
            NornsSkin.FitLabel(new Rect(rect.x + 4f, rect.y + 64f, rect.width - 8f, 15f), spell.Name, NornsSkin.HudSlotName, 12, 8);
            string sub;
            Color subColor;
            // The subline shows, in priority order, the unlock level when locked, the remaining
            // cooldown, or the bound shortcut.
            if (locked) { sub = Loc.F("ui_hud_slot_locked", spell.UnlockLevel); subColor = new Color(0.42f, 0.42f, 0.44f); }
            else if (cd > 0f) { sub = Loc.F(cd >= 10f ? "ui_hud_seconds" : "ui_hud_seconds_fine", cd); subColor = NornsSkin.GoldBright; }
            else { sub = NornsConfig.ShortcutLabel(slot); subColor = new Color(accent.r, accent.g, accent.b, 0.9f); }
            NornsSkin.HudSlotSub.normal.textColor = subColor;
            GUI.Label(new Rect(rect.x + 3f, rect.y + 78f, rect.width - 6f, 12f), sub, NornsSkin.HudSlotSub);
        }

        private static void DrawCastBar(Rect rect, Color accent)
        {
            GUI.Label(new Rect(rect.x, rect.y, rect.width, 18f), Casting.ChannelName, NornsSkin.HudCast);
            var bar = new Rect(rect.x, rect.y + 19f, rect.width, 8f);
            NornsSkin.Fill(bar, NornsSkin.Solid(Color.white), new Color(0f, 0f, 0f, 0.7f));
            // The gold fill width is the bar width times Casting.ChannelProgress.
            NornsSkin.Fill(new Rect(bar.x, bar.y, bar.width * Casting.ChannelProgress, bar.height),
                NornsSkin.Solid(Color.white), NornsSkin.GoldBright);
            NornsSkin.Frame(bar, new Color(accent.r, accent.g, accent.b, 0.6f), 1f);
        }
    }

    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    public static class HotbarPatch
    {
        /// <summary>
        /// Returning false skips UseHotbarItem while any ability shortcut is held, so a key bound
        /// to both does not also use a hotbar item. Without bound shortcuts the original runs.
        /// </summary>
        private static bool Prefix()
        {
            if (NornsConfig.AbilityShortcuts == null) return true;
            foreach (var shortcut in NornsConfig.AbilityShortcuts)
                if (shortcut != null && shortcut.Value.IsDown()) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    public static class GuardianPowerPatch
    {
        private const float Window = 1.5f;

        /// <summary>
        /// For the local player only, within 1.5 s of Casting.GestureStartedAt the original is
        /// skipped and reports false. A gesture at t=10 blocks the power at 11.2 but allows it at
        /// 11.6.
        /// </summary>
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || Time.time - Casting.GestureStartedAt > Window)
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
    internal static class SpellCastProjectileTriggerPatch
    {
        /// <summary>
        /// Returning false skips firing the attack's projectile whenever
        /// Casting.SuppressStaffProjectile says so; the burst path below is patched the same way,
        /// so neither route launches it.
        /// </summary>
        private static bool Prefix(Attack __instance) => !Casting.SuppressStaffProjectile(__instance);
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class SpellCastProjectileBurstPatch
    {
        private static bool Prefix(Attack __instance) => !Casting.SuppressStaffProjectile(__instance);
    }
}
