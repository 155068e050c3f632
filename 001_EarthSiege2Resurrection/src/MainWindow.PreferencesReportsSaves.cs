/*
 * Drives four screens of the main window: the preferences panel, the post-mission report, the
 * native mission briefing and the save/restore slot flow. Preferences edit the shared _settings
 * dictionary against a snapshot taken on entry, so Cancel can put the old values back. A mission
 * report is first bound and checked by BindMissionReport, and only a bound report is drawn by
 * TryDrawMissionReport, with its summary text in a scrolling layer. Slot changes run an external
 * worker and replace _savedOverview with its result, guarded by busy flags so only one preparation
 * runs at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace EarthSiege2.Resurrection {
    internal sealed partial class MainWindow : Window {
        private void ShowPreferences() {
            // The snapshot is taken only when none exists, so redraws after each click keep the
            // values from entry rather than the edited ones.
            if (_preferencesBefore == null) _preferencesBefore = new Dictionary<string, object>(_settings);
            DrawPreferences(null);
        }
        private void DrawPreferences(string focus) {
            ResetScreen("preferences", "preferences-panel-015.png");
            // Layout rows come from the layout map; rows.Single below throws if a box or label
            // does not match exactly one row.
            var rows = Rows(Map(Map(_layout, "screens"), "preferences"), "rows").ToArray();
            DrawText(FidelityString(259), new Rect(114, 152, 427, 19), "FONT2", 41, true);
            // Only rows whose constructor field equals this value are drawn as labels, and the
            // three listed child boxes are skipped.
            foreach (var row in rows.Where(r => Str(r, "constructor", "") == "0x40b278")) {
                string box = Str(row, "childGlobal", "");
                if (box == "0x48d2c8" || box == "0x48d2cc" || box == "0x48d2d8") continue;
                string text = Str(row, "text", "");
                // Captions that belong to a preference option use colour 39, other labels colour
                // 41.
                Rect r = RectOf(row["absoluteRect"]); bool indented = PreferenceOptions.Any(option => FidelityString(option.Caption) == text);
                bool dark = text == FidelityString(262);
                var image = DrawText(text, r, "FONT2", indented ? 39 : 41, dark);
                // Re-centres the rendered text vertically in its row rectangle, rounding down, so
                // a 19 px row with 13 px text gets a 3 px top offset.
                Canvas.SetTop(image, r.Y + Math.Floor((r.Height - image.Height) / 2.0));
            }
            if (_prefOn == null) {
                // The checkbox images are cropped to 19x17 and frozen once, then reused on every
                // redraw.
                _prefOn = new CroppedBitmap(ImageFile("check-on.png"), new Int32Rect(0, 0, 19, 17)); _prefOn.Freeze();
                _prefOff = new CroppedBitmap(ImageFile("check-off.png"), new Int32Rect(0, 0, 19, 17)); _prefOff.Freeze();
            }
            foreach (PreferenceOption o in PreferenceOptions) {
                string caption = FidelityString(o.Caption);
                Rect r = RectOf(rows.Single(x => Str(x, "childGlobal", "") == o.Box)["absoluteRect"]);
                Image img = new Image { Source = PreferenceChecked(o) ? _prefOn : _prefOff, Width = r.Width, Height = r.Height, Stretch = Stretch.None, IsHitTestVisible = false };
                Canvas.SetLeft(img, r.X); Canvas.SetTop(img, r.Y); _canvas.Children.Add(img);
                // Each option becomes a hit area that sits over the checkbox image; the image
                // itself ignores hit testing so clicks reach this element.
                NativeHit box = Hit(caption, r, () => SelectPreference(o), null, null, "GM_69.WAV");
                // Hover highlighting is suppressed while a notice is open.
                box.Element.MouseEnter += (s, e) => { if (_notice == null) PadHighlight(box); };
            }
            foreach (string label in new[] { FidelityString(267), FidelityString(268) }) {
                Rect r = RectOf(rows.Single(x => Str(x, "text", "") == label)["absoluteRect"]);
                // Of the two labels, only the one with id 268 accepts; the other cancels and
                // restores the snapshot.
                TextButton(label, r, () => FinishPreferences(label == FidelityString(268)), null, "FONT2");
                NativeHit button = _hits.Last(); button.Element.MouseEnter += (s, e) => { if (_notice == null) PadHighlight(button); };
            }
            if (focus != null) PreferenceFocus(focus);
        }
        private void SelectPreference(PreferenceOption o) {
            if (_screen != "preferences" || _notice != null) return;
            string focus = FidelityString(o.Caption);
            // A negative Value marks a toggle that flips its boolean key and refreshes music;
            // otherwise the option writes its own Value into a key that several options may share,
            // so selecting one clears the others.
            if (o.Value < 0) { _settings[o.Key] = !PreferenceChecked(o); UpdateMusic(); } else _settings[o.Key] = o.Value;
            // Redraws the whole panel, passing the caption so focus returns to the option just
            // clicked.
            DrawPreferences(focus);
        }
        private bool PreferenceShortcut(Key key) {
            // Returns false once the snapshot is cleared, so keys after leaving preferences are
            // not captured here.
            if (_screen != "preferences" || _preferencesBefore == null) return false;
            // Escape closes an open notice unless it is a loading notice; with no notice it
            // cancels preferences.
            if (key == Key.Escape) { if (_notice != null) { if (!_noticeIsLoading) CloseNotice(); } else FinishPreferences(false); return true; }
            if (key == Key.Space) return FidelityKey(Key.Return);
            // These function keys are reported as handled without doing anything, which keeps them
            // from acting while the panel is open.
            return key == Key.F1 || key == Key.F2 || key == Key.F3 || key == Key.F11;
        }
        private void FinishPreferences(bool accept) {
            if (_preferencesBefore == null) return;
            // Accept persists the edited settings; cancel swaps the entry snapshot back in as the
            // live dictionary.
            if (accept) WritePrivateSettings(); else { _settings = _preferencesBefore; UpdateMusic(); }
            _preferencesBefore = null; Navigate("main-menu"); PreferenceFocus(FidelityString(10));
        }
        private BitmapSource ReportSource(string key) {
            var assets = Map(Map(ReadMap(System.IO.Path.Combine(_root, "debrief-assets.json")), "assets"), key);
            // Refuses to load art whose file hash differs from the sha256 recorded in
            // debrief-assets.json, or whose key is absent.
            if (assets == null || Sha(Str(assets, "path", "")) != Str(assets, "sha256", "")) throw new InvalidDataException("Native report art identity differs: " + key);
            // OnLoad caching reads the whole file during EndInit, and Freeze lets the bitmap be
            // shared.
            var i = new BitmapImage(); i.BeginInit(); i.CacheOption = BitmapCacheOption.OnLoad; i.UriSource = new Uri(Str(assets, "path", "")); i.EndInit(); i.Freeze(); return i;
        }
        private Image ReportArt(string key, Rect rectangle, Canvas target = null) {
            Image image = new Image { Source = ReportSource(key), Width = rectangle.Width, Height = rectangle.Height,
                Stretch = Stretch.Uniform, IsHitTestVisible = false };
            // Nearest-neighbour scaling keeps the pixel art sharp when Uniform stretching resizes
            // it.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(image, rectangle.X); Canvas.SetTop(image, rectangle.Y); (target ?? _canvas).Children.Add(image);
            return image;
        }
        private void ReportPanel() {
            Rect rect = new Rect(279, 43, 353, 256);
            NativePanel(rect, "");
            Border bar = new Border { Width = 351, Height = 18, Background = new SolidColorBrush(Palette(37)), IsHitTestVisible = false };
            Canvas.SetLeft(bar, 280); Canvas.SetTop(bar, 44); _canvas.Children.Add(bar);
            foreach (double left in new double[] { 280, 594 }) {
                Canvas strip = new Canvas { Width = 37, Height = 18, ClipToBounds = true, IsHitTestVisible = false };
                Canvas.SetLeft(strip, left); Canvas.SetTop(strip, 44); _canvas.Children.Add(strip);
                // Offsets -18 and 14 give two slanted parallelograms per 37 px strip; ClipToBounds
                // trims the parts that stick out.
                for (int offset = -18; offset < 37; offset += 32)
                    strip.Children.Add(new Polygon { Points = new PointCollection(new[] { new Point(offset,18), new Point(offset + 16,18), new Point(offset + 34,0), new Point(offset + 18,0) }), Fill = new SolidColorBrush(Palette(13)) });
            }
            DrawText(ReportString(185), new Rect(282, 44, 347, 18), "FONT2", 41, true);
        }
        private void BindMissionReport(Dictionary<string, object> data) {
            // Clears any earlier report first, so every failed check below leaves _missionReport
            // null.
            _missionReport = null; _reportScroll = 0; if (data == null) return;
            try {
                bool completedRoutinePayload = Str(data, "schema", "") == "es2r.clean.debrief.v1";
                // Accepts either schema, and in both cases requires verified to be true and
                // nativeEndState to be 2.
                if (!completedRoutinePayload && Str(data, "schema", "") != "resurrection.mission-report.v1" ||
                    !Flag(data, "verified", false) || Num(data, "nativeEndState", 0) != 2) throw new InvalidDataException("Unsupported report contract");
                // The report must name the current session, preparation and mission; the session
                // id must also parse as a GUID.
                if (Str(data, "sessionId", "") != _sessionId || Str(data, "preparationId", "") != _preparedId ||
                    Str(data, "missionId", "") != _nativeMission) throw new InvalidDataException("Report is not bound to the completed session/preparation/mission");
                Guid.Parse(Str(data, "sessionId", ""));
                foreach (string key in completedRoutinePayload ? new[] { "sourceRevision", "checkpointSha256",
                    "resultSha256", "applicationSha256", "archiveSha256", "nativeReturnSha256", "nativeReturnSaveSha256", "nativeTextSha256", "presentationSha256" } :
                    new[] { "sourceRevision", "contentHash", "resultSha256", "beforeSaveSha256", "approvalDigest", "nativeReturnSaveSha256", "nativeTextSha256", "presentationSha256" }) {
                    // Each identity field must be hex of fixed length: sourceRevision is 16
                    // characters for the debrief schema and 32 for the other, every other field
                    // 64.
                    string hash = Str(data, key, ""); if (!(hash.Length == (key == "sourceRevision" ? (completedRoutinePayload ? 16 : 32) : 64))) throw new InvalidDataException("Invalid report identity: " + key);
                    if (!hash.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid report identity: " + key);
                }
                // The report's flag and salvage delta must equal the values already collected from
                // the native results.
                if (Num(data, "nativeFlag", 0) != Num(_nativeResults, "nativeFlag", -1) ||
                    Num(data, "rawSalvageDelta", 0) != Num(_nativeResults, "creditDelta", double.NaN)) throw new InvalidDataException("Report differs from collected native result");
                var report = new CompletedMissionReport(data, _json.Serialize((object)data));
                // Presentation checks: three of your stats, three squad stats, at most one video,
                // flag 0 or 1, a non-empty summary, and event key "return:" plus the session.
                if (!(report.You.Length == 3 && report.Squad.Length == 3 && report.Videos.Length <= 1 && report.Flag >= 0 && report.Flag <= 1 &&
                    !string.IsNullOrEmpty(report.Summary) && report.EventKey == "return:" + report.Session)) throw new InvalidDataException("Incomplete report presentation");
                // The cinematic return record must carry the same session, event key, end state 2
                // and video id list.
                if (_cinematicReturn == null || Str(_cinematicReturn, "sessionId", "") != report.Session ||
                    Str(_cinematicReturn, "eventKey", "") != report.EventKey || Num(_cinematicReturn, "nativeEndState", 0) != 2 ||
                    !CompletedMissionReport.Ints(_cinematicReturn, "ids").SequenceEqual(report.Videos)) throw new InvalidDataException("Report/cinematic binding differs");
                _missionReport = report;
            } catch (Exception) { }
        }
        private bool MissionReportMatchesEvent(Dictionary<string, object> e) {
            // True only for a bound report of the current session whose event has the same
            // session, event key and video ids in the same order.
            return _missionReport != null && _missionReport.Session == _sessionId &&
                Str(e, "sessionId", "") == _missionReport.Session && Str(e, "eventKey", "") == _missionReport.EventKey &&
                CompletedMissionReport.Ints(e, "ids").SequenceEqual(_missionReport.Videos);
        }
        private string ReportString(int id) { return Str(Map(_layout, "strings"), id.ToString(), ""); }
        private void ReportText(string text, int left, int top, int right, bool rightAligned) {
            // Measures the text so right-aligned entries end at right: with width 40 and right 186
            // the text starts at 279+146=425.
            int w = TextImage(text, "FONT2", 41).PixelWidth;
            DrawText(text, new Rect(279 + (rightAligned ? right - w : left), 43 + top, right - left, 14), "FONT2",
                41, false).Tag = "MissionReport:" + text;
        }
        private bool TryDrawMissionReport() {
            var report = _missionReport;
            // Draws nothing unless a bound report belongs to this session, the result is fresh,
            // the session was restored and no session error is recorded.
            if (report == null || report.Session != _sessionId || !_resultFresh || !_sessionRestored || _sessionError != null) return false;
            try {
                ResetScreen("results", "briefing-constructor.png"); AddTabs(null); ReportPanel();
                Canvas logoMask = new Canvas { Width = 239, Height = 236, ClipToBounds = true, IsHitTestVisible = false };
                Canvas.SetLeft(logoMask, 17); Canvas.SetTop(logoMask, 63); _canvas.Children.Add(logoMask);
                // The logo is placed in a 239x236 clipping canvas, so the 260x230 art is cut at
                // the right edge.
                _reportLogo = ReportArt("logo", new Rect(0, 0, 260, 230), logoMask);
                NativePanel(new Rect(7, 307, 625, 116), ReportString(175), false);
                ReportText(ReportString(325), 25, 46, 186, true);
                // Flag 0 or 1 picks string 326 or 327.
                ReportText(ReportString(326 + report.Flag), 198, 46, 295, false);
                ReportText(ReportString(328), 25, 65, 186, true);
                ReportText(report.Salvage + " " + ReportString(329), 198, 65, 295, false);
                ReportText(ReportString(330), 25, 83, 186, true); ReportText(report.Weapons.ToString(), 198, 83, 295, false);
                ReportText(ReportString(332), 25, 116, 101, true);
                ReportText(ReportString(336), 102, 116, 168, true); ReportText(ReportString(337), 169, 116, 231, true); ReportText(ReportString(338), 232, 116, 295, true);
                ReportText(ReportString(334), 25, 140, 101, true); ReportText(ReportString(335), 25, 162, 101, true); ReportText(ReportString(333), 25, 195, 101, true);
                // Three value columns: starts 102, 155, 218 with right edges 154, 217, 280.
                int[] values = { 102, 155, 218 }, ends={154,217,280};
                for (int i = 0; i < 3; i++) {
                    ReportText(report.You[i].ToString(), values[i], 140, ends[i], true);
                    ReportText(report.Squad[i].ToString(), values[i], 162, ends[i], true);
                }
                ReportText(report.Losses.ToString(), 102, 195, 154, true);
                // Clearing the layer reference first makes DrawReportSummary build a fresh layer
                // instead of removing one from an earlier screen.
                _reportTextLayer = null; DrawReportSummary();
                return true;
            } catch (Exception) { _missionReport = null; return false; }
        }
        private void DrawReportSummary() {
            // Removes the previous layer and the hit areas inside it so scrolling redraws do not
            // stack elements or leave stale buttons.
            if (_reportTextLayer != null) { _hits.RemoveAll(h => _reportTextLayer.Children.Contains(h.Element)); _canvas.Children.Remove(_reportTextLayer); }
            _reportTextLayer = new Canvas { Width = 603, Height = 94, ClipToBounds = true }; Canvas.SetLeft(_reportTextLayer, 17); Canvas.SetTop(_reportTextLayer, 328); _canvas.Children.Add(_reportTextLayer);
            List<string> lines = ReportSummaryLines(_missionReport.Summary, 567);
            _reportScroll = Math.Max(0, Math.Min(_reportScroll, Math.Max(0, lines.Count - 7)));
            for (int i = 0; i < Math.Min(7, lines.Count - _reportScroll); i++)
                DrawText(lines[i + _reportScroll], new Rect(0, i * 12, 567, 12), "FONT2", 41, false, _reportTextLayer).Tag = "MissionSummary:" + lines[i + _reportScroll];
            // At either end the button gets a null action, so it still draws but cannot scroll
            // further.
            ReportScrollButton("up", new Rect(573, 3, 30, 30), _reportScroll > 0 ? new Action(() => { _reportScroll--; DrawReportSummary(); }) : null);
            ReportScrollButton("down", new Rect(573, 60, 30, 30), _reportScroll + 7 < lines.Count ? new Action(() => { _reportScroll++; DrawReportSummary(); }) : null);
        }
        private List<string> ReportSummaryLines(string text, int width) {
            // Newlines become their own " \n " tokens so a forced break can be seen among the
            // space-split words.
            var lines = new List<string>(); string line = ""; foreach (string word in text.Replace("\r", "").Replace("\n", " \n ").Split(' ')) {
                // A word that would push the line past width, or a newline token, closes the
                // current line first; the word then starts the next line.
                if (word == "\n" || TextImage(line + word, "FONT2", 41).PixelWidth > width) { lines.Add(line.TrimEnd()); line = ""; if (word == "\n") continue; }
                line += word + " "; }
            if (line.Length > 0) lines.Add(line.TrimEnd()); return lines;
        }
        private void ReportScrollButton(string direction, Rect rectangle, Action action) {
            Image image = ReportArt(direction, rectangle, _reportTextLayer);
            NativeHit hit = Hit("Report " + direction, rectangle, action, null, _reportTextLayer, "GM_69.WAV");
            // Swaps to the pressed art on button down and back on release or when the pointer
            // leaves.
            hit.Element.PreviewMouseLeftButtonDown += (s, e) => image.Source = ReportSource(direction + "-pressed");
            hit.Element.MouseLeave += (s, e) => image.Source = ReportSource(direction);
            hit.Element.PreviewMouseLeftButtonUp += (s, e) => image.Source = ReportSource(direction);
        }
        private void NativePanel(Rect r, string title, bool hatch = false) {
            // Clears the area, outlines it in colour 39, then draws an 18 px title bar one pixel
            // inside the outline.
            ClearNativeRegion(r); NativeOutline(r, 39);
            Border bar = new Border { Width = r.Width - 2, Height = 18, Background = new SolidColorBrush(Palette(36)), IsHitTestVisible = false };
            Canvas.SetLeft(bar, r.X + 1); Canvas.SetTop(bar, r.Y + 1); _canvas.Children.Add(bar);
            if (hatch) {
                Canvas strip = new Canvas { Width = r.Width - 2, Height = 18, ClipToBounds = true, IsHitTestVisible = false };
                Canvas.SetLeft(strip, r.X + 1); Canvas.SetTop(strip, r.Y + 1); _canvas.Children.Add(strip);
                // Parallelograms every 32 px from -18 cover the full bar width; the title is then
                // cut into the hatch instead of drawn as text.
                for (int offset = -18; offset < r.Width; offset += 32)
                    strip.Children.Add(new Polygon { Points = new PointCollection(new[] { new Point(offset, 18), new Point(offset + 16, 18), new Point(offset + 34, 0), new Point(offset + 18, 0) }),
                        Fill = new SolidColorBrush(Palette(13)) });
                CutHatchTitle(r, title);
            } if (!hatch) DrawText(title, new Rect(r.X + 3, r.Y + 1, r.Width - 6, 18), "FONT2", 41, true);
        }
        private void DrawNativeMission() {
            // A new mission resets the pane to briefing and scroll to zero; the same mission keeps
            // both across redraws.
            if (_missionPaneMission != _nativeMission) { _missionPaneMission = _nativeMission; _missionPane = "briefing"; _missionScroll = 0; }
            ResetScreen("briefing", "briefing-constructor.png"); AddTabs("briefing");
            DrawTacticalMap();
            NativePanel(new Rect(7, 307, 625, 116), _missionPane == "objectives" ? "Mission Objectives" : _missionPane == "intelligence" ? "Intelligence Report" : "Mission Summary");
            var nativeBriefing = Map(_savedOverview, "nativeBriefing"); object lines;
            // The pane's lines are joined with blank lines between them; a missing briefing or
            // pane shows a fixed message.
            string text = nativeBriefing != null && nativeBriefing.TryGetValue(_missionPane, out lines) ? string.Join("\n\n", ((IEnumerable)lines).Cast<object>().Select(Convert.ToString)) : "Native briefing unavailable.";
            List<string> wrapped = NativeWrappedLines(text, 600); const int rows = 7;
            // Same clamp as the report: at most seven rows visible, scroll limited to count minus
            // seven.
            _missionScroll = Math.Max(0, Math.Min(_missionScroll, Math.Max(0, wrapped.Count - rows)));
            for (int i = 0; i < Math.Min(rows, wrapped.Count - _missionScroll); i++)
                DrawText(wrapped[i + _missionScroll], new Rect(15, 330 + 12 * i, 600, 12), "FONT2", 41, false);
            // Scroll buttons appear only when text overflows seven rows; each redraws through
            // ShowBriefing.
            if (wrapped.Count > rows) {
                TextButton("^", new Rect(617, 329, 12, 15), _missionScroll > 0 ? new Action(() => { _missionScroll--; ShowBriefing(); }) : null, null, "FONT2");
                TextButton("v", new Rect(617, 403, 12, 15), _missionScroll + rows < wrapped.Count ? new Action(() => { _missionScroll++; ShowBriefing(); }) : null, null, "FONT2");
            }
            string[] panes={"briefing","objectives","intelligence"}, labels={"Mission Briefing","Mission Objectives","Intelligence Report"};
            // The current pane's tab gets an outline in colour 33; choosing a tab resets scroll.
            for (int i = 0; i < panes.Length; i++) { string pane = panes[i]; Rect r = new Rect(new[]{21,164,308}[i],449,137,20); if (_missionPane == pane) NativeOutline(r, 33); TextButton(labels[i], r, () => { _missionPane = pane; _missionScroll = 0; ShowBriefing(); }, null, "FONT2"); }
            TextButton("Rock & Roll >", new Rect(497, 449, 122, 20), () => StartNativeSession(false), "Start this mission with your selected campaign and formation.", "FONT2");
            MaybeBriefingCinematic();
        }
        private List<string> NativeWrappedLines(string text, int width) {
            var lines = new List<string>();
            // Each paragraph ends in its own line, so an empty paragraph between "\n\n" yields a
            // blank line.
            foreach (string paragraph in text.Replace("\r", "").Split('\n')) {
                string line = "";
                foreach (string word in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    // A word wider than width is kept whole on its own line, because a break
                    // happens only when the line already has text.
                    if (TextImage(candidate, "FONT2", 41).PixelWidth > width && line.Length > 0) { lines.Add(line); line = word; } else line = candidate;
                }
                lines.Add(line);
            }
            return lines;
        }

        private bool CanRestoreNativeSlot(Dictionary<string, object> row) {
            // A slot must be available, and when a restorable field is present it must also be
            // true.
            return row != null && Flag(row, "available", false) &&
                (!row.ContainsKey("restorable") || Flag(row, "restorable", false));
        }
        private void BeginNativeRestore() {
            // Ignored while any preparation or session is running.
            if (_nativePreparing || _sessionActive || _sessionPreparing) return;
            _restoreSlot = true; _saveSlot = -1; _saveName = null; _saveNameSlot = -1;
            ShowSaves();
        }
        private void ExitNativeSaves() {
            if (_saveReturnToMain) ShowMain(); else ShowBay();
        }
        private void DrawNativeSaves() { DrawFidelitySaves(); }
        private void AcceptNativeSlot() {
            Dictionary<string, object> slot = Rows(_savedOverview, "nativeSaveSlots").FirstOrDefault(s => Num(s, "slot", 0) == _saveSlot);
            // Restore needs a restorable slot; save needs campaign mode, a hangar and a non-empty
            // name.
            if (slot == null || (_restoreSlot && !CanRestoreNativeSlot(slot)) || (!_restoreSlot && (_activeMode != "campaign" || Hangar() == null || string.IsNullOrEmpty(_saveName)))) return;
            // Saving over an available slot asks for confirmation before the worker runs.
            if (!_restoreSlot && Flag(slot, "available", false)) {
                ShowNotice("SAVE", "Replace this occupied saved game?");
                ConfirmYesNo(() => BeginNativeSlot());
                return;
            }
            BeginNativeSlot();
        }
        private async void BeginNativeSlot() {
            // The task is kept in _slotTask so other code can observe or await the slot change.
            _slotTask = ChangeNativeSlot(_restoreSlot ? "load" : "save", _saveSlot);
            await _slotTask;
        }
        private async Task<bool> ChangeNativeSlot(string action, int slot) {
            // The busy flag is set before the first await so a second call returns false at once.
            if (_nativePreparing || _sessionActive || _sessionPreparing) return false; _nativePreparing = true;
            ShowLoading(action == "load" ? "RESTORING" : "SAVING", "Verifying the native save and formation...");
            try {
                string description = _saveName ?? Str(Map(_savedOverview, "pilot"), "name", "") + " " + Str(_savedOverview, "nativeMission", "");
                Dictionary<string, object> old = Rows(_savedOverview, "nativeSaveSlots").FirstOrDefault(x => Num(x, "slot", 0) == slot);
                // For saves the worker gets the slot's recorded hash, with "empty" as Str's
                // default, as the expected current contents.
                string expected = action == "save" ? " --slot-expected " + Quote(Str(old, "slotSha256", "empty")) : "";
                // The worker's overview output replaces _savedOverview, so later reads see the new
                // slot list and revision.
                _savedOverview = Map(await RunPreparationWorker(Quote(System.IO.Path.Combine(_root, "c682/slots.py")) + " " + action + " --slot " + slot + " --revision " + Str(_savedOverview, "revision", "") + " --description " + Quote(description) + expected), "overview");
                // Only _activeMode depends on a load; the preparation id, mission selection and
                // dirty flag are reset after every successful call.
                if (action == "load") _activeMode = "campaign"; _preparedId = null; _selectedMission = false; _hangarPreparationDirty = true;
                if (action == "load") {
                    _saveReturnToMain = false;
                    // The busy flag is lowered before resuming the campaign; the finally block
                    // lowers it again on every path.
                    _nativePreparing = false;
                    bool ready = await PrepareCampaignResume(false);
                    if (!ready) throw new InvalidOperationException("Slot restored; mission compilation refused. The restored private checkpoint is retained.");
                }
                // Slot numbers are shown counted from one.
                if (!_closing) { DrawNativeSaves(); ShowNotice(action == "save" ? "SAVED" : "RESTORED", "Private native slot " + (slot + 1) + ". Original saves unchanged." + (action == "load" ? "\n" + DeploymentSummary() : "")); }
                return true;
            } catch (Exception error) { RecordError(error); if (!_closing) ShowNotice("SLOT REFUSED", error.Message); return false; }
            finally { _nativePreparing = false; }
        }

        /// <summary>
        /// Control characters are refused, and a name is capped at 79 bytes in code page 1252.
        /// With exception fallbacks, any character outside that code page throws instead of being
        /// replaced, and the name is refused.
        /// </summary>
        private static bool NativeNameFits(string name) {
            Encoding ansi = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            try { return !name.Any(c => c < 32) && ansi.GetByteCount(name) <= 79; } catch (EncoderFallbackException) { return false; }
        }
        private void NativeSaveText(string input) {
            if (_screen != "save" || _restoreSlot || _notice != null || _nativePreparing || _savedOverview == null) return;
            // Text input is appended to the current name and kept only if the whole result still
            // fits; a rejected key leaves the name and screen unchanged.
            string next = _saveName + input;
            if (!NativeNameFits(next)) return;
            _saveName = next; DrawNativeSaves();
        }
    }
}
