/*
 * Draws the 640×480 native-styled screens onto one shared canvas. Text is rendered from bitmap
 * font atlases and tinted with a palette from the layout, and clickable regions are transparent
 * borders recorded in hit lists. Navigate maps a screen name to a Show method. Each Show method
 * begins with ResetScreen, which clears the canvas, the hit lists and any media, and sets _screen;
 * it then adds images, text and hits. Palette and the text cache both depend on _screen, so it
 * must be set before anything is drawn. Notices are a modal overlay canvas held in _notice, and
 * while one is open, clicks on hits that belong to the main canvas are ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace EarthSiege2.Resurrection {
    sealed partial class MainWindow : Window {

        /// <summary>
        /// The plate is as wide as the rendered title plus 16 pixels, but never more than the panel
        /// width minus 4, and it is centered horizontally. For example, a 200-wide panel with a
        /// 90-pixel title gives a 106-wide plate at X+47. The title is drawn after the plate so
        /// that it lies on top of it.
        /// </summary>
        void CutHatchTitle(Rect panel, string title) {
            double w = Math.Min(panel.Width - 4, TextImage(title).PixelWidth + 16);
            var plate = new Border { Width = w, Height = 18, Background = new SolidColorBrush(Palette(36)), IsHitTestVisible = false };
            Canvas.SetLeft(plate, Math.Floor(panel.X + (panel.Width - w) / 2)); Canvas.SetTop(plate, panel.Y + 1);
            _canvas.Children.Add(plate); DrawText(title, new Rect(panel.X, panel.Y, panel.Width, 19));
        }

        /// <summary>
        /// Only rows whose constructor string equals the value shown and whose text is non-empty
        /// get a title plate, placed at the row's absolute rectangle.
        /// </summary>
        void CutManagementHatches(string screen) {
            foreach (var row in Rows(Map(Map(_layout, "screens"), screen), "rows")
                     .Where(r => Str(r, "constructor", "") == "0x40ab4c" && Str(r, "text", "").Length > 0))
                CutHatchTitle(RectOf(row["absoluteRect"]), Str(row, "text", ""));
        }

        /// <summary>
        /// Draws the pilot pool along the top right, then four crew slots (slot 0 is the primary
        /// pilot, slots 1–3 are wings), then the action buttons. _crewOrder is the selected slot,
        /// and ready and selected decide which clicks are enabled.
        /// </summary>
        void DrawNativeCrew(Dictionary<string, object> h, Dictionary<string, object> selected, bool ready) {
            ClearNativeRegion(new Rect(0, 29, 640, 14));
            ClearNativeRegion(new Rect(247, 64, 382, 401));
            DrawText("Available Pilots:", new Rect(251, 72, 169, 12));
            foreach (var pilot in Rows(h, "pilots")) {
                // Each group is its own 64-pixel column, so x = 429 + 64 × group; group 2 gives x
                // = 557.
                int group = (int)(Num(pilot, "group", 0)), portraitIndex = (int)(Num(pilot, "portrait", -1));
                int x = 429 + 64 * group;
                // A portrait is drawn only when its index is inside the frame list; a pilot
                // without one still gets its hit area.
                if (portraitIndex >= 0 && portraitIndex < PreviewFrames(PanelAssets, "portraits").Length)
                    AddImage("native-panels/" + PreviewFrames(PanelAssets, "portraits")[portraitIndex], new Rect(x, 68, 59, 55));
                // This does not depend on the pilot, so every pool portrait is clickable only
                // while a wing slot (1–3) is selected and either ready is true or nothing is
                // selected.
                bool available = _crewOrder > 0 && _crewOrder < 4 && (ready || selected == null);
                // Unavailable pilots still get a hit with a null action, which keeps the tooltip
                // showing the active flag.
                Hit(Str(pilot, "name", ""), new Rect(x, 68, 59, 55), available ? (Action)(() => AssignSelectedCrew(group)) : null, "Native available pilot: " + Str(pilot, "name", "") + (Flag(pilot, "active", false) ? " — deployed" : " — not deployed"));
                // Outlines the pool pilot who fills the selected wing slot; when the primary slot
                // is selected, nothing is outlined.
                if (Num(pilot, "order", 0) == _crewOrder && _crewOrder > 0) NativeOutline(new Rect(x, 68, 59, 55), 41);
            }
            for (int order = 0; order < 4; order++) {
                // Slots are 74 pixels apart starting at y 131, so slot 3 sits at y 353. A slot
                // counts as deployed when its number is below squadCapacity, so a capacity of 2
                // deploys the primary and wing 1 only. pos copies the loop variable so each click
                // lambda captures its own slot number.
                int y = 131 + 74 * order; int pos = order; bool deployed = order < Num(h, "squadCapacity", 0);
                // The primary slot reads primaryPilot; a wing takes the pool pilot whose order
                // equals the slot number, or null if there is none.
                Dictionary<string, object> pilot = order == 0 ? Map(h, "primaryPilot") : Rows(h, "pilots").FirstOrDefault(p => Num(p, "order", 0) == order);
                NativeOutline(new Rect(254, y, 363, 70), _crewOrder == order ? 41 : 33);
                if (pilot != null) {
                    int portraitIndex = (int)Num(pilot, "portrait", -1);
                    // The primary slot shows the star frame instead of a portrait; wing portraits
                    // are bounded by the literal 12.
                    if (order == 0) AddImage("native-panels/" + PreviewFrames(PanelAssets, "star")[0], new Rect(265, y + 9, 56, 52));
                    else if (portraitIndex >= 0 && portraitIndex < 12) AddImage("native-panels/" + PreviewFrames(PanelAssets, "portraits")[portraitIndex], new Rect(265, y + 9, 56, 52));
                    // Text for deployed slots uses palette color 41 and text for undeployed slots
                    // uses 38.
                    FidelityText(Str(pilot, "name", ""), new Rect(493, y + 11, 116, 13), deployed ? 41 : 38, false);
                    DrawText(Str(pilot, "skillLabel", ""), new Rect(493, y + 24, 116, 13), "FONT2", deployed ? 41 : 38, false);
                    DrawText(HercLabel((int)Num(pilot, "herc", -1)), new Rect(493, y + 37, 116, 13), "FONT2", deployed ? 41 : 38, false);
                    // NOT DEPLOYED appears only on a wing whose pilot's active flag is false.
                    if (order > 0 && !Flag(pilot, "active", false)) DrawText("NOT DEPLOYED", new Rect(493, y + 50, 116, 12), "FONT2", 38, false);
                }
                else DrawText("EMPTY", new Rect(493, y + 24, 116, 13), "FONT2", 38, false);
                // The labels share the vertical offsets 11, 24 and 37 with the value lines to
                // their right.
                foreach (var tuple in new[] { Tuple.Create("Name:", 11), Tuple.Create("Skill:", 24), Tuple.Create("Herc:", 37) })
                    DrawText(tuple.Item1, new Rect(354, y + tuple.Item2, 136, 13), "FONT2", 41, false);
                // Every slot can be selected whatever its deployment; only undeployed slots get
                // the stored-assignment tooltip.
                Hit(order == 0 ? "PRIMARY" : "WING " + order, new Rect(254, y, 363, 70), () => AssignCrewOrder(pos), deployed ? null : "Stored pilot assignment; this mission does not deploy this position.");
            }
            // This searches only the pool by order, so when slot 0 is selected it matches a pool
            // pilot with order 0, not primaryPilot.
            var selectedPilot = Rows(h, "pilots").FirstOrDefault(p => (int)Num(p, "order", 0) == _crewOrder);
            // Assigning needs ready, plus either the primary slot or a wing slot that holds a
            // pilot.
            bool canAssign = ready && (_crewOrder == 0 || selectedPilot != null);
            TextButton("Assign HERC", new Rect(258, 435, 121, 16), canAssign ? (Action)AssignSelectedCrewHerc : null, "Assign the completed bay selected at left. A stored assignment does not add a mission participant.");
            // CLEAR is enabled only for a wing slot that holds a pilot.
            TextButton("CLEAR", new Rect(394, 435, 71, 16), _crewOrder > 0 && selectedPilot != null ? (Action)ClearSelectedCrewHerc : null);
            TextButton("CANCEL", new Rect(534, 435, 71, 16), () => ShowBay());
        }
        /// <summary>
        /// Kills a preparation process that is still running and waits up to one second for it to
        /// exit; a process that ends between the check and the kill raises the exception that is
        /// caught.
        /// </summary>
        void CancelNativePreparation() {
            try {
                if (_preparationProcess != null && !_preparationProcess.HasExited) {
                    _preparationProcess.Kill();
                    _preparationProcess.WaitForExit(1000);
                }
            } catch (InvalidOperationException) { } // already ended and reaped
        }
        /// <summary>
        /// On the armory, each wheel notch scrolls one row, forward when the delta is negative. On
        /// a campaign briefing it moves the mission list two rows. Other screens, or any open
        /// notice or preparation, leave the event unhandled.
        /// </summary>
        void NativeWheel(object sender, MouseWheelEventArgs e) {
            if (_screen == "armory" && _notice == null && !_nativePreparing) { ArmoryScroll(e.Delta < 0 ? 1 : -1); e.Handled = true; return; }
            if (_screen == "briefing" && _activeMode == "campaign" && _notice == null && !_nativePreparing && !_sessionActive) {
                // The mission scroll is clamped at 0 only at the low end, and ShowBriefing redraws
                // the list at the new offset.
                _missionScroll = Math.Max(0, _missionScroll + (e.Delta < 0 ? 2 : -2));
                ShowBriefing();
                e.Handled = true;
            }
        }
        Task<Dictionary<string, object>> RunPreparationWorker(string arguments) { return RunWorker(arguments); }
        /// <summary>
        /// The weapons, repair, build, armory and crew screens use armingPalette and every other
        /// screen uses palette. Colors are keyed by the decimal index string, the first three
        /// numbers of an entry become the red, green and blue bytes, and alpha is always 255.
        /// </summary>
        Color Palette(int index) {
            var values = ((IEnumerable)Map(Map(_layout, new[] {"weapons", "repair", "build", "armory", "crew"}.Contains(_screen) ? "armingPalette" : "palette"), "colors")[index.ToString(CultureInfo.InvariantCulture)])
                .Cast<object>().Select(Convert.ToByte).ToArray();
            return Color.FromArgb(255, values[0], values[1], values[2]);
        }
        BitmapSource TextImage(string text, string font = "FONT2", int color = 41) {
            // The key includes _screen because the same color index can map to a different palette
            // on another screen.
            string key = _screen + "/" + font + "/" + color + "/" + text; BitmapSource cached;
            if (_texts.TryGetValue(key, out cached)) return cached;
            Dictionary<string, object> metrics;
            // Each font's metrics file is read once and then kept in _fontMetrics.
            if (!_fontMetrics.TryGetValue(font, out metrics)) { metrics = ReadMap(NativePath(font + "-metrics.json")); _fontMetrics[font] = metrics; }
            var widths = Map(metrics, "widths");
            var glyphHeight = (int)Num(metrics, "height");
            // The width is the sum of each character's advance; the minimum of 1 gives an empty
            // string a 1-pixel transparent bitmap instead of a zero-size one.
            int width = Math.Max(1, text.Sum(c => (int)Num(widths, ((int)c).ToString(CultureInfo.InvariantCulture))));
            // On every uncached call, the atlas is converted to Bgra32 and copied out in full.
            FormatConvertedBitmap atlas = new FormatConvertedBitmap(ImageFile(font + "-atlas.png"), PixelFormats.Bgra32, null, 0);
            int stride = atlas.PixelWidth * 4; byte[] atlasPixels = new byte[stride * atlas.PixelHeight]; atlas.CopyPixels(atlasPixels, stride, 0);
            var pixels = new byte[width * glyphHeight * 4]; int x = 0;
            var color32 = Palette(color);
            foreach (char c in text) {
                int w = (int)Num(widths, ((int)c).ToString(CultureInfo.InvariantCulture));
                // Characters above 255, which fall outside the atlas's 256 cells, and characters
                // with zero advance draw nothing and do not move x.
                if (c > 255 || w == 0) continue;
                for (int y = 0; y < glyphHeight; y++) for (int px = 0; px < w; px++) {
                    // The atlas is a grid 16 cells wide, with cells 16 pixels wide and glyphHeight
                    // tall. Character code c sits at row c/16, column c%16, so 'A' (65) is in row
                    // 4 at x offset 16. Only the first w columns of the cell are copied.
                    int source = (c / 16 * glyphHeight + y) * stride + (c % 16 * 16 + px) * 4;
                    int target = (y * width + x + px) * 4;
                    // Only the atlas alpha is used: any pixel that is not transparent becomes the
                    // solid palette color, and the rest stays fully transparent.
                    if (atlasPixels[source + 3] == 0) continue;
                    pixels[target] = color32.B; pixels[target + 1] = color32.G; pixels[target + 2] = color32.R; pixels[target + 3] = 255;
                }
                // Glyphs sit edge to edge, with no extra spacing between them.
                x += w;
            }
            var bitmap = BitmapSource.Create(width, glyphHeight, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            bitmap.Freeze();
            // The cache stops taking entries at 1024 and never evicts; later strings are simply
            // rendered again on each call.
            if (_texts.Count < 1024) _texts[key] = bitmap;

            return bitmap;
        }
        /// <summary>
        /// The image keeps the bitmap's pixel size with no stretching. Centering floors the offset,
        /// so text wider than the rect moves left or up: a 120-pixel string in a 100-wide rect
        /// starts at X−10.
        /// </summary>
        Image DrawText(string text, Rect rect, string font = "FONT2", int color = 41, bool centered = true, Canvas target = null) {
            var bitmap = TextImage(text, font, color);
            var image = new Image { Source = bitmap, Width = bitmap.PixelWidth, Height = bitmap.PixelHeight, Stretch = Stretch.None, IsHitTestVisible = false };
            // The smoothNativeText setting defaults to true, which selects high-quality scaling.
            RenderOptions.SetBitmapScalingMode(image, Flag(_settings, "smoothNativeText", true) ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(image, rect.X + (centered ? Math.Floor((rect.Width - bitmap.PixelWidth) / 2) : 0));
            Canvas.SetTop(image, rect.Y + (centered ? Math.Floor((rect.Height - bitmap.PixelHeight) / 2) : 0));
            (target ?? _canvas).Children.Add(image);
            return image;
        }
        /// <summary>
        /// Wraps greedily: each candidate line is measured by rendering it. Lines are spaced glyph
        /// height plus 1 pixel apart, and wrapping stops at the first line that would pass
        /// rect.Bottom, dropping the rest of the text.
        /// </summary>
        void DrawParagraph(string text, Rect rect, string font = "FONT2", int color = 41, Canvas target = null) {
            int lineHeight = (int)Num(ReadMap(NativePath(font + "-metrics.json")), "height"); string line = ""; double y = rect.Y;
            // Carriage returns are removed and each newline becomes its own "\n" token.
            // Consecutive spaces become empty words, which each add one more space.
            foreach (string word in text.Replace("\r", "").Replace("\n", " \n ").Split(' ')) {
                // A single word wider than the rect first flushes the current line, which may be
                // empty, and then still sits alone on the next line, overflowing it.
                if (word == "\n" || TextImage(line + word, font, color).PixelWidth > rect.Width) {
                    if (y + lineHeight > rect.Bottom) break;
                    DrawText(line.TrimEnd(), new Rect(rect.X, y, rect.Width, lineHeight), font, color, false, target); line = ""; y += lineHeight + 1;
                    if (word == "\n") continue;
                }
                line += word + " ";
            }
            // The last partial line is drawn only if it fits above the bottom edge.
            if (line.Length > 0 && y + lineHeight <= rect.Bottom) DrawText(line.TrimEnd(), new Rect(rect.X, y, rect.Width, lineHeight), font, color, false, target);
        }
        /// <summary>
        /// Any rect reaching outside the 640×480 canvas (with a 0.1 tolerance) throws, which
        /// includes the button and slot rectangles above. Hits without a target ignore clicks while
        /// a notice, session or preparation is active, whereas hits drawn on a notice canvas still
        /// respond. The sound plays before the action runs. Only main-canvas hits go into _hits,
        /// but every hit goes into _padHits.
        /// </summary>
        NativeHit Hit(string name, Rect rect, Action action, string tooltip = null, Canvas target = null, string sound = "GM_69.WAV") {
            if (rect.X < 0 || rect.Y < 0 || rect.Right > 640.1 || rect.Bottom > 480.1) throw new InvalidDataException("Native hit area outside canvas: " + name);
            var element = new Border { Width = rect.Width, Height = rect.Height, Background = Brushes.Transparent, Cursor = action != null ? Cursors.Hand : Cursors.Arrow, ToolTip = tooltip };
            if (action != null) element.MouseLeftButtonUp += (s, e) => { if (target == null && (_notice != null || _sessionActive || _sessionPreparing || _nativePreparing)) return; PlayEffect(sound); action(); e.Handled = true; };
            Canvas.SetLeft(element, rect.X); Canvas.SetTop(element, rect.Y); (target ?? _canvas).Children.Add(element);
            var hit = new NativeHit { Name = name, Rect = rect, Element = element, Action = action };
            if (target == null) _hits.Add(hit);
            _padHits.Add(hit);
            return hit;
        }
        void TextButton(string text, Rect rect, Action action, string tooltip = null, string font = "FONT2", Canvas target = null) {
            FidelityButton(text, rect, action, tooltip, font, target, false);
        }
        /// <summary>
        /// The order matters: controller focus and pad hits are released and timers and media are
        /// stopped before the canvas is cleared. _screen is set before the base image is added, so
        /// that palette and text lookups made during drawing use the new screen.
        /// </summary>
        void ResetScreen(string screen, string image) {
            PadRelease(); _padHits.Clear();
            StopTacticalClock();
            AbortCinematicEvent(false); StopOpening(); StopVideo();
            _notice = null; _noticeIsLoading = false; _canvas.Children.Clear(); _hits.Clear(); _screen = screen;
            if (image != null) AddImage(image, new Rect(0, 0, 640, 480));
            UpdateMusic();
        }
        /// <summary>
        /// While a session is active it refuses with a notice, and it silently ignores requests
        /// during a debrief or chapter sequence. Names not listed fall through to ShowManagement
        /// when the layout has that screen, and otherwise throw.
        /// </summary>
        void Navigate(string screen) {
            if (_sessionActive) { ShowNotice("MISSION ACTIVE", "A DBSIM session owns the engine. Wait for its confirmed return."); return; }
            if (_completeDebrief != null) { return; }
            if (_chapterSequenceActive) { return; }
            // _briefingVisit counts only arrivals from a different screen, not redraws of the
            // briefing itself.
            if (screen == "main-menu") ShowMain();
            else if (screen == "service-bay") ShowBay();
            else if (screen == "missions" || screen == "practice" || screen == "training") ShowTraining();
            else if (screen == "briefing") { if (_screen != "briefing") _briefingVisit++; ShowBriefing(); }
            else if (screen == "preferences") ShowPreferences();
            else if (screen == "media") ShowMediaLibrary();
            else if (screen == "save") ShowSaves();
            else if (screen == "results") ShowNativeResults();
            else if (Map(Map(_layout, "screens"), screen) != null) ShowManagement(screen);
            else throw new ArgumentException("Unknown native screen: " + screen);
        }
        /// <summary>
        /// Options come from the layout, and each option's stringIndex selects its action. An
        /// unknown index leaves the action null, so its button is drawn but disabled and carries a
        /// tooltip instead.
        /// </summary>
        void ShowMain() {
            ResetScreen("main-menu", "main-base.png");
            foreach (Dictionary<string, object> option in Rows(Map(_layout, "main"), "options")) {
                int stringIndex = (int)Num(option, "stringIndex"); Action action = null; string tip = null;
                if (stringIndex == 3) { action = ShowInstantAction; tip = "Start a native independent Instant Action mission."; }
                else if (stringIndex == 4) { action = BeginCampaignNew; tip = "Register a pilot and create a native campaign without replacing any existing campaign."; }
                else if (stringIndex == 5) { action = BeginCampaignResume; tip = "Choose and resume a saved campaign. A mission starts only when you choose Rock & Roll."; }
                else if (stringIndex == 7) { action = ShowTraining; tip = "Choose a native practice mission and its parameters."; }
                else if (stringIndex == 11) { action = () => BeginIndependent("demo"); tip = "View an original DBSIM recorded demonstration."; }
                else if (stringIndex == 6) { action = () => OpenCampaignPicker(true); tip = "Restore a verified saved game from this campaign."; }
                else if (stringIndex == 10) { action = () => Navigate("preferences"); }
                else if (stringIndex == 13) { action = () => PlayClips(new[] { "credits" }, ShowMain, new Rect(0, 0, 640, 480)); }
                else if (stringIndex == 14) action = Close;
                else if (stringIndex == 15) { action = () => ShowXboxControls(0); tip = "F1: fiche Xbox actuelle et propositions distinctes. Original WinHelp is not executed."; }
                else tip = "Native campaign behavior not yet validated. No campaign data will be changed.";
                TextButton(Str(option, "text", ""), RectOf(option["rect"]), action, tip);
            }
        }

        /// <summary>
        /// Each tab's stringIndex maps to a screen through TabScreens. The active tab shows tab-2,
        /// the others tab-1; hovering shows tab-3, pressing shows tab-2, and leaving restores the
        /// image for the tab's state.
        /// </summary>
        void AddTabs(string active = null) {
            ClearNativeRegion(new Rect(0, 0, 25, 30));
            const int w = 75, h = 26;
            foreach (Dictionary<string, object> tab in Rows(Map(_layout, "serviceBay"), "tabs")) {
                int stringIndex = (int)Num(tab, "stringIndex");
                string screen = TabScreens[stringIndex];
                Rect rect = RectOf(tab["rect"]);
                var image = AddImage(screen == active ? "tab-2.png" : "tab-1.png", new Rect(rect.X, rect.Y, w, h));
                // Labels use the BLACK font with palette color 16, drawn centered in the tab rect.
                DrawText(Str(tab, "text", ""), rect, "BLACK", 16);
                var hit = Hit(Str(tab, "text", ""), rect, () => Navigate(screen), sound:"BPTLT2.WAV");
                hit.Element.MouseEnter += (s, e) => image.Source = ImageFile("tab-3.png");
                hit.Element.MouseLeave += (s, e) => image.Source = ImageFile(screen == active ? "tab-2.png" : "tab-1.png");
                hit.Element.PreviewMouseLeftButtonDown += (s, e) => image.Source = ImageFile("tab-2.png");
            }
        }
        void ShowBay() {
            // MaybeBayChapter is queued on the dispatcher, so it runs only after ShowBay has
            // returned and the bay is fully drawn.
            ResetScreen("service-bay", "service-base.png"); AddTabs(); Dispatcher.BeginInvoke((Action)MaybeBayChapter);
        }
        void ShowManagement(string screen) {
            // The hatch titles and tabs are drawn over the base image before DrawHangar, which can
            // take over the whole screen.
            ResetScreen(screen, screen + "-native-layout.png"); CutManagementHatches(screen); AddTabs(screen);
            if (DrawHangar(screen)) return;
            foreach (Dictionary<string, object> row in Rows(Map(Map(_layout, "screens"), screen), "rows")) {
                // Rows with the constructor string shown, marked inBounds and with text become hit
                // areas with no action, so they only show the unavailable tooltip.
                if (Str(row, "constructor", "") != "0x409a54" || !Flag(row, "inBounds", false) || Str(row, "text", "") == "") continue;
                Hit(Str(row, "text", ""), RectOf(row["absoluteRect"]), null, "Unavailable: native campaign/equipment contract is incomplete. Original files are read only.");
            }
            // On the armory, DrawNativeInventory is tried first; ShowNativeState runs for every
            // other screen, or when the inventory returns false.
            if (screen != "armory" || !DrawNativeInventory())
            ShowNativeState(screen);
        }

        /// <summary>
        /// The checks run in order: a terminal overview, then a pending chapter, then a missing
        /// primary HERC, then dirty hangar preparation, and each one returns early. Because
        /// primaryReady defaults to true, a missing flag does not block.
        /// </summary>
        void ShowBriefing() {
            if (_activeMode == "campaign" && Map(_savedOverview, "terminal") != null) { ShowNativeTerminal(); return; }
            if (ChapterBeforeBriefing()) return;
            if (_activeMode == "campaign" && Hangar() != null && !Flag(Hangar(), "primaryReady", true)) {
                ShowNotice("PRIMARY HERC REQUIRED", "Assign a completed HERC to the primary pilot under CREW. No engine inputs are admitted while the primary HERC is missing.");
                return;
            }
            if (_activeMode == "campaign" && _hangarPreparationDirty) { PrepareHangarBriefing(); return; }
            ResetScreen("briefing", "service-base.png"); AddTabs("briefing");
            if (_activeMode == "instant-action" && _instantFacts != null) {
                // The seed defaults to 0 when the Instant Action facts lack one.
                DrawParagraph(Str(_instantFacts, "nativeResource", "") + "\nNative Instant Action inputs prepared.\nClock seed: " + Num(_instantFacts, "seed", 0) + ".\nLoadout available under WEAPONS.\n" + (RuntimePermission() ? "Campaign ready." : "Open the game from its launcher.") + "\nNo campaign progression is applied.", new Rect(24, 68, 584, 160));
                TextButton("Rock & Roll >", new Rect(432, 439, 184, 21), () => StartNativeSession(false), "C53 launch gate. Native label; adapted position. No engine starts without authorization and the complete preflight.");
                TextButton("VERIFY INPUTS", new Rect(24, 439, 184, 21), VerifyInstantPreflight, "Read-only C53 preflight. This does not grant engine authorization.");
            } else if (_activeMode == "campaign" && _savedOverview != null) DrawNativeMission();
            else ShowNotice("CAMPAIGN BRIEFING", "No campaign or Instant Action state is prepared. No unrelated C1 video is assigned to a mission. Local videos remain available with F2.");
        }

        void ShowSaves() {
            // _saveReturnToMain must be read before ResetScreen replaces _screen. Slot selection
            // resets to −1 and a placeholder stays on screen while the slots load.
            _saveReturnToMain = _screen == "main-menu"; ResetScreen("save", "bay-84.png"); _saveNameSlot = -1;
            DrawParagraph("Loading private saved games...", new Rect(154, 163, 330, 36));
            LoadNativeSlots();
        }

        /// <summary>
        /// The flag is set only for the duration of ShowNotice and is cleared in finally even if
        /// that call throws; the resulting notice shows PLEASE WAIT with no ACCEPT button.
        /// </summary>
        void ShowLoading(string title, string text) {
            _drawProgressNotice = true;
            try { ShowNotice(title, text); } finally { _drawProgressNotice = false; }
        }

        /// <summary>
        /// Any open notice is closed first, and pad hits parented outside the main canvas are
        /// dropped. The overlay is a full 640×480 canvas of black at alpha 80 that covers the
        /// screen, holding a 520×146 plate at (60,167).
        /// </summary>
        internal void ShowNotice(string title, string text) {
            CloseNotice(); _noticeIsLoading = _drawProgressNotice;
            PadRelease();
            // Preserve the stable base title tabs; temporary modal controls carry a different Canvas parent.
            _padHits.RemoveAll(h => !ReferenceEquals(h.Element.Parent, _canvas));
            _notice = new Canvas { Width = 640, Height = 480, Background = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)) };
            _canvas.Children.Add(_notice);
            var plate = new Border { Width = 520, Height = 146, Background = Brushes.Black, BorderBrush = new SolidColorBrush(Palette(21)), BorderThickness = new Thickness(1) };
            Canvas.SetLeft(plate, 60); Canvas.SetTop(plate, 167); _notice.Children.Add(plate);
            DrawText(title, new Rect(68, 171, 504, 18), target: _notice);
            DrawNoticeBody(text, new Rect(72, 196, 496, 81));
            if (_noticeIsLoading) DrawText("PLEASE WAIT", new Rect(272, 287, 96, 16), target: _notice);
            else TextButton("ACCEPT", new Rect(272, 287, 96, 16), CloseNotice, target: _notice);
        }
        /// <summary>
        /// Even with no notice open it resets the scrap-quantity editing flag and the notice scroll
        /// state.
        /// </summary>
        void CloseNotice() {
            PadRelease();
            _padHits.RemoveAll(h => !ReferenceEquals(h.Element.Parent, _canvas));
            _scrapQuantityEditing = false;
            if (_notice != null) _canvas.Children.Remove(_notice);
            _notice = null; _noticeIsLoading = false; _noticeScroll = null; _noticeLines = null;
        }
        void ShowMediaLibrary() {
            // This is read before ResetScreen. When the media screen redraws itself after a
            // setting change, or is reached back from its video archive, the earlier return
            // target is kept so BACK does not lead back to media or the archive.
            _beforeMedia = _screen == "media" || _screen == "cinematic-archive" ? _beforeMedia : _screen;
            ResetScreen("media", "extension-media.png");
            var assets = new[] { "intr_pt1", "intr_pt2", "c1", "pt2" };
            // id is copied per iteration so each button plays its own clip, and playback then
            // returns to this screen.
            for (int i = 0; i < assets.Length; i++) { string id = assets[i];
                TextButton(id.ToUpperInvariant(), new Rect(87, 192 + i * 25, 175, 19), () => PlayClips(new[] { id }, ShowMediaLibrary, new Rect(0, 0, 640, 480)), "Resurrection extension; modern player, no MCI.");
            }
            TextButton("PROFILE: ORIGINAL", new Rect(284, 195, 262, 19), null, "Original Sierra and Dynamix media.");
            // Each press adds 0.25 and wraps to 0 once at 1, clamped at 1: from the default 0.85
            // it goes to 1.0, then 0, then 0.25. The screen is redrawn to show the new value.
            TextButton("VOLUME " + Math.Round(Volume("mediaVolume", 0.85) * 100) + "%", new Rect(284, 220, 262, 19), () => { double v = Volume("mediaVolume", 0.85); _settings["mediaVolume"] = v >= 1 ? 0.0 : Math.Min(1, v + 0.25); SaveSettings(); ShowMediaLibrary(); });
            // The music volume follows the same cycle from 0.5 (0.75, 1.0, 0) and updates the
            // playing music before redrawing.
            TextButton("MUSIC " + Math.Round(Volume("musicVolume", 0.5) * 100) + "%", new Rect(284, 245, 262, 19), () => { double v = Volume("musicVolume", 0.5); _settings["musicVolume"] = v >= 1 ? 0.0 : Math.Min(1, v + 0.25); SaveSettings(); UpdateMusic(); ShowMediaLibrary(); });
            // The track toggles from 1 to 2, and any value other than 1 becomes 1.
            TextButton("TRACK " + (int)Num(_settings, "musicTrack", 1), new Rect(284, 270, 262, 19), () => { _settings["musicTrack"] = Num(_settings, "musicTrack", 1) == 1 ? 2 : 1; SaveSettings(); RestartMusic(); ShowMediaLibrary(); });
            // animateHangar is set in memory only; the main menu is drawn before the opening
            // starts over it.
            TextButton("NATIVE OPENING PREVIEW", new Rect(90, 310, 450, 17), () => { _settings["animateHangar"] = true; Navigate("main-menu"); StartHangarOpening(); }, "Native frame order is proven; exact original timing is not. Preview uses a separate 60 Hz presentation clock and is not auto-enabled.");
            // BACK goes through Navigate, so its guards apply and an unknown stored name throws.
            TextButton("BACK", new Rect(163, 343, 100, 16), () => Navigate(_beforeMedia));
            TextButton("ENGINE STATUS", new Rect(379, 343, 100, 16), () => ShowNotice("DBSIM ADAPTER", RuntimePermission() ? "Native snapshot rechecked before every run. C42 engine fixes retained. Verified campaign results update the private save only; unknown or terminal results stay held." : "Engine disabled or current controlled validation complete. No UAC, ES or VSHELL will be started."));
            TextButton("ORIGINAL VIDEO ARCHIVE", new Rect(87, 405, 466, 17), ShowCinematicArchive);
            TextButton("PROJECT CREDITS", new Rect(87, 432, 466, 17), () => ShowNotice("PROJECT CREDITS", "Jane Roe — creator and development lead. Northwind Works. https://northwind.example — Unofficial project. Original game: Dynamix / Sierra."));
            // Both checkpoint buttons pass a fixed action name to PrivateCheckpointAction.
            TextButton("SAVE PRIVATE COPY", new Rect(87, 375, 220, 17), () => PrivateCheckpointAction("save-copy"), "Restoration tool: first free native user slot in the isolated C59 workspace. Never overwrites a slot or original save.");
            TextButton("UNDO PRIVATE CHECKPOINT", new Rect(323, 375, 230, 17), () => PrivateCheckpointAction("undo"), "Restoration tool: a new rollback revision; no original campaign files are modified.");
        }
    }
}
