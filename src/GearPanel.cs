using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BRATAVIK.Shared;

namespace BRATAVIK.Byrding
{
    // The reshaped part of the inventory window: a three-column gear panel beside the
    // player's inventory, holding eighteen cells in captioned groups instead of rows.
    //
    // The rest of the window is left as the game built it. The element pool behind those
    // cells keeps three rows more than are visible, so the panel presents eighteen of them
    // and hides the rest.
    internal static class GearPanel
    {
        private const string PanelName = "ByrdingGearPanel";
        private const string GlyphName = "ByrdingSlotGlyph";

        private static RectTransform _panel;        // the grid, under our own name
        private static Image _backdrop;
        private static RectTransform[] _dividers;   // one rule between each pair of groups
        private static TMP_Text[] _captions;        // Gear, Weapons, Ammo, Food
        private static bool _open = true;
        private static bool _openInitialised;
        private static bool _reportedBackdrop;

        private const int Columns = 3;

        // What the groups hold, in top-to-bottom order, by slot number.
        //
        // A group takes as many rows as it needs, so the grid is ragged and every cell
        // carries its own position.
        private sealed class Group
        {
            public string Caption;
            public int[] Slots;
        }

        private static readonly Group[] Layout =
        {
            new Group { Caption = "Gear",    Slots = new[] { 0, 1, 2, 3, 4, 5 } },
            new Group { Caption = "Weapons", Slots = new[] { 9, 10, 11, 12, 13, 14 } },
            new Group { Caption = "Ammo",    Slots = new[] { 15, 16, 17 } },
            new Group { Caption = "Food",    Slots = new[] { 6, 7, 8 } },
        };

        public static bool IsOpen { get { return _open; } }

        /// <summary>
        /// Marking the state initialised keeps the next Apply from overwriting the toggle with the
        /// setting.
        /// </summary>
        public static void Toggle() { _open = !_open; _openInitialised = true; }

        // Nothing under our name survives a rebuild of the window, so every reference is
        // dropped here and found again afresh next time.
        public static void Forget()
        {
            _panel = null;
            _backdrop = null; _dividers = null; _captions = null;
            // A rebuilt window therefore starts again from the OpenOnInventory setting, not from
            // the last toggle.
            _openInitialised = false;
            SlotButton.Forget();
            SlotSprites.Reset();
        }

        // The slots are parked back on the grid BEFORE the panel is destroyed, so none of
        // them goes down with it. Whatever goes wrong, our state is forgotten afterwards.
        public static void Teardown(InventoryGrid grid)
        {
            if (_panel == null) return;
            try
            {
                // With no usable grid root, the slots go back to whatever holds the panel.
                var host = (grid != null && grid.m_gridRoot != null) ? grid.m_gridRoot : _panel.parent;
                // Walked backwards because reparenting a child removes it from the panel and
                // shifts the indices of the ones after it.
                for (int i = _panel.childCount - 1; i >= 0; i--)
                {
                    var child = _panel.GetChild(i);
                    // Only inventory elements are rescued; backdrop, captions, dividers and
                    // glyph-free decoration go down with the panel.
                    if (child.GetComponent<InventoryElement>() == null) continue;
                    child.SetParent(host, false);
                    child.gameObject.SetActive(true);
                }
                UnityEngine.Object.Destroy(_panel.gameObject);
            }
            catch (Exception ex) { Safety.Failed("GearPanel.Teardown", ex); }
            finally { SlotButton.Destroy(); Forget(); }
        }

        // Re-applied every frame: the game resets element positions whenever the window is
        // rebuilt, so placement has to be won back after the fact.
        public static void Apply(InventoryGui gui, InventoryGrid grid)
        {
            if (gui == null || grid == null) return;

            var player = Player.m_localPlayer;
            var inv = player?.GetInventory();
            if (inv == null) return;

            int visible = Geometry.VisibleRows(player);
            int width = inv.GetWidth();
            var elements = Access.GridElements(grid);
            if (elements == null) return;

            // The pool holds three rows more than are visible. Anything shorter than that is a
            // pool we did not expect, and seating by position in it would be guesswork.
            int pool = (visible + 3) * width;
            // For example, 4 visible rows of width 8 need at least (4 + 3) * 8 = 56 elements.
            if (elements.Count < pool) return;

            if (!_openInitialised)
            {
                // A missing setting counts as open.
                _open = ByrdingPlugin.OpenOnInventory == null || ByrdingPlugin.OpenOnInventory.Value;
                _openInitialised = true;
            }

            float pitch = grid.m_elementSpace;
            // A zero or negative element spacing would collapse the whole layout, so 70 is used
            // instead.
            if (pitch <= 0f) pitch = 70f;

            // Builds the panel on first use, otherwise only repositions it.
            EnsurePanel(gui, pitch);
            if (_panel == null) return;

            // Shrink the grid to the rows that are still shown.
            if (grid.m_gridRoot != null)
                grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, visible * pitch);

            _panel.gameObject.SetActive(_open);
            if (!_open) _panel.anchoredPosition = new Vector2(-30000f, 0f);

            // Eighteen is the total of the Layout groups (6 + 6 + 3 + 3); a cell number is also
            // the Layout slot number.
            for (int cell = 0; cell < 18; cell++)
            {
                var pos = Geometry.SlotPos(cell, visible, width);
                // The pool is row-major, so cell (x, y) is element y * width + x.
                var element = elements[pos.y * width + pos.x];
                if (element == null) continue;

                PlaceCell(element, cell, pitch);
                // Emptiness is read from the inventory at the same grid position the element came
                // from.
                UpdateGlyph(element, Slots.All[cell].Glyph, empty: inv.GetItemAt(pos.x, pos.y) == null, pitch);
            }

            HideSpares(elements, visible, width);
        }

        // The elements of the extra rows that the panel does not seat are hidden.
        private static void HideSpares(List<InventoryElement> elements, int visible, int width)
        {
            int first = visible * width;
            int end = (visible + 3) * width;
            for (int i = first; i < end && i < elements.Count; i++)
            {
                // The first eighteen elements past the visible rows are treated as the seated ones
                // and left alone; only the rest of the three extra rows are hidden.
                if (i - first < 18) continue;
                var element = elements[i];
                if (element != null && element.gameObject.activeSelf) element.gameObject.SetActive(false);
            }
        }

        // ---------------------------------------------------------------- geometry

        private static int RowsIn(Group group) { return (group.Slots.Length + Columns - 1) / Columns; }

        // Everything is expressed against the pitch, so the whole panel scales with the
        // game's own element size.
        private static float PadOf(float pitch) { return pitch * 0.46f; }
        /// <summary>
        /// At a pitch of 70 these give a pad of 32.2, a caption band of 21 and a group gap of 18.2.
        /// </summary>
        private static float CaptionOf(float pitch) { return pitch * 0.30f; }
        private static float GroupGapOf(float pitch) { return pitch * 0.26f; }

        /// <summary>
        /// At a pitch of 70: 2 * 32.2 + 3 * 70 = 274.4.
        /// </summary>
        private static float PanelWidth(float pitch) { return 2f * PadOf(pitch) + Columns * pitch; }

        /// <summary>
        /// Pads top and bottom, one caption and the rows per group, and a gap between groups only.
        /// At a pitch of 70: 64.4 + 84 + 6 * 70 + 3 * 18.2 = 623.
        /// </summary>
        private static float PanelHeight(float pitch)
        {
            float h = 2f * PadOf(pitch);
            for (int g = 0; g < Layout.Length; g++)
            {
                if (g > 0) h += GroupGapOf(pitch);
                h += CaptionOf(pitch) + RowsIn(Layout[g]) * pitch;
            }
            return h;
        }

        // The top edge of group g, measured down from the panel's own top edge.
        private static float GroupTop(int g, float pitch)
        {
            float y = PadOf(pitch);
            // At a pitch of 70, group 2 (Ammo) starts at 32.2 + 2 * (21 + 140 + 18.2) = 390.6.
            for (int i = 0; i < g; i++)
                y += CaptionOf(pitch) + RowsIn(Layout[i]) * pitch + GroupGapOf(pitch);
            return y;
        }

        // Where a cell's centre sits, as a position from the panel's top-left.
        private static bool CellCentre(int index, float pitch, out Vector2 centre)
        {
            for (int g = 0; g < Layout.Length; g++)
            {
                // A slot number that appears in no group returns false, and PlaceCell then leaves
                // that element where it is.
                int which = Array.IndexOf(Layout[g].Slots, index);
                if (which < 0) continue;

                int column = which % Columns;
                int row = which / Columns;
                float x = PadOf(pitch) + (column + 0.5f) * pitch;
                float y = GroupTop(g, pitch) + CaptionOf(pitch) + (row + 0.5f) * pitch;
                // Y is negated because UI positions grow upwards while this layout is measured
                // downwards. Slot 10 at a pitch of 70 is column 1, row 0 of Weapons: (137.2,
                // -267.4).
                centre = new Vector2(x, -y);
                return true;
            }
            centre = Vector2.zero;
            return false;
        }

        // ---------------------------------------------------------------- placement

        // Pin one element onto its cell.
        private static void PlaceCell(InventoryElement element, int index, float pitch)
        {
            if (!CellCentre(index, pitch, out Vector2 centre)) return;

            var rt = element.GetElementRectTransform();
            // Falls back to the element's own transform when the game gives no dedicated rect.
            if (rt == null) rt = element.transform as RectTransform;
            if (rt == null) return;

            if (!element.gameObject.activeSelf) element.gameObject.SetActive(true);

            // Reparented only when needed; worldPositionStays is false, so the old local offsets
            // do not carry over.
            if (rt.parent != _panel) rt.SetParent(_panel, false);

            // Anchored to the panel's TOP-LEFT rather than its centre, so the cell's position
            // is measured right and down from that corner.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = centre;
            // Scale is reset in case the element arrives carrying the grid's.
            rt.localScale = Vector3.one;

            UpdateBinding(element, index);
        }

        // The window's own quick-slot badge, kept true to the slot's quick index, or hidden
        // when the slot has none.
        private static void UpdateBinding(InventoryElement element, int index)
        {
            try
            {
                var binding = element.transform.Find("binding");
                if (binding == null) return;
                var text = binding.GetComponent<TMP_Text>();
                if (text == null) return;

                int num = Slots.Get(index)?.QuickIndex ?? -1;
                // A negative quick index, or a slot number Slots does not know, hides the badge.
                if (num < 0) { if (text.enabled) text.enabled = false; return; }

                // Quick indexes are zero-based and shown one-based: index 0 reads "1".
                string label = (num + 1).ToString();
                if (!text.enabled) text.enabled = true;
                // Assigned only when different, since this runs every frame.
                if (text.text != label) text.text = label;
            }
            catch (Exception ex) { Safety.Failed("GearPanel.UpdateBinding", ex); }
        }

        // ---------------------------------------------------------------- our own layer

        // Our decoration, built once under the player panel and reused until the window is
        // rebuilt. Everything here is tagged with our own name so it can be found again.
        private static void EnsurePanel(InventoryGui gui, float pitch)
        {
            try
            {
                if (_panel != null) { PositionPanel(gui, pitch); return; }

                var host = gui.m_player;
                if (host == null) return;

                // Look first, so an existing panel is reused rather than stacked.
                var existing = host.Find(PanelName);
                // A panel left from an earlier pass is adopted, and its decoration is built again
                // below.
                if (existing != null) _panel = existing as RectTransform;
                else
                {
                    var go = new GameObject(PanelName, typeof(RectTransform));
                    _panel = go.GetComponent<RectTransform>();
                    _panel.SetParent(host, false);
                }
                _panel.localScale = Vector3.one;

                BuildBackdrop(gui);

                _captions = new TMP_Text[Layout.Length];
                // One divider fewer than groups, sitting between each pair.
                _dividers = new RectTransform[Layout.Length - 1];
                for (int g = 0; g < Layout.Length; g++)
                {
                    _captions[g] = BuildCaption(gui, "ByrdingCaption" + Layout[g].Caption, Layout[g].Caption);
                    if (g > 0) _dividers[g - 1] = BuildDivider();
                }

                PositionPanel(gui, pitch);
            }
            catch (Exception ex)
            {
                Safety.Failed("GearPanel.EnsurePanel", ex);
                // With _panel cleared, Apply stops this frame and the build is tried again next
                // frame.
                _panel = null;
            }
        }

        // Sit the panel to the right of the player panel, top edge level with its top.
        private static void PositionPanel(InventoryGui gui, float pitch)
        {
            float w = PanelWidth(pitch), h = PanelHeight(pitch);
            _panel.sizeDelta = new Vector2(w, h);

            float gap = pitch * 0.30f;
            float offX = ByrdingPlugin.PanelOffsetX != null ? ByrdingPlugin.PanelOffsetX.Value : 0f;
            float offY = ByrdingPlugin.PanelOffsetY != null ? ByrdingPlugin.PanelOffsetY.Value : 0f;

            // Placed by where the armor and weight readouts are, so the panel clears them,
            // found from the layout the game already built.
            var r = gui.m_player.rect;
            // All edges here are in the player panel's own local space, so they can be compared
            // directly.
            float left = r.xMax;
            // The furthest right of the player panel and the two readout rows wins.
            left = Mathf.Max(left, RightEdgeIn(gui.m_player, RowOf(gui.m_armor)));
            left = Mathf.Max(left, RightEdgeIn(gui.m_player, RowOf(gui.m_weight)));

            // Never race off into the middle of the screen.
            left = Mathf.Min(left, r.xMax + pitch * 2f);

            _panel.anchorMin = new Vector2(0.5f, 0.5f);
            _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0f, 1f);       // left edge and top edge are what position it
            // The anchor sits at the parent's centre, so subtracting r.center turns a point in the
            // parent's local space into an anchored position. The panel's top-left corner lands at
            // that point.
            _panel.anchoredPosition = new Vector2(left + gap + offX, r.yMax + offY) - r.center;

            float pad = PadOf(pitch);
            float cap = CaptionOf(pitch);

            if (_backdrop != null)
            {
                var brt = _backdrop.rectTransform;
                // Stretched to fill the panel exactly.
                brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
                brt.offsetMin = Vector2.zero; brt.offsetMax = Vector2.zero;
            }

            for (int g = 0; g < Layout.Length; g++)
            {
                float top = GroupTop(g, pitch);

                if (_captions != null && g < _captions.Length)
                    PlaceCaption(_captions[g], pad, -top, w - pad * 2f, cap);

                if (g > 0 && _dividers != null && g - 1 < _dividers.Length && _dividers[g - 1] != null)
                {
                    var dv = _dividers[g - 1];
                    dv.anchorMin = new Vector2(0f, 1f);
                    dv.anchorMax = new Vector2(0f, 1f);
                    dv.pivot = new Vector2(0f, 1f);
                    dv.sizeDelta = new Vector2(w - pad * 2f, 1f);
                    // Centred in the gap above its group.
                    dv.anchoredPosition = new Vector2(pad, -(top - GroupGapOf(pitch) * 0.5f));
                }
            }
        }

        // The container around a readout the game has already placed, or the readout itself
        // when it has none.
        private static RectTransform RowOf(TMP_Text readout)
        {
            if (readout == null) return null;
            // Falls back to the readout itself when its parent is not a RectTransform.
            return readout.transform.parent as RectTransform ?? readout.rectTransform;
        }

        // How far one rect's right edge reaches, measured along another rect's own x axis.
        private static float RightEdgeIn(RectTransform basis, RectTransform other)
        {
            // Negative infinity never wins the Mathf.Max it feeds.
            if (basis == null || other == null) return float.NegativeInfinity;
            var corners = new Vector3[4];
            // All four corners are tested, so a rotated or scaled rect still reports its true
            // furthest right point.
            other.GetWorldCorners(corners);
            float best = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                float x = basis.InverseTransformPoint(corners[i]).x;
                if (x > best) best = x;
            }
            return best;
        }

        private static void PlaceCaption(TMP_Text text, float x, float y, float w, float h)
        {
            if (text == null) return;
            // The font is 82% of the caption band, clamped to 13..24: a 21 band gives about 17.2.
            text.fontSize = Mathf.Clamp(h * 0.82f, 13f, 24f);
            var rt = text.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, y);
        }

        // The panel's backdrop: a copy of the window's own background art where one can be
        // found, a plain translucent slate otherwise.
        private static void BuildBackdrop(InventoryGui gui)
        {
            var bd = new GameObject("ByrdingBackdrop", typeof(RectTransform), typeof(Image));
            bd.transform.SetParent(_panel, false);
            // The first sibling is drawn first, so it ends up underneath everything else.
            bd.transform.SetAsFirstSibling();                       // behind every rule and caption

            _backdrop = bd.GetComponent<Image>();
            _backdrop.raycastTarget = false;

            var src = FindWindowBackground(gui);
            if (src != null)
            {
                _backdrop.sprite = src.sprite;
                _backdrop.type = src.type;
                _backdrop.color = src.color;
                _backdrop.material = src.material;
                _backdrop.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
                // The centre is always filled, even where the source image left it empty.
                _backdrop.fillCenter = true;
            }
            else
            {
                _backdrop.color = new Color(Theme.Stone.r, Theme.Stone.g, Theme.Stone.b, 0.92f);
                Safety.Warn("GearPanel.backdrop",
                    "could not find the inventory window's background image, so the gear panel is using a plain one. Everything still works; it just looks less native.");
            }
        }

        // Choose the window's own background, searching the container first and then the
        // player panel. The first pick and all candidates are logged once.
        private static Image FindWindowBackground(InventoryGui gui)
        {
            var image = Search(gui.m_container) ?? Search(gui.m_player);

            // Never reset by Forget, so this is logged once per session and not on every rebuild.
            if (!_reportedBackdrop)
            {
                _reportedBackdrop = true;
                ByrdingPlugin.Log?.LogInfo("Byrding: gear panel background = " + (image != null
                    ? Describe(image)
                    : "NONE FOUND, using a plain slate panel"));
                LogCandidates(gui);
            }
            return image;
        }

        // The most plausible background under one container: large, visible, not strongly
        // coloured, with sliced images and background-like names preferred.
        private static Image Search(RectTransform root)
        {
            if (root == null) return null;

            Image best = null;
            float bestScore = 0f;
            foreach (var image in root.GetComponentsInChildren<Image>(true))
            {
                if (image == null || image.sprite == null) continue;
                // A backdrop already copied into the panel is never taken as its own source.
                if (_panel != null && (ReferenceEquals(image.transform, _panel) || image.transform.IsChildOf(_panel))) continue;

                var r = image.rectTransform.rect;
                float area = r.width * r.height;
                // 20000 is about a 141 by 141 square.
                if (area < 20000f) continue;                        // icons, dots, small ornaments

                if (image.color.a < 0.3f)                   continue;
                if (Saturation(image.color) > 0.35f)        continue;

                float s = area;
                // Sliced and suitably named images outweigh raw size: a match on both is 32 times
                // the area. On a tie the first image found is kept.
                if (image.type == Image.Type.Sliced) s *= 4f;
                if (NameLooksLikeBackground(image.name)) s *= 8f;

                if (s > bestScore)
                {
                    bestScore = s;
                    best = image;
                }
            }
            return best;
        }

        private static string Describe(Image image)
        {
            var rr = image.rectTransform.rect;
            return "'" + image.name + "' sprite='" + (image.sprite != null ? image.sprite.name : "none") + "' type=" + image.type +
                   " size=" + Mathf.RoundToInt(rr.width) + "x" + Mathf.RoundToInt(rr.height) +
                   " colour=" + ColorUtility.ToHtmlStringRGBA(image.color);
        }

        // Every large image the two trees hold, for diagnosing the background pick.
        private static void LogCandidates(InventoryGui gui)
        {
            try
            {
                var sb = new System.Text.StringBuilder("Byrding: background candidates\n");
                foreach (var root in new[] { gui.m_container, gui.m_player })
                {
                    if (root == null) continue;
                    sb.Append("  under ").Append(root.name).Append(":\n");
                    foreach (var img in root.GetComponentsInChildren<Image>(true))
                    {
                        if (img == null || img.sprite == null) continue;
                        var rr = img.rectTransform.rect;
                        if (rr.width * rr.height < 20000f) continue;
                        sb.Append("    ").Append(Describe(img)).Append('\n');
                    }
                }
                ByrdingPlugin.Log?.LogInfo(sb.ToString());
            }
            catch (Exception ex) { Safety.Failed("GearPanel.LogCandidates", ex); }
        }

        // A strongly coloured image is not taken for a window frame.
        private static float Saturation(Color c)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // Black counts as unsaturated. For example, (1, 0.5, 0.5) gives 0.5 and is rejected
            // above 0.35.
            return max <= 0f ? 0f : (max - min) / max;
        }

        private static bool NameLooksLikeBackground(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            return n.Contains("bkg") || n.Contains("background") || n.Contains("frame") ||
                   n.Contains("panel") || n.Contains("border");
        }

        private static RectTransform BuildDivider()
        {
            var go = new GameObject("ByrdingDivider", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_panel, false);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.color = new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.28f);
            return go.GetComponent<RectTransform>();
        }

        // A caption cloned from the game's own container or player name label, so it uses the
        // game's font. A failure here costs the caption and nothing else.
        private static TMP_Text BuildCaption(InventoryGui gui, string name, string label)
        {
            try
            {
                var template = gui.m_containerName != null ? gui.m_containerName : gui.m_playerName;
                if (template == null) return null;

                var go = UnityEngine.Object.Instantiate(template.gameObject, _panel);
                go.name = name;
                go.SetActive(true);

                // Inherited layout has to go, or it fights our own placement.
                foreach (var le in go.GetComponents<LayoutElement>()) UnityEngine.Object.Destroy(le);
                // GetComponentsInChildren includes the object itself, hence the check. Destroy is
                // deferred to the end of the frame.
                foreach (var child in go.GetComponentsInChildren<Transform>(true))
                    if (child != go.transform) UnityEngine.Object.Destroy(child.gameObject);

                var text = go.GetComponent<TMP_Text>();
                if (text == null) return null;
                text.text = label;
                text.alignment = TextAlignmentOptions.Left;
                text.enableAutoSizing = false;
                // Never below 11 points.
                text.fontSize = Mathf.Max(11f, text.fontSize * 0.78f);
                text.color = new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.95f);
                text.raycastTarget = false;
                return text;
            }
            catch (Exception ex)
            {
                Safety.Failed("GearPanel.BuildCaption(" + label + ")", ex);
                return null;
            }
        }

        // Our silhouette drawn over an empty cell, and turned back off the moment there is an
        // item in it. Drawn as our own Image, so the game's icon is never touched.
        private static void UpdateGlyph(InventoryElement element, SlotGlyph glyph, bool empty, float pitch)
        {
            try
            {
                // Silhouettes are on by default, also before the setting exists.
                bool want = empty && (ByrdingPlugin.ShowSilhouettes == null || ByrdingPlugin.ShowSilhouettes.Value);

                var existing = element.transform.Find(GlyphName);
                if (!want)
                {
                    if (existing != null && existing.gameObject.activeSelf) existing.gameObject.SetActive(false);
                    return;
                }

                Image img;
                if (existing == null)
                {
                    var go = new GameObject(GlyphName, typeof(RectTransform), typeof(Image));
                    go.transform.SetParent(element.transform, false);
                    img = go.GetComponent<Image>();
                    img.raycastTarget = false;
                    img.preserveAspect = true;

                    var grt = go.GetComponent<RectTransform>();
                    grt.anchorMin = new Vector2(0.5f, 0.5f);
                    grt.anchorMax = new Vector2(0.5f, 0.5f);
                    grt.anchoredPosition = Vector2.zero;
                    grt.sizeDelta = new Vector2(pitch * 0.58f, pitch * 0.58f);

                    // Placed at the icon's position among the element's children.
                    if (element.m_icon != null) grt.SetSiblingIndex(element.m_icon.transform.GetSiblingIndex());
                }
                else
                {
                    img = existing.GetComponent<Image>();
                    if (img == null) return;
                    if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
                }

                var sprite = SlotSprites.For(glyph);
                // Assigned only when it changes, since this runs every frame.
                if (img.sprite != sprite) img.sprite = sprite;
            }
            catch (Exception ex) { Safety.Failed("GearPanel.UpdateGlyph", ex); }
        }
    }
}
