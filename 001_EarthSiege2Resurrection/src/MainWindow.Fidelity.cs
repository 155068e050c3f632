/*
 * Draws the save/restore screen, outlined buttons, the save statistics box and wrapped notice text
 * on WPF canvases, and moves keyboard focus among the highlightable hits. FidelityButton asks
 * FidelityOutlineRect for a frame rectangle, then adds a black fill, the label and a
 * FidelityFrame, and stores a FidelityVisual in the hit element's Tag. FidelityPaint and
 * FidelityFocus use that Tag later to recolour the button. DrawFidelitySaves lays out ten slot
 * rows and then calls DrawFidelityStatistics for the selected slot. DrawNoticeBody wraps text with
 * NoticeWrap and measures each line's ink with NoticeInk. It then either centres the text or puts
 * it in a ScrollViewer that NoticeScrollBy moves in whole-row steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EarthSiege2.Resurrection
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// Looks up the string-table entry keyed by the decimal index under the layout's "strings"
        /// map, passing "" as the fallback.
        /// </summary>
        private string FidelityString(int index)
        {
            return Str(Map(_layout, "strings"), index.ToString(), "");
        }

        private string FidelityValue(Dictionary<string, object> value, string key)
        {
            object raw;
            // A null dictionary, a missing key or a null value all show as "--". Invariant culture
            // keeps a value such as 1.5 from taking a locale-specific decimal comma.
            if (value == null || !value.TryGetValue(key, out raw) || raw == null)
            {
                return "--";
            }
            return Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture);
        }

        private string FidelityLabel(Dictionary<string, object> value, string key)
        {
            object raw;
            if (value == null || !value.TryGetValue(key, out raw) || raw == null)
            {
                return "--";
            }
            // Uses the same "--" fallback as FidelityValue, but the stored value is an index into
            // the string table, so a raw 12 shows FidelityString(12). Convert.ToInt32 throws on a
            // value that is not numeric.
            return FidelityString(Convert.ToInt32(raw));
        }

        private Image FidelityText(string text, Rect rect, int colour = 41, bool centered = false, Canvas target = null)
        {
            Image image = DrawText(text, rect, "FONT2", colour, centered, target);
            double x = Canvas.GetLeft(image), y = Canvas.GetTop(image);
            // Clips the drawn image to the requested rect. The clip origin is the rect's offset
            // from where the image was placed, floored at 0, and its size is capped by both the
            // rect and the image, so text wider than the cell is cut off instead of spilling over.
            image.Clip = new System.Windows.Media.RectangleGeometry(new Rect(Math.Max(0, rect.X - x), Math.Max(0, rect.Y - y), Math.Min(rect.Width, image.Width), Math.Min(rect.Height, image.Height)));
            return image;
        }

        /// <summary>
        /// Returns the rectangle a button frame should use, or null for no frame. An explicit
        /// target, or the main-menu, save or registration screen, frames the given rect as it is.
        /// The briefing screen frames only its four fixed tab rects. Any other screen frames a
        /// button only when its layout has a matching in-bounds row.
        /// </summary>
        private Rect? FidelityOutlineRect(Rect rect, Canvas target)
        {
            if (target != null || _screen == "main-menu" || _screen == "save" || _screen == "registration")
            {
                return rect;
            }
            // The briefing tab rects are matched by exact Rect equality.
            if (_screen == "briefing" && new[] { new Rect(21, 449, 137, 20), new Rect(164, 449, 137, 20), new Rect(308, 449, 137, 20), new Rect(497, 449, 122, 20) }.Contains(rect))
            {
                return rect;
            }
            // The training screen reads its layout rows from the "practice" entry.
            foreach (Dictionary<string, object> component in Rows(Map(Map(_layout, "screens"), _screen == "training" ? "practice" : _screen), "rows"))
            {
                // Only rows with this constructor value and a true inBounds flag are candidates.
                if (Str(component, "constructor", "") != "0x409a54" || !Flag(component, "inBounds", false))
                {
                    continue;
                }
                Rect text = RectOf(component["absoluteRect"]);
                // On the armory screen, rows under this parent global are shifted down 43 pixels
                // before the comparison.
                if (_screen == "armory" && Str(component, "parentGlobal", "") == "0x48d9f0")
                {
                    text.Offset(0, 43);
                }
                // A row matches when its top-left corner equals the requested rect and it is at
                // most one pixel wider and taller. The layout rect is returned, so a requested
                // 99x16 button can be framed at 100x17.
                if (text.X == rect.X && text.Y == rect.Y && text.Width >= rect.Width && text.Width - rect.Width <= 1 && text.Height >= rect.Height && text.Height - rect.Height <= 1)
                {
                    return text;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a labelled hit area. When an outline exists, it also adds a black fill, a frame
        /// and hover/press state. muted gives the label and frame colour 38 even when an action is
        /// present.
        /// </summary>
        private void FidelityButton(string text, Rect rect, Action action, string tooltip, string font, Canvas target, bool muted = false)
        {
            Rect? outline = FidelityOutlineRect(rect, target);
            if (outline.HasValue)
            {
                // The fill is inset one pixel on each side so the frame added later stays visible
                // around it. It is added before the label so the label draws on top.
                var fill = new Border { Width = outline.Value.Width - 2, Height = outline.Value.Height - 2, Background = Brushes.Black, IsHitTestVisible = false };
                Canvas.SetLeft(fill, rect.X + 1); Canvas.SetTop(fill, rect.Y + 1); (target ?? _canvas).Children.Add(fill);
            }
            Image label = DrawText(text, rect, font, action != null && !muted ? 41 : 38, true, target);
            NativeHit hit = Hit(text, rect, action, tooltip, target, "GM_69.WAV");
            // Without an outline, no FidelityVisual is attached, so FidelityFocus falls back to a
            // border on the hit element.
            if (!outline.HasValue)
            {
                return;
            }
            FidelityFrame frame = new FidelityFrame { Width = outline.Value.Width, Height = outline.Value.Height, IsHitTestVisible = false };
            System.Windows.Media.RenderOptions.SetEdgeMode(frame, System.Windows.Media.EdgeMode.Aliased);
            Canvas.SetLeft(frame, rect.X); Canvas.SetTop(frame, rect.Y);
            (target ?? _canvas).Children.Add(frame);
            // brief marks the briefing tab whose X matches the current mission pane (21 for
            // briefing, 164 for objectives, otherwise 308). That tab gets base colour 33 instead
            // of 34.
            bool brief = _screen == "briefing" && rect.Y == 449 && rect.X == (_missionPane == "briefing" ? 21 : _missionPane == "objectives" ? 164 : 308);
            FidelityVisual visual = new FidelityVisual { Frame = frame, Text = label, TextY = Canvas.GetTop(label), Enabled = action != null, BaseColour = action == null || muted ? 38 : brief ? 33 : 34 };
            // Storing the visual in the hit element's Tag is how FidelityFocus finds it again.
            hit.Element.Tag = visual; FidelityPaint(visual);
            hit.Element.MouseEnter += (s, e) => { visual.Hover = true; FidelityPaint(visual); };
            hit.Element.MouseLeave += (s, e) => { visual.Hover = false; visual.Pressed = false; FidelityPaint(visual); };
            // Pressing a disabled button leaves Pressed false, so its label does not move. Leaving
            // the element also clears Pressed, so dragging off the button does not leave the label
            // shifted.
            hit.Element.PreviewMouseLeftButtonDown += (s, e) => { visual.Pressed = visual.Enabled; FidelityPaint(visual); };
            hit.Element.PreviewMouseLeftButtonUp += (s, e) => { visual.Pressed = false; FidelityPaint(visual); };
        }

        private void FidelityPaint(FidelityVisual visual)
        {
            // Focus switches the frame to colour 33 only on enabled buttons. A pressed label is
            // drawn 2 pixels below its recorded TextY.
            visual.Frame.Ink = new SolidColorBrush(Palette(visual.Focused && visual.Enabled ? 33 : visual.BaseColour));
            visual.Frame.InvalidateVisual();
            Canvas.SetTop(visual.Text, visual.TextY + (visual.Pressed ? 2 : 0));
        }

        private void FidelityFocus(NativeHit hit, bool focused)
        {
            // Outlined buttons from FidelityButton repaint through their visual. Any other hit
            // gets a 1-pixel light grey border while focused.
            FidelityVisual visual = hit.Element.Tag as FidelityVisual;
            if (visual != null)
            {
                visual.Focused = focused; FidelityPaint(visual);
            }
            else
            {
                hit.Element.BorderBrush = focused ? Brushes.LightGray : null;
                hit.Element.BorderThickness = new Thickness(focused ? 1 : 0);
            }
        }

        private bool FidelityKey(Key key)
        {
            // Reads the live Shift modifier so that Shift+Tab moves backward.
            return FidelityKey(key, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        }

        /// <summary>
        /// Handles Tab, Return and the arrow keys for pad-style navigation. It returns true only
        /// when it consumes the key.
        /// </summary>
        private bool FidelityKey(Key key, bool shift)
        {
            // A running or preparing session, native preparation, closing, a loading notice, a
            // video layer, a cinematic event or a chapter sequence turns keyboard navigation off.
            if (_sessionActive || _sessionPreparing || _nativePreparing || _closing || _noticeIsLoading || _videoLayer != null || _cinematicEventActive || _chapterSequenceActive)
            {
                return false;
            }
            // Only hits with an action, an enabled element and a parent that is the open notice
            // (or the canvas when no notice is shown) can be highlighted, so controls behind a
            // notice are skipped.
            var enabled = _padHits.Where(delegate(NativeHit h)
            {
                return h.Action != null && h.Element.IsEnabled && ReferenceEquals(h.Element.Parent, _notice ?? _canvas);
            }).ToList();
            if (enabled.Count == 0)
            {
                return false;
            }
            if (key == Key.Tab)
            {
                // With nothing highlighted, Tab starts at index 0 (-1 + 1) and Shift+Tab at the
                // last item. With 3 hits, Shift+Tab gives (0 - 1 + 3) % 3 = 2.
                int current = _padHit == null ? -1 : enabled.IndexOf(_padHit);
                if (current < 0)
                {
                    current = shift ? 0 : -1;
                }
                int step = shift ? -1 : 1;
                PadHighlight(enabled[(current + step + enabled.Count) % enabled.Count]);
                return true;
            }
            // Return activates only a highlighted hit that is still eligible. The hit is copied to
            // a local before PadRelease, and the click sound plays before the action runs.
            if (key == Key.Return && _padHit != null && enabled.Contains(_padHit))
            {
                var hit = _padHit;
                PadRelease();
                PlayEffect("GM_69.WAV");
                hit.Action();
                return true;
            }
            // On these screens only Tab and Return are handled; arrow keys return false.
            if (_screen == "save" || _screen == "registration" || _screen == "armory")
            {
                return false;
            }
            // Each arrow key becomes a one-bit button mask: Up 1, Down 2, Left 4, Right 8. Any
            // other key gives 0 and is not consumed.
            ushort direction = (ushort)(key == Key.Down ? 2 : key == Key.Up ? 1 : key == Key.Right ? 8 : key == Key.Left ? 4 : 0);
            if (direction == 0)
            {
                return false;
            }
            // The neutral flag and the previous mask are forced to true and 0 for the synthetic
            // sample. Both are restored afterwards, so the real controller state is left as it
            // was.
            bool neutral = _padNeutral;
            ushort previous = _padPrevious;
            _padNeutral = true; _padPrevious = 0;
            PadSample(new XInputState { Buttons = direction });
            _padNeutral = neutral; _padPrevious = previous;
            return true;
        }

        private void DrawFidelityStatistics(Dictionary<string, object> stats)
        {
            // Draws the statistics box at origin (258, 331). A null stats map still draws every
            // caption, with blank values.
            int x = 258, y = 331;
            Action<int, int, int, int, int, string, bool> cell = delegate(int left, int top, int right, int bottom, int colour, string text, bool center)
            {
                // cell takes inclusive left/top/right/bottom offsets, so the width is right - left
                // + 1. For example, (14, 6, 54, 18) becomes a 41x13 rect at (272, 337).
                Rect rect = new Rect(x + left, y + top, right - left + 1, bottom - top + 1);
                // Non-centred colour-26 captions are right-aligned. The rect is narrowed to the
                // text's pixel width, capped at the cell width, and moved flush to the cell's
                // right edge.
                if (colour == 26 && !center)
                {
                    double wide = Math.Min(rect.Width, TextImage(text, "FONT2", 41).PixelWidth);
                    rect = new Rect(rect.Right - wide, rect.Y, wide, rect.Height);
                }
                FidelityText(text, rect, colour, center, null);
            };
            cell(14, 6, 54, 18, 26, FidelityString(36), false);
            cell(59, 6, 216, 18, 41, stats == null ? "" : FidelityValue(stats, "name"), false);
            cell(14, 18, 54, 30, 26, FidelityString(37), false);
            cell(59, 18, 113, 30, 41, stats == null ? "" : FidelityLabel(stats, "skillString"), false);
            cell(118, 18, 154, 30, 26, FidelityString(38), false);
            cell(159, 18, 229, 30, 41, stats == null ? "" : FidelityLabel(stats, "rankString"), false);
            cell(90, 36, 142, 48, 26, FidelityString(42), true);
            cell(145, 36, 197, 48, 26, FidelityString(43), true);
            // The three rows read <prefix>Current and <prefix>Total, with captions from string
            // indices 39 to 41. Rows are 12 pixels apart, starting at offset 48.
            string[] prefix = { "herc", "flyer", "base" };
            for (int row = 0; row < 3; row++)
            {
                int rowTop = 48 + row * 12;
                cell(14, rowTop, 84, rowTop + 12, 26, FidelityString(39 + row), false);
                cell(90, rowTop, 142, rowTop + 12, 41, stats == null ? "" : FidelityValue(stats, prefix[row] + "Current"), true);
                cell(145, rowTop, 197, rowTop + 12, 41, stats == null ? "" : FidelityValue(stats, prefix[row] + "Total"), true);
            }
            cell(14, 90, 84, 102, 26, FidelityString(44), false);
            // The salvage cell shows the salvageTons value followed by string 47.
            cell(90, 90, 197, 102, 41, stats == null ? "" : FidelityValue(stats, "salvageTons") + " " + FidelityString(47), false);
            cell(14, 102, 84, 114, 26, FidelityString(46), false);
            cell(90, 102, 197, 114, 41, stats == null ? "" : FidelityLabel(stats, "sectorString"), false);
            cell(14, 114, 84, 126, 26, FidelityString(45), false);
            cell(90, 114, 197, 126, 41, stats == null ? "" : FidelityValue(stats, "mission"), false);
        }

        /// <summary>
        /// Rebuilds the whole save screen: ten slot rows, CANCEL/ACCEPT, the statistics box for the
        /// selected slot, the SAVE/RESTORE mode buttons and EXIT.
        /// </summary>
        private void DrawFidelitySaves()
        {
            ResetScreen("save", "bay-84.png");
            NativePanel(new Rect(142, 127, 357, 342), "SAVED GAMES", true);
            NativeOutline(new Rect(151, 155, 339, 171), 21);
            Dictionary<string, object>[] slots = Rows(_savedOverview, "nativeSaveSlots").ToArray();
            // The proposed name is recomputed only when the selected slot changes, so the current
            // _saveName is kept across redraws of the same slot.
            if (_saveNameSlot != _saveSlot)
            {
                // Slots are matched on the raw all_slot_num, which is 1-based, while _saveSlot is
                // 0-based.
                var selected = slots.FirstOrDefault(item => Flag(item, "available", false) && Convert.ToInt32(Map(item, "raw")["all_slot_num"]) == _saveSlot + 1);
                _saveName = ProposedSaveName(selected);
                _saveNameSlot = _saveSlot;
            }
            for (int i = 0; i < 10; i++)
            {
                // index copies i because a for-loop variable is shared by every closure. The copy
                // lets each row's click delegate select its own slot.
                int index = i;
                var slot = slots.FirstOrDefault(item => Convert.ToInt32(Map(item, "raw")["all_slot_num"]) == index + 1);
                Rect row = new Rect(160, 176 + index * 12, 320, 12);
                if (_saveSlot == index)
                {
                    NativeOutline(row, 33);
                }
                // A missing or unavailable slot shows EMPTY. In save mode, the selected row shows
                // the pending name instead.
                string display = slot != null && Flag(slot, "available", false) ? Str(slot, "description", "") : "EMPTY";
                if (index == _saveSlot && !_restoreSlot && _saveName != null)
                {
                    display = _saveName;
                }
                // Characters are dropped from the front until the text fits in 290 pixels, so the
                // end of a long name stays visible.
                while (display.Length > 0 && TextImage(display, "FONT2", 41).PixelWidth > 290)
                {
                    display = display.Substring(1);
                }
                FidelityText((index + 1).ToString().PadLeft(2) + ". " + display, row, slot != null && Flag(slot, "available", false) ? 41 : 38, false, null);
                Hit("Slot " + (index + 1).ToString(), row, delegate { SelectNativeSlot(index); }, null, null, "GM_69.WAV");
            }
            var selectedStatistics = slots.FirstOrDefault(item => Flag(item, "available", false) && Convert.ToInt32(Map(item, "raw")["all_slot_num"]) == _saveSlot + 1);
            TextButton("CANCEL", new Rect(218, 302, 99, 16), ExitNativeSaves, null, "FONT2");
            // ACCEPT needs an available selected slot. In restore mode CanRestoreNativeSlot must
            // also allow it. In save mode the mode must be campaign, Hangar() must be non-null and
            // the name must be non-empty.
            bool enabled = selectedStatistics != null && (_restoreSlot ? CanRestoreNativeSlot(selectedStatistics) : _activeMode == "campaign" && Hangar() != null && !string.IsNullOrEmpty(_saveName));
            TextButton("ACCEPT", new Rect(327, 302, 99, 16), enabled ? (Action)AcceptNativeSlot : null, null, "FONT2");
            NativeOutline(new Rect(258, 331, 232, 133), 21);
            DrawFidelityStatistics(selectedStatistics != null && Flag(selectedStatistics, "available", false) ? Map(selectedStatistics, "statistics") : null);
            // Each mode button is muted while its own mode is selected: SAVE when _restoreSlot is
            // false, RESTORE when it is true.
            FidelityButton("SAVE", new Rect(151, 356, 99, 16), () => SetNativeMode(false), null, "FONT2", null, !_restoreSlot);
            FidelityButton("RESTORE", new Rect(151, 378, 99, 16), () => SetNativeMode(true), null, "FONT2", null, _restoreSlot);
            TextButton("EXIT", new Rect(151, 400, 99, 16), ExitNativeSaves, null, "FONT2");
        }

        /// <summary>
        /// Returns the bounding box of pixels with non-zero alpha. It reads the bitmap as 4 bytes
        /// per pixel and tests the fourth byte. A fully transparent bitmap gives Rect.Empty.
        /// </summary>
        private Rect NoticeInk(System.Windows.Media.Imaging.BitmapSource src)
        {
            byte[] pixel = new byte[src.PixelWidth * src.PixelHeight * 4];
            src.CopyPixels(pixel, src.PixelWidth * 4, 0);
            // The bounds start inverted so the first ink pixel replaces them. right stays -1 when
            // no ink is found.
            int left = src.PixelWidth, right = -1, top = src.PixelHeight, bottom = -1;
            for (int y = 0; y < src.PixelHeight; y++)
            {
                for (int x = 0; x < src.PixelWidth; x++)
                {
                    if (pixel[(y * src.PixelWidth + x) * 4 + 3] == 0)
                    {
                        continue;
                    }
                    left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
            }
            return right >= left ? new Rect(left, top, right - left + 1, bottom - top + 1) : Rect.Empty;
        }

        /// <summary>
        /// Splits the text into paragraphs on any line-break style, then adds words greedily while
        /// the rendered width fits. Each paragraph, including an empty one, adds at least one line,
        /// so blank lines are preserved.
        /// </summary>
        private List<string> NoticeWrap(string text, int width)
        {
            var lines = new List<string>();
            foreach (string paragraph in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                string line = "";
                foreach (string token in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = line.Length == 0 ? token : line + " " + token;
                    if (TextImage(candidate, "FONT2", 41).PixelWidth <= width)
                    {
                        line = candidate;
                        continue;
                    }
                    // The current line is flushed before placing a word that overflowed it.
                    if (line.Length > 0)
                    {
                        lines.Add(line);
                        line = "";
                    }
                    // The overflowing word is added glyph by glyph to the fresh line. If the whole
                    // word fits, this just rebuilds it; otherwise it breaks mid-word and the tail
                    // stays as the current line for the next words. Because the check needs a
                    // non-empty line, a single glyph wider than width still gets its own line.
                    foreach (char glyph in token)
                    {
                        if (line.Length > 0 && TextImage(line + glyph, "FONT2", 41).PixelWidth > width)
                        {
                            lines.Add(line);
                            line = "";
                        }
                        line += glyph;
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        private void NoticeScrollBy(int rows)
        {
            if (_noticeScroll == null)
            {
                return;
            }
            // Scrolls by whole rows. The current offset is snapped to the nearest row, moved, then
            // clamped to 0..(lines - visible rows) * pitch. With pitch 13, 20 lines and 10 visible
            // rows, the maximum is 130; 3 rows down from offset 27 snaps to 26 and targets 65.
            double maximum = Math.Max(0, _noticeLines.Count - _noticeVisibleRows) * _noticePitch;
            double target = Math.Round(_noticeScroll.VerticalOffset / _noticePitch) * _noticePitch + rows * _noticePitch;
            _noticeScroll.ScrollToVerticalOffset(Math.Max(0, Math.Min(maximum, target)));
        }

        /// <summary>
        /// Wraps first to the full width. If the lines overflow the height, it rewraps 16 pixels
        /// narrower, leaving the column where the scroll arrows go, and uses a scrolling host.
        /// </summary>
        private void DrawNoticeBody(string text, Rect area)
        {
            _noticeScroll = null;
            // The row pitch is the font height from its metrics file plus one pixel. A missing
            // height gives pitch 1.
            int rowHeight = (int)Num(ReadMap(NativePath("FONT2-metrics.json")), "height", 0);
            _noticePitch = rowHeight + 1;
            var lines = NoticeWrap(text, (int)area.Width);
            // The gap after the last row is not counted, hence the - 1.
            bool overflow = lines.Count * _noticePitch - 1 > area.Height;
            int width = (int)area.Width - (overflow ? 16 : 0);
            if (overflow)
            {
                lines = NoticeWrap(text, width);
            }
            _noticeLines = lines.Select(delegate(string item) { return new NoticeLine { Text = item, Ink = NoticeInk(TextImage(item, "FONT2", 41)) }; }).ToList();
            // At least one row always counts as visible, even in a very short area.
            _noticeVisibleRows = Math.Max(1, (int)area.Height / _noticePitch);
            Canvas host = new Canvas { Width = width, Height = overflow ? lines.Count * _noticePitch : area.Height, ClipToBounds = true, Background = Brushes.Transparent };
            double originY = 0;
            // Without scrolling, the block is centred vertically on its actual ink. top and bottom
            // are the ink extremes across all lines, and originY shifts that span into the middle
            // of the area. If no line has ink, originY stays 0.
            if (!overflow)
            {
                double top = double.PositiveInfinity, bottom = double.NegativeInfinity;
                for (int i = 0; i < _noticeLines.Count; i++)
                {
                    if (!_noticeLines[i].Ink.IsEmpty)
                    {
                        top = Math.Min(top, i * _noticePitch + _noticeLines[i].Ink.Top);
                        bottom = Math.Max(bottom, i * _noticePitch + _noticeLines[i].Ink.Bottom);
                    }
                }
                if (!double.IsInfinity(top))
                {
                    originY = Math.Floor((area.Height - (bottom - top)) / 2) - top;
                }
            }
            for (int i = 0; i < _noticeLines.Count; i++)
            {
                NoticeLine item = _noticeLines[i];
                item.Image = DrawText(item.Text, new Rect(0, 0, width, rowHeight), "FONT2", 41, false, host);
                // Each line is centred horizontally on its ink bounds rather than its image width;
                // lines without ink sit at 0.
                Canvas.SetLeft(item.Image, item.Ink.IsEmpty ? 0 : Math.Floor((width - item.Ink.Width) / 2) - item.Ink.Left);
                Canvas.SetTop(item.Image, originY + i * _noticePitch);
            }
            if (!overflow)
            {
                Canvas.SetLeft(host, area.X); Canvas.SetTop(host, area.Y); _notice.Children.Add(host);
                return;
            }
            // The viewport shows only whole rows and is centred vertically in the area.
            // CanContentScroll false makes the offsets pixel-based, which matches NoticeScrollBy's
            // multiples of the pitch.
            _noticeScroll = new ScrollViewer { Width = width, Height = _noticeVisibleRows * _noticePitch, Content = host, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, CanContentScroll = false, Focusable = true, Background = Brushes.Transparent };
            Canvas.SetLeft(_noticeScroll, area.X); Canvas.SetTop(_noticeScroll, area.Y + Math.Floor((area.Height - _noticeScroll.Height) / 2));
            _notice.Children.Add(_noticeScroll);
            _noticeScroll.PreviewMouseWheel += delegate(object sender, MouseWheelEventArgs e)
            {
                // Wheel down (negative delta) scrolls three rows forward.
                NoticeScrollBy(e.Delta < 0 ? 3 : -3); e.Handled = true;
            };
            _noticeScroll.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Page keys move one row less than a page, so one line stays in view. End
                // overshoots by the line count and relies on the clamp in NoticeScrollBy.
                if (e.Key == Key.Down) { NoticeScrollBy(1); e.Handled = true; }
                else if (e.Key == Key.Up) { NoticeScrollBy(-1); e.Handled = true; }
                else if (e.Key == Key.Next) { NoticeScrollBy(_noticeVisibleRows - 1); e.Handled = true; }
                else if (e.Key == Key.Prior) { NoticeScrollBy(1 - _noticeVisibleRows); e.Handled = true; }
                else if (e.Key == Key.Home) { _noticeScroll.ScrollToTop(); e.Handled = true; }
                else if (e.Key == Key.End) { NoticeScrollBy(_noticeLines.Count); e.Handled = true; }
            };
            // Focus is taken once the viewer is loaded so the key handler receives keys. The null
            // check skips this when _noticeScroll has been cleared by then.
            _noticeScroll.Loaded += delegate(object sender, RoutedEventArgs e) { if (_noticeScroll != null) _noticeScroll.Focus(); };
            TextButton("^", new Rect(area.Right - 12, area.Top, 12, 12), delegate { NoticeScrollBy(-1); }, null, "FONT2", _notice);
            TextButton("v", new Rect(area.Right - 12, area.Bottom - 12, 12, 12), delegate { NoticeScrollBy(1); }, null, "FONT2", _notice);
        }

        /// <summary>
        /// Shows one of two fixed controller help pages. It does nothing while a session,
        /// preparation or video layer is active.
        /// </summary>
        private void ShowXboxControls(int page = 0)
        {
            if (_sessionActive || _sessionPreparing || _nativePreparing || _videoLayer != null)
            {
                return;
            }
            // The previous screen is recorded only when entering from another screen, so switching
            // between the two pages keeps BACK returning to the original screen.
            if (_screen != "xbox-controls")
            {
                _beforeXboxHelp = _screen;
            }
            ResetScreen("xbox-controls", null);
            string heading = page == 0 ? "XBOX CONTROLS" : "HDD CONTROLS";
            NativePanel(new Rect(7, 12, 625, 412), heading, false);
            if (page == 0)
            {
                DrawParagraph(
"SHIELDS - ALL VEHICLES\n" +
"D-pad UP: forward shield.\n" +
"D-pad DOWN: rear shield.\n" +
"Shield adjustment is available in the cockpit. In HUD/HDD, up/down navigate.\n" +
"START: open Quit. Press again to cancel.\n\n" +
"QUIT: left stick moves the selection. A confirms.\n" +
"Forward cockpit: LB changes the chain. D-pad left/right selects a weapon.\n" +
"RB toggles group membership. The white frame marks the selected weapon.\n" +
"LB, LT or RT exits weapon selection and performs its usual action.\n" +
"RAZOR: left stick up/down sets throttle. Centre holds it. Right stick steers.\n" +
"RAZOR: LT acquires a target. RT fires.\n\n" +
"RAZOR L3: cut throttle. HERC R3: recentre aiming.\n" +
"Tap X for HUD. Hold X for HDD.\n" +
"HUD/HDD: navigate in all four directions.\n" +
"A confirms. B cancels.\n\n" +
"Controls stop when the window loses focus or the controller disconnects.\n" +
"Release the controls to re-enable input.", new Rect(20, 42, 598, 370));
            }
            else
            {
                DrawParagraph(
"OPEN: hold X.\n\n" +
"MAP: move the left stick in any direction to pan.\n" +
"Tap LB to zoom in. Press RB to zoom out. Hold RB to repeat.\n" +
"Hold LB for 1.5 seconds to switch between Command and Damage Detail.\n" +
"You can pan the map without selecting a wingman or command.\n\n" +
"WINGMAN: D-pad left/right moves the white selection outline.\n" +
"A confirms the wingman and lights its indicator.\n" +
"Moving the outline sends no command.\n\n" +
"COMMAND: use D-pad up/down, then press A to confirm.\n" +
"If asked for a point or target, use the right stick, then press A.\n" +
"B cancels the current choice. Press B again to return to the cockpit.\n\n" +
"START opens Quit. Press START again to cancel.\n" +
"In Quit, use the left stick to choose and A to confirm.\n\n" +
"HDD: the D-pad does not fire, steer or adjust shields.\n" +
"Release the controls after switching modes.", new Rect(20, 42, 598, 370));
            }
            TextButton("CURRENT", new Rect(12, 440, 176, 24), delegate { ShowXboxControls(0); }, null, "FONT2");
            TextButton("HDD CONTROLS", new Rect(205, 440, 230, 24), delegate { ShowXboxControls(1); }, null, "FONT2");
            TextButton("BACK", new Rect(458, 440, 170, 24), delegate { Navigate(_beforeXboxHelp); }, null, "FONT2");
        }
    }
}
