/*
 * Runs the campaign hangar screens, the training, demo and instant-action modes, and the private
 * settings file for the main window. Hangar edits go through ChangeHangar, which builds a command
 * line for the hangar worker script, awaits RunPreparationWorker, swaps in the returned overview
 * and redraws through ShowManagement. Most async entry points refuse to start while
 * _nativePreparing, _sessionPreparing or _sessionActive is set, and each worker call sets
 * _nativePreparing and clears it in finally, so worker runs do not overlap. Independent modes are
 * prepared by a separate service, and their files are then checked against a manifest and SHA
 * hashes before a session may start. Settings remember their on-disk text so that a write can
 * detect an edit made elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EarthSiege2.Resurrection {
    internal sealed partial class MainWindow : Window {
        /// <summary>
        /// Returns silently while any preparation or session is running, while closing, or when the
        /// selected entry does not allow stripping. The bay index and overview revision are
        /// captured now so the confirmation can be checked against them later.
        /// </summary>
        private void ConfirmStripWeapons(Dictionary<string, object> selected) {
            if (_nativePreparing || _sessionPreparing || _sessionActive || _closing || !Flag(selected, "stripWeaponsAllowed", false)) return;
            int bay = (int)Num(selected, "index", 0); string revision = Str(_savedOverview, "revision", "");
            bool consumed = false;
            ShowNotice("STRIP WEAPONS", "Strip current loadout from HERC?");
            ConfirmYesNo(() => {
                // The consumed flag lets the confirmation act at most once, even if the yes
                // callback fires twice.
                if (consumed) return;
                consumed = true;
                // Drops the confirmation if the mode, the selected bay or the saved revision
                // changed while the dialog was open, or if no revision was known. This keeps a
                // stale dialog from stripping a different or newer state.
                if (_activeMode != "campaign" || _hangarIndex != bay || Str(_savedOverview, "revision", "") != revision || String.IsNullOrEmpty(revision)) return;
                BeginHangar("strip-weapons", "weapons");
            });
        }

        /// <summary>
        /// Draws the weapons panel at fixed pixel positions: a preview of the weapon on the current
        /// hardpoint, up to three description lines, and a two-column page of the stock choices for
        /// that hardpoint.
        /// </summary>
        private void DrawFaithfulWeapons(Dictionary<string, object> h, Dictionary<string, object> selected, bool ready) {
            Border frame = new Border { Width = 386, Height = 379, Background = Brushes.Black };
            Canvas.SetLeft(frame, 245); Canvas.SetTop(frame, 64);
            _canvas.Children.Add(frame);
            Dictionary<string, object>[] slots = Rows(selected, "equipment").ToArray();
            if (slots.Length == 0) return;
            // Clamps the hardpoint into range after the slot list changes. With 4 slots and
            // _hardpoint 7, the result is 3.
            _hardpoint = Math.Max(0, Math.Min(_hardpoint, slots.Length - 1));
            int ident = (int)Num(slots[_hardpoint], "ident", 0);
            var card = Map(_hercComposition, "weaponCards"); var selectedCard = card == null ? null : Map(card, ident.ToString());
            // The card's frame number picks the preview image, and the card's x and y are offsets
            // from the frame origin at 247,69.
            if (selectedCard != null) { double f = Num(selectedCard, "frame", 0); var hercImage = ImageFile("herc-preview/weapon-" + f + ".png"); AddImage("herc-preview/weapon-" + f + ".png", new Rect(247 + Num(selectedCard, "x", 0), 69 + Num(selectedCard, "y", 0), hercImage.PixelWidth, hercImage.PixelHeight)); }
            Border details = new Border { Width = 380, Height = 48, Background = new SolidColorBrush(Palette(19)) };
            Canvas.SetLeft(details, 248); Canvas.SetTop(details, 190);
            _canvas.Children.Add(details);
            Border list = new Border { Width = 380, Height = 17, Background = new SolidColorBrush(Palette(20)) };
            Canvas.SetLeft(list, 248); Canvas.SetTop(list, 244);
            _canvas.Children.Add(list);
            // The first description line gets a 14-pixel row and later lines get 12. The y
            // positions come from the fixed ys table.
            if (Map(_hercComposition, "weaponDescriptions").TryGetValue(ident.ToString(), out object desc)) { var lines = ((System.Collections.IEnumerable)desc).Cast<object>().Select(Convert.ToString).ToArray(); int[] ys = { 191, 205, 217 }; for (int i = 0; i < lines.Length; i++) DrawText(lines[i], new Rect(248, ys[i], 380, i == 0 ? 14 : 12), "FONT2", 41, true); }
            DrawText("Weapons Inventory", new Rect(248, 244, 380, 17), "FONT2", 41, true);
            int[] choices = ((System.Collections.IEnumerable)slots[_hardpoint]["choices"]).Cast<object>().Select(Convert.ToInt32).ToArray();
            // Keeps the page start so that a full page of 24 still fits. With 30 choices the
            // largest offset is 6, so the ">" step to 24 is pulled back to 6 on the redraw, and
            // the second page shows choices 6 to 29.
            _stockOffset = Math.Max(0, Math.Min(_stockOffset, Math.Max(0, choices.Length - 24)));
            // Fills column-first, 12 rows per column: i=13 gives column 1, row 1, at x 443 and y
            // 280. Ident 0 is the "None" entry and shows no stock count.
            for (int i = 0; i < Math.Min(24, choices.Length - _stockOffset); i++) { int id = choices[i + _stockOffset], column = i / 12, row = i % 12; int colX = 253 + column * 190, top = 266 + row * 14; string name = id == 0 ? "None" : NativeName("weapons", id); var stockRow = Rows(h, "stock").FirstOrDefault(x => Num(x, "ident", 0) == id);
                DrawText(name, new Rect(colX, top, 163, 14), "FONT2", 41, false); if (id != 0) DrawText(Num(stockRow, "count", 0).ToString(), new Rect(colX + 164, top, 20, 14), "FONT2", 41, false);
                // Rows are clickable only when the HERC is ready. A click sends equip with the
                // chosen ident, and ChangeHangar adds the current hardpoint as the slot.
                Hit(id == 0 ? "REMOVE" : name, new Rect(colX, top, 186, 14), ready ? () => BeginHangar("equip", "weapons", id) : (Action)null, null, null, "GM_69.WAV"); }
            TextButton("STRIP WEAPONS", new Rect(516, 447, 109, 16), ready && Flag(selected, "stripWeaponsAllowed", false) ? () => ConfirmStripWeapons(selected) : (Action)null);
            // Steps back with wraparound, (h + n - 1) % n, so with 4 slots it goes from 0 to 3.
            // The stock page resets because each hardpoint has its own choice list.
            TextButton("<", new Rect(366, 447, 15, 16), () => { _hardpoint = (_hardpoint + slots.Length - 1) % slots.Length; _stockOffset = 0; ShowManagement("weapons"); });
            TextButton(">", new Rect(386, 447, 15, 16), () => { _hardpoint = (_hardpoint + 1) % slots.Length; _stockOffset = 0; ShowManagement("weapons"); });
            // Shows the hardpoint number one-based.
            ClearNativeRegion(new Rect(402, 447, 23, 16)); DrawText((_hardpoint + 1).ToString(), new Rect(404, 447, 18, 16), "FONT2", 41, true);
            // The paging arrows appear only when there are more than 24 choices, and each arrow is
            // enabled only when a page exists in its direction.
            if (choices.Length > 24) { TextButton("<", new Rect(583, 245, 18, 15), _stockOffset > 0 ? () => { _stockOffset = Math.Max(0, _stockOffset - 24); ShowManagement("weapons"); } : (Action)null); TextButton(">", new Rect(607, 245, 18, 15), _stockOffset + 24 < choices.Length ? () => { _stockOffset += 24; ShowManagement("weapons"); } : (Action)null); }
        }

        private Dictionary<string, object> Hangar() { return Map(_savedOverview, "hangar"); }
        /// <summary>
        /// Returns "EMPTY" when no HERC in the hangar has that index; otherwise returns the native
        /// name of its type.
        /// </summary>
        private string HercLabel(int i) {
            var herc = Rows(Hangar(), "hercs").FirstOrDefault(h => Num(h, "index", 0) == i);
            return herc == null ? "EMPTY" : NativeName("hercs", (int)Num(herc, "type", 0));
        }
        /// <summary>
        /// Changing bays resets the hardpoint and the stock page so that they cannot point past the
        /// new HERC's slots.
        /// </summary>
        private void SelectBay(int i, string screen) { _hangarIndex = i; _hardpoint = 0; _stockOffset = 0; ShowManagement(screen); }

        /// <summary>
        /// Returns false only when not in a campaign or when the overview has no hangar. Otherwise
        /// it draws the requested screen and returns that screen's result.
        /// </summary>
        private bool DrawHangar(string screen) {
            if (_activeMode != "campaign" || Hangar() == null) return false;
            var h = Hangar();
            // -1 means no bay has been chosen yet, so the saved overview's selectedHerc is used.
            if (_hangarIndex == -1) _hangarIndex = (int)Num(h, "selectedHerc", 0);
            var hangarHerc = Rows(h, "hercs").FirstOrDefault(x => Num(x, "index", 0) == _hangarIndex);
            // The HERC counts as ready only when its status is exactly 100. Most edits are enabled
            // only when it is ready.
            bool ready = hangarHerc != null && Num(hangarHerc, "status", 0) == 100;
            if (screen != "armory") DrawOriginalSquad(h, hangarHerc, screen);
            if (screen == "repair") return DrawRepair(h, hangarHerc, ready);
            if (screen == "weapons") {
                if (hangarHerc == null) { DrawParagraph("Select a completed HERC.", new Rect(255, 180, 320, 30)); return true; }
                DrawFaithfulWeapons(h, hangarHerc, ready);
            } else if (screen == "build") DrawNativeBuild(h, hangarHerc);
            else if (screen == "crew") DrawCrew(h, hangarHerc, ready);
            else if (screen == "armory") return DrawArmory(h);
            return true;
        }

        /// <summary>
        /// Fire-and-forget wrapper for UI callbacks. The task is kept in _hangarTask so other code
        /// can await the operation.
        /// </summary>
        private async void BeginHangar(string action, string screen, int value = 0) {
            var task = ChangeHangar(action, screen, value);
            _hangarTask = task;
            await task;
        }

        private async Task<bool> ChangeHangar(string action, string screen, int value) {
            if (_nativePreparing || _sessionPreparing || _sessionActive) return false;
            _nativePreparing = true;
            bool strip = action == "strip-weapons", committed = false;
            // A fresh request id and the current revision are sent with the request. The revision
            // lets the worker reject work based on a stale overview, and the same request id is
            // reused for the strip-status query after a failed strip.
            string request = Guid.NewGuid().ToString("D"), revision = Str(_savedOverview, "revision", "");
            string worker = Quote(Path.Combine(_root, "c65/hangar.py"));
            if (screen == "crew") ShowLoading("SAVING FORMATION", "Writing the selected native crew assignment...");
            try {
                // Pilot selection for a bay that holds no HERC is sent with index -1 instead of
                // the bay number.
                int actualHangarIndex = (action == "crew-select-pilot" || action == "crew-manage-select-pilot") && !Rows(Hangar(), "hercs").Any(h => Num(h, "index", 0) == _hangarIndex) ? -1 : _hangarIndex;
                // Every action gets index, revision and request id; the lines below add the extra
                // flags each action needs.
                string args = worker + " " + action + " --index " + actualHangarIndex + " --revision " + Quote(revision) + " --request-id " + request;
                if (action.StartsWith("crew-")) args += " --slot " + _crewOrder + " --ident " + value;
                if (action == "equip") args += " --slot " + _hardpoint + " --ident " + value;
                if (action == "repair-component") args += " --kind " + _repairCategory + " --slot " + _repairComponent;
                if (action == "manufacture" || action == "decrease-manufacture" || action == "cancel-manufacture" || action == "stock-mode") args += " --ident " + value;
                if (action == "repair-mode") args += " --ident " + value;
                if (action == "build") args += " --kind " + value;
                // Both scrap actions also pass the hangar's current restockMode as --kind.
                if (action == "scrap-stock") args += " --ident " + value + " --kind " + Num(Hangar(), "restockMode", 0);
                if (action == "scrap-stock-quantity") args += " --ident " + value + " --quantity " + _scrapQuantity + " --kind " + Num(Hangar(), "restockMode", 0);
                var result = await RunPreparationWorker(args);
                // A strip counts as done only when the worker reports the disposition "committed";
                // anything else is handled as a failure.
                if (strip && Str(result, "stripDisposition", "") != "committed") throw new InvalidDataException("STRIP WEAPONS did not confirm publication.");
                // Success discards any prepared mission, because the hangar state it was built
                // from has changed.
                committed = strip; _savedOverview = Map(result, "overview"); _preparedId = null; _selectedMission = false;
                _nativePreparing = false; _hangarPreparationDirty = true;
                if (!_closing) ShowManagement(screen);
                return true;
            } catch (Exception ex) {
                RecordError(ex);
                // For actions other than a strip, a failure only shows the message and leaves the
                // saved overview as it was.
                if (!strip) { if (!_closing) ShowNotice("HANGAR REFUSED", ex.Message); return false; }
                // After a failed strip, the outcome on disk is uncertain. The prepared mission is
                // dropped and the worker is asked what happened to this request id.
                _preparedId = null; _selectedMission = false; _hangarPreparationDirty = true; string disposition = committed ? "committed" : "unknown";
                try {
                    var status = await RunPreparationWorker(worker + " strip-status --revision " + Quote(revision) + " --request-id " + request);
                    // The queried disposition is used only if this method had not already seen the
                    // strip commit. A failed status query leaves "unknown".
                    if (!committed) disposition = Str(status, "stripDisposition", "");
                    if (Str(status, "stripDisposition", "") == "committed") _savedOverview = Map(status, "overview");
                } catch (Exception e) { RecordError(e); }
                // "unchanged" means nothing was written, so the old overview stays valid.
                if (disposition == "unchanged") { if (!_closing) ShowNotice("STRIP NOT SAVED", ex.Message); return false; }
                // In every other case the overview is cleared so stale data is not shown. Returns
                // true only when the strip is known to have been committed.
                _savedOverview = null; if (!_closing) ShowNotice(disposition == "committed" ? "STRIP SAVED" : "STRIP STATUS UNKNOWN", "Reopen Continue to refresh the saved hangar. Do not repeat the operation."); return disposition == "committed";
            } finally { _nativePreparing = false; }
        }

        private async void PrepareHangarBriefing() {
            var task = RefreshHangarBriefing();
            _hangarBriefingTask = task;
            await task;
        }

        /// <summary>
        /// Shows a placeholder briefing screen while PrepareCampaignResume runs. On refusal it
        /// returns to the bay and explains that the hangar edits are already saved.
        /// </summary>
        private async Task<bool> RefreshHangarBriefing() {
            if (_nativePreparing || _sessionPreparing || _sessionActive) return false;
            ResetScreen("briefing", "service-base.png"); AddTabs("briefing"); DrawParagraph("Preparing mission...", new Rect(24, 68, 584, 40));
            if (!await PrepareCampaignResume(false, null, 0)) { if (!_closing) ShowBay(); if (!_closing) ShowNotice("PREPARATION REFUSED", "The private hangar changes are saved. Reopen Continue to retry. No simulator was started."); return false; }
            if (!_closing) ShowBriefing();
            return true;
        }

        private void ConfirmStockScrap(Dictionary<string, object> item) {
            // Records which stock ident to scrap, then hands off to ArmoryScrap.
            _armoryIdent = (int)Num(item, "ident", 0); ArmoryScrap();
        }

        /// <summary>
        /// Applies a finished simulator session to the campaign through the worker's reconcile
        /// command and sets the message shown on return. Unlike the hangar edits, it does not check
        /// the busy flags first.
        /// </summary>
        private async Task ReconcileCampaignReturn(string sessionId) {
            _nativePreparing = true;
            try {
                var result = await RunPreparationWorker(Quote(Path.Combine(_root, "c65/hangar.py")) + " reconcile --session " + Quote(sessionId));
                // Recorded before the branches so that the catch message can tell whether
                // progression was already saved when a later step failed.
                _campaignReturnApplied = Flag(result, "campaignUpdated", false);
                _cinematicReturn = Map(result, "cinematicReturn"); BindMissionReport(Map(result, "missionReport"));
                if (Map(result, "terminal") != null) {
                    _savedOverview = Map(result, "overview"); _preparedId = null; _selectedMission = false;
                    // nativeEndState 1 gives the completion text; any other terminal state gives
                    // the archived-outcome text.
                    _campaignReturnMessage = Num(Map(result, "terminal"), "nativeEndState", 0) == 1 ? "Native campaign complete. Final checkpoint saved; no successor mission." : "Native terminal outcome archived. The preceding checkpoint is preserved, without applying returned rewards.";
                } else if (Flag(result, "quarantined", false)) {
                    // A quarantined result shows the worker's reason and leaves the overview
                    // untouched.
                    _campaignReturnMessage = Str(result, "reason", "");
                } else {
                    // The old overview is cleared before the status reload, so a failed reload
                    // leaves no stale hangar.
                    _preparedId = null; _selectedMission = false; _hangarPreparationDirty = true; _savedOverview = null;
                    _savedOverview = await RunPreparationWorker(Quote(Path.Combine(_root, "c65/hangar.py")) + " status");
                    _nativeMission = Str(_savedOverview, "nativeMission", "");
                    _campaignReturnMessage = Flag(result, "alreadyApplied", false) ? "Verified result already published; no duplicate application." : "Verified native progression saved. Continue prepares the next mission.";
                }
            } catch (Exception ex) {
                _campaignReturnMessage = (_campaignReturnApplied ? "Native progression saved; frontend refresh failed: " : "Result retained; private publication refused: ") + ex.Message;
            } finally { _nativePreparing = false; }
        }

        /// <summary>
        /// Simulates a left-click release on the one notice button at this x and y 287. Single
        /// throws if there is no matching border or more than one.
        /// </summary>
        private void ActivateHangarNotice(double x) { _notice.Children.OfType<Border>().Single(b => Canvas.GetLeft(b) == x && Canvas.GetTop(b) == 287).RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent }); }

        private bool IndependentMode { get { return _activeMode == "instant-action" || _activeMode == "training" || _activeMode == "demo"; } }
        private string IndependentService(string action) { return Quote(BetaPaths.Runtime(_root, "independent_modes.py")) + " " + action; }
        /// <summary>
        /// Builds one flag per setting, with missing values as 0, for example "--ammo 1 --damage 0
        /// --difficulty 2 --time 0 --herc 3".
        /// </summary>
        private string TrainingArguments() { return string.Join(" ", new[]{"ammo","damage","difficulty","time","herc"}.Select(n => "--" + n + " " + (int)Num(_trainingSettings, n, 0))); }

        /// <summary>
        /// Starts a session only if preparation succeeded and the window is not closing. Without
        /// the launch permission it shows a notice and prepares nothing.
        /// </summary>
        private async void BeginIndependent(string mode) {
            if (_nativePreparing || _sessionPreparing || _sessionActive || _cinematicEventActive) return;
            if (!CleanPermission()) { ShowNotice("MISSION NOT AVAILABLE", "Open EarthSiege II: Resurrection from its installed shortcut."); return; }
            _independentTask = PrepareIndependent(mode);
            if (await _independentTask && !_closing) StartSession(false);
        }

        private async Task<bool> PrepareIndependent(string mode) {
            _nativePreparing = true;
            ShowLoading(mode == "demo" ? "DEMO STARTING" : "MISSION STARTING", "Preparing original independent resources...");
            try {
                string arguments = IndependentService("prepare --mode " + mode);
                // Training also sends the chosen scenario index and all five settings.
                if (mode == "training") arguments += " --index " + _trainingIndex + " " + TrainingArguments();
                var result = await RunWorker(arguments); if (_closing) return false;
                // The ids are stored first because IndependentInputsValid reads them from the
                // fields. The catch clears _preparedId if they fail.
                var p = Map(result, "preparation"); _activeMode = mode; _preparedId = Str(p, "preparationId", ""); _nativeMission = Str(p, "missionId", ""); _nativeState = Str(p, "stateId", "");
                if (!IndependentInputsValid()) throw new InvalidDataException("Independent inputs failed verification");
                _instantFacts = Map(p, "facts"); _selectedMission = true; CloseNotice();
                return true;
            } catch (Exception ex) { RecordError(ex); _selectedMission = false; _preparedId = null; ShowNotice("MODE UNAVAILABLE", ex.Message); return false; }
            finally { _nativePreparing = false; }
        }

        private bool IndependentInputsValid() {
            // The id must be exactly 16 hex characters. This also keeps path separators and ".."
            // out of the directory name built below.
            if (string.IsNullOrEmpty(_preparedId) || _preparedId.Length != 16 || _preparedId.Any(c => !Uri.IsHexDigit(c))) return false;
            // Adds a trailing separator so the prefix test on each file cannot accept a sibling
            // folder whose name starts with the same id.
            string root = Path.GetFullPath(Path.Combine(UserData, "modes/p", _preparedId)); if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            var m = ReadMap(Path.Combine(root, "manifest.json")); if (m == null || Str(m, "mode", "") != _activeMode || Str(m, "missionId", "") != _nativeMission || Str(m, "stateId", "") != _nativeState) return false;
            // The prepared manifest must have the same SHA as modes/prepared.json, which ties this
            // folder to the most recent preparation.
            if (!File.Exists(Path.Combine(UserData, "modes/prepared.json")) || Sha(Path.Combine(root, "manifest.json")) != Sha(Path.Combine(UserData, "modes/prepared.json"))) return false;
            var files = Map(m, "files");
            string[] expected = _activeMode == "demo" ? new[] { "DATA/script.dat", "DATA/player.mec", "DATA/mission.var", "DATA/restore.dat", "DATA/object.str", "TAPES/prefs.cfg", "TAPES/keyjoy.cfg", "TAPES/DEMOLIST.STR" } : new[] { "DATA/script.dat", "DATA/player.mec", "DATA/mission.var", "DATA/MISSION.STR" };
            // The manifest must list exactly the expected files for the mode, with nothing missing
            // and nothing extra; order does not matter.
            if (files == null || !files.Keys.OrderBy(k => k).SequenceEqual(expected.OrderBy(k => k))) return false;
            // Each file must resolve inside the preparation folder, exist, and match both the
            // recorded sha256 and the byte count.
            foreach (var item in files) { string f = Path.GetFullPath(Path.Combine(root, item.Key)); var meta = item.Value as Dictionary<string, object>; if (!f.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(f) || Sha(f) != Str(meta, "sha256", "") || new FileInfo(f).Length != Num(meta, "bytes", 0)) return false; }
            return true;
        }

        /// <summary>
        /// Clears every piece of independent-mode state so a later campaign or mode starts fresh.
        /// </summary>
        private void ReturnIndependent() { _activeMode = null; _selectedMission = false; _preparedId = null; _instantFacts = null; ShowMain(); }

        private async void OpenTraining() {
            if (_nativePreparing || _sessionActive || _sessionPreparing) return;
            _independentTask = LoadTraining();
            await _independentTask;
        }

        private async Task<bool> LoadTraining() {
            _nativePreparing = true;
            try {
                // Settings are fetched from the service only once and then reused, so edits made
                // on the screen survive redraws.
                if (_trainingSettings == null) _trainingSettings = Map(await RunWorker(IndependentService("status")), "settings"); if (_closing) return false;
                DrawTraining();
                return true;
            }
            catch (Exception ex) { ShowNotice("TRAINING UNAVAILABLE", ex.Message); return false; }
            finally { _nativePreparing = false; }
        }

        private async void LeaveTraining() {
            if (_nativePreparing) return;
            _nativePreparing = true;
            // Saves the current settings as preferences. The main menu is shown only if the save
            // succeeded; otherwise the notice appears and the user stays on the training screen.
            try { await RunWorker(IndependentService("preferences ") + TrainingArguments()); if (!_closing) ShowMain(); }
            catch (Exception ex) { ShowNotice("TRAINING PARAMETERS", ex.Message); }
            finally { _nativePreparing = false; }
        }

        /// <summary>
        /// Rebuilds the whole training screen on every change. Row positions come from the layout's
        /// practice screen, and the labels come from constants.json.
        /// </summary>
        private void DrawTraining() {
            ResetScreen("training", "practice-native-layout.png");
            var c = ReadMap(Path.Combine(_root, "modes/data/constants.json"));
            string[] labels = ((System.Collections.IEnumerable)c["labels"]).Cast<object>().Select(Convert.ToString).ToArray();
            // Lists the eight scenarios. captured gives each button its own index, and ">" marks
            // the current one.
            for (int i = 0; i < 8; i++) { int captured = i; var row = new Rect(97, 209 + i * 12, 187, 13); TextButton(labels[i], row, () => { _trainingIndex = captured; DrawTraining(); }); if (_trainingIndex == i) DrawText(">", new Rect(85, row.Y, 10, 13), "FONT2", 41, true); }
            var screen = Map(Map(_layout, "screens"), "practice"); var rows = Rows(screen, "rows");
            string[] order = { "damage", "ammo", "difficulty", "time", "herc" };
            string[] captions = { "Damage", "Ammo", "Mission Difficulty", "Time of Day", "Herc Type" };
            string[][] values = { new[] { FidelityString(296), FidelityString(297) }, new[] { FidelityString(298), FidelityString(299) }, Enumerable.Range(53, 4).Select(FidelityString).ToArray(), new[] { FidelityString(300), FidelityString(301) }, ((System.Collections.IEnumerable)c["hercLabels"]).Cast<object>().Select(Convert.ToString).ToArray() };
            // Each option cycles modulo its value count, so difficulty, with four values, goes
            // from 3 to 0. The HERC type can be edited only for scenario index 4 and above; lower
            // scenarios keep their own HERC and show a tooltip saying so.
            for (int i = 0; i < order.Length; i++) { string name = order[i]; string[] choices = values[i]; bool editable = name != "herc" || _trainingIndex >= 4; var source = rows.First(x => Str(x, "name", "") == name); var caption = RectOf(source["absoluteRect"]); var value = new Rect(446, 216 + i * 22, 104, 18); ClearNativeRegion(caption); ClearNativeRegion(value); Action next = editable ? () => { _trainingSettings[name] = ((int)Num(_trainingSettings, name, 0) + 1) % choices.Length; DrawTraining(); } : (Action)null; TextButton(captions[i], caption, next); TextButton(choices[(int)Num(_trainingSettings, name, 0)], value, next, editable ? "Select the next native value." : "This basic scenario supplies its original HERC."); }
            string[] captionsPipe = { "Main Menu", "Begin Mission" };
            // "Main Menu" saves the preferences through LeaveTraining; "Begin Mission" calls
            // StartTrainingMission.
            for (int i = 0; i < captionsPipe.Length; i++) { string caption = captionsPipe[i]; var source = rows.First(x => Str(x, "name", "") == caption); var bounds = RectOf(source["absoluteRect"]); ClearNativeRegion(bounds); TextButton(caption, bounds, caption == "Main Menu" ? LeaveTraining : (Action)(() => StartTrainingMission())); }
        }

        private string SettingsPath { get { return Path.Combine(BetaPaths.Data(_root), "user-data", "settings.json"); } }

        /// <summary>
        /// Keeps the exact file text in _settingsOnDisk for the change check in
        /// WritePrivateSettings. A stored fullScreen key is removed and written back at once. A
        /// missing file starts empty settings, and JSON that deserializes to null throws.
        /// </summary>
        private void LoadPrivateSettings() { string p = SettingsPath; if (File.Exists(p)) { string before = File.ReadAllText(p, Encoding.UTF8); _settings = _json.Deserialize<Dictionary<string, object>>(before); if (_settings == null) throw new InvalidDataException("Invalid private settings"); _settingsOnDisk = before; if (_settings.Remove("fullScreen")) WritePrivateSettings(); } else { _settings = new Dictionary<string, object>(); _settingsOnDisk = null; } }
        /// <summary>
        /// Throws if the file text differs from what was last loaded or written. It skips the write
        /// when nothing would change: there is no file and the settings are empty, or the stored
        /// and current settings serialize the same. After writing, it re-reads the file so the next
        /// check compares against the new text.
        /// </summary>
        private void WritePrivateSettings() { string p = SettingsPath; string current = File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : null; if (!String.Equals(current, _settingsOnDisk, StringComparison.Ordinal)) throw new IOException("Private settings changed since load; the other copy was preserved."); if (current == null ? _settings.Count == 0 : _json.Serialize(_json.Deserialize<Dictionary<string, object>>(current)) == _json.Serialize(_settings)) return; WriteJson(p, _settings); _settingsOnDisk = File.ReadAllText(p, Encoding.UTF8); }
        /// <summary>
        /// Always removes any inherited ES2R_SESSION_MENU_BYTES first, and a demo gets none.
        /// Otherwise the variable is set only when some option is not the default, as three digits
        /// for music, effects and resolution: music on, effects off and resolution 1 gives "101".
        /// Resolutions other than 0 and 1 throw.
        /// </summary>
        private void SessionMenuPreferences(ProcessStartInfo info, string mode) { if (Environment.GetEnvironmentVariable("ES2R_SESSION_MENU_BYTES") != null) info.EnvironmentVariables.Remove("ES2R_SESSION_MENU_BYTES"); if (mode == "demo") return; bool music = Flag(_settings, "musicEnabled", true), effects = Flag(_settings, "effectsEnabled", true); int resolution = (int)Num(_settings, "gameResolution", 0); if (resolution != 0 && resolution != 1) throw new InvalidDataException("Unknown Sierra resolution"); if (!music || !effects || resolution != 0) info.EnvironmentVariables["ES2R_SESSION_MENU_BYTES"] = (music ? "1" : "0") + (effects ? "1" : "0") + (resolution == 0 ? "0" : "1"); }
        /// <summary>
        /// A negative Value marks an on/off option that defaults to on; any other Value is checked
        /// by equality against the stored number.
        /// </summary>
        private bool PreferenceChecked(PreferenceOption o) { return o.Value < 0 ? Flag(_settings, o.Key, true) : Num(_settings, o.Key, 0) == o.Value; }
        /// <summary>
        /// Looks for the named hit on the notice layer if a notice is open, otherwise on the
        /// canvas, and highlights it if found.
        /// </summary>
        private void PreferenceFocus(string caption) { var h = _padHits.FirstOrDefault(x => x.Name == caption && x.Element.Parent == (UIElement)(_notice ?? _canvas)); if (h != null) PadHighlight(h); }
    }
}
