/*
 * Drives the save and restore slot screen, game audio, campaign start and resume, and the
 * read-only native-state and hangar build panels of the main window. Slot lists and campaign
 * preparations come from external worker scripts. Their results land in _savedOverview, which the
 * inventory, state and slot drawing methods later read. _nativePreparing is held while a worker
 * runs, so overlapping refreshes or preparations return early. Audio depends on InitializeAudio
 * creating the players first; RestartMusic, UpdateMusic and OnMusicEnded do nothing while _music
 * is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace EarthSiege2.Resurrection
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true when the key was consumed. It acts only on the save screen, with no notice
        /// showing and no slot refresh in progress. Enter is consumed even when the slot cannot be
        /// accepted, so it does not fall through to other handlers.
        /// </summary>
        bool NativeSaveKey(Key key)
        {
            if (_screen != "save" || _notice != null || _nativePreparing) return false;
            // Backspace edits the typed save name only in save mode; restore mode has no name to
            // edit.
            if (key == Key.Back && !_restoreSlot)
            {
                if (!string.IsNullOrEmpty(_saveName)) _saveName = _saveName.Substring(0,_saveName.Length-1);
                DrawNativeSaves(); return true;
            }
            if (key == Key.Up || key == Key.Down)
            {
                // The slot index is clamped to 0..9, so Down on slot 9 stays on 9 and Up on slot 0
                // stays on 0.
                _saveSlot = Math.Max(0,Math.Min(9,_saveSlot + (key == Key.Down ? 1 : -1)));
                DrawNativeSaves(); return true;
            }
            if (key == Key.Enter && _padHit == null)
            {
                // In restore mode, Enter needs an overview row for the highlighted slot that
                // CanRestoreNativeSlot accepts. In save mode it needs a non-empty name. It is
                // ignored while _padHit is set.
                if (_saveSlot >= 0 && (_restoreSlot ? Rows(_savedOverview,"nativeSaveSlots").Any(s => Num(s,"slot")==_saveSlot && CanRestoreNativeSlot(s)) : !string.IsNullOrEmpty(_saveName))) AcceptNativeSlot();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Keeps the task in _slotLoadTask so other code can await the refresh instead of starting
        /// another one.
        /// </summary>
        void LoadNativeSlots() { _slotLoadTask = RefreshNativeSlots(); }
        async Task<bool> RefreshNativeSlots()
        {
            // Returns false without running the worker while another preparation or any session is
            // active or being prepared.
            if (_nativePreparing || _sessionActive || _sessionPreparing) return false;
            _nativePreparing = true;
            try
            { string prior = Str(_savedOverview,"revision");
                Dictionary<string,object> overview = await RunPreparationWorker(Quote(Path.Combine(_root,"c65/hangar.py")) + " status");
                _savedOverview = overview;
                // A different revision means the saves changed underneath the cached state. The
                // remembered name slot, prepared id and mission selection are cleared, and the
                // hangar preparation is marked dirty.
                if (prior != Str(overview,"revision")) { _saveNameSlot = -1; _preparedId = null; _selectedMission = false; _hangarPreparationDirty = true; }
                // The worker may finish after the window closed or the user left the save screen;
                // redrawing is skipped then.
                if (!_closing && _screen=="save")
                {
                    var slots = Rows(overview,"nativeSaveSlots").ToArray();
                    // In restore mode, if the highlighted slot is not restorable, the cursor moves
                    // to the first restorable slot, else the first available one, else slot 0.
                    if (_restoreSlot && !slots.Any(s => Num(s,"slot") == _saveSlot && CanRestoreNativeSlot(s)))
                    {
                        var fallback = slots.FirstOrDefault(CanRestoreNativeSlot) ?? slots.FirstOrDefault(s => Flag(s,"available",false));
                        _saveSlot = fallback == null ? 0 : (int)Num(fallback,"slot");
                    }
                    DrawNativeSaves();
                }
                return true;
            }
            catch (Exception exc)
            { if (!_closing && _screen=="save") ShowNotice("SLOTS UNAVAILABLE", exc.Message); return false; }
            finally { _nativePreparing = false; }
        }
        /// <summary>
        /// Clamps a stored volume to 0..1, for example 1.4 becomes 1 and -0.2 becomes 0.
        /// </summary>
        double Volume(string key, double fallback) { return Math.Max(0,Math.Min(1,Num(_settings,key,fallback))); }
        /// <summary>
        /// Runs once, guarded by _music. Each manifest entry is hash-checked first, and a mismatch
        /// throws before _music is assigned, so a later call starts over. SHELL files are music
        /// tracks, loaded by RestartMusic; all other files become preloaded effect players.
        /// </summary>
        void InitializeAudio(bool witness = false)
        {
            if (_music != null) return;
            var manifest = ReadMap(Path.Combine(_assetRoot,"assets/native-audio/manifest.json"));
            foreach (var sound in Rows(manifest,"sounds"))
            {
                string file = Str(sound,"file"), path = Path.Combine(_assetRoot,"assets/native-audio", file);
                if (Sha(path) != Str(sound,"sha256")) throw new InvalidDataException("Native audio hash mismatch: " + file);
                if (!file.StartsWith("SHELL", StringComparison.Ordinal))
                {
                    var player = new MediaPlayer { Volume = Volume("effectsVolume", .75) };
                    // Successfully opened file names are recorded in _audioOpened. A failed open
                    // leaves the player in _effects.
                    player.MediaOpened += delegate { _audioOpened.Add(file); }; player.MediaFailed += delegate { };
                    player.Open(new Uri(path)); _effects[file] = player;
                }
            }
            _music = new MediaPlayer();
            _music.MediaEnded += delegate { OnMusicEnded(); };
            // UpdateMusic runs once the track has loaded, so playback starts only after the media
            // is open.
            _music.MediaOpened += delegate { _audioOpened.Add(_musicTrack); UpdateMusic(); };
            _music.MediaFailed += delegate { _musicPlaying = false; };
            RestartMusic();
        }
        /// <summary>
        /// Stops the current track, then loads SHELL2.WAV when musicTrack is 2 and SHELL1.WAV for
        /// any other value (1, 3 or missing). First throws if the manifest has no row for that
        /// track, and a hash mismatch throws before anything is opened.
        /// </summary>
        void RestartMusic()
        {
            if (_music == null) return; _music.Stop(); _musicPlaying = false;
            _musicTrack = Num(_settings,"musicTrack",1) == 2 ? "SHELL2.WAV" : "SHELL1.WAV";
            string path = Path.Combine(_assetRoot,"assets/native-audio",_musicTrack);
            var sound = Rows(ReadMap(Path.Combine(_assetRoot,"assets/native-audio/manifest.json")),"sounds").First(r => Str(r,"file") == _musicTrack);
            if (Sha(path) != Str(sound,"sha256")) throw new InvalidDataException("Music hash mismatch");
            _music.Volume = Volume("musicVolume",.5); _music.Open(new Uri(path)); UpdateMusic();
        }
        void UpdateMusic()
        {
            // Volume is reapplied on every call so settings changes take effect without reopening
            // the track.
            if (_music == null) return;
            _music.Volume = Volume("musicVolume",.5);
            // Music plays only when the window is not closing, no session is active, no video
            // layer is shown and music is enabled. _musicPlaying prevents repeated Play or Pause
            // calls.
            bool shouldPlay = !_closing && !_sessionActive && _videoLayer == null && Flag(_settings,"musicEnabled",true);
            if (shouldPlay && !_musicPlaying) { _music.Play(); _musicPlaying = true; }
            else if (!shouldPlay && _musicPlaying) { _music.Pause(); _musicPlaying = false; }
        }
        /// <summary>
        /// Loops the track by rewinding, under the same conditions UpdateMusic uses.
        /// </summary>
        void OnMusicEnded()
        {
            if (_music != null && !_closing && !_sessionActive && _videoLayer == null && Flag(_settings,"musicEnabled",true))
            { _music.Position = TimeSpan.Zero; _music.Play(); _musicPlaying = true; }
        }
        /// <summary>
        /// Unknown file names and disabled effects are ignored silently. Rewinding before Play
        /// makes a repeated effect restart instead of being dropped.
        /// </summary>
        void PlayEffect(string file)
        {
            MediaPlayer player; if (!Flag(_settings,"effectsEnabled",true) || !_effects.TryGetValue(file,out player)) return;
            player.Volume = Volume("effectsVolume",.75); player.Position = TimeSpan.Zero; player.Play();
        }
        void DisposeAudio()
        {
            // Nulling _music lets a later InitializeAudio build everything again.
            if (_music != null) { _music.Stop(); _music.Close(); _music = null; }
            _musicPlaying = false;
            foreach (var effect in _effects.Values) { effect.Stop(); effect.Close(); }
            _effects.Clear();
        }
        /// <summary>
        /// Rereads the file on every call; nothing is cached.
        /// </summary>
        Dictionary<string,object> ModeContract() { return ReadMap(Path.Combine(_root,"c51/native-modes.json")); }
        void VerifyInstantPreflight() { ShowNotice("PREFLIGHT LOCKED","C59 is offline only. The blocked registry preflight is not retried. No engine, UAC or system change is authorized."); }
        void ShowInstantAction() { BeginIndependent("instant-action"); }
        Task<bool> PrepareInstantAction() { return PrepareIndependent("instant-action"); }
        void ShowTraining() { OpenTraining(); }

        /// <summary>
        /// Refuses to start while a preparation, session or cinematic is running. A prepared
        /// session locks campaign changes until it closes.
        /// </summary>
        void BeginCampaignNew()
        {
            if (_nativePreparing || _sessionPreparing || _sessionActive || _cinematicEventActive) return;
            if (CampaignPreparationLocked()) { ShowNotice("SESSION PREPARED", "Campaign changes are locked until this session is closed."); return; }
            ShowPilotRegistration();
        }
        void BeginCampaignResume()
        {
            OpenCampaignPicker(false);
        }
        /// <summary>
        /// With a prepared session locked in, a plain resume reuses that exact preparation and a
        /// new campaign is refused. When createNew is set, the campaign is created and selected
        /// with UseCampaign before the continue worker runs, so the worker prepares the new
        /// campaign.
        /// </summary>
        async Task<bool> PrepareCampaignResume(bool createNew = false, string pilotName = null, int pilotSkill = 0)
        {
            if (CampaignPreparationLocked())
            { if (!createNew) return await ResumeExactPreparedCampaign(); ShowNotice("SESSION PREPARED", "Campaign changes are locked until this session is closed."); return false; }
            _nativePreparing = true;
            // The loading screen and the later bay or notices appear only when the call started
            // from the main menu.
            if (_screen=="main-menu") ShowLoading("LOADING CAMPAIGN", "Reading your campaign and verifying mission data...");
            try
            {
                if (createNew)
                {
                    var created = await RunWorker(Quote(BetaPaths.Runtime(_root,"frontend_store.py")) + " campaigns create --pilot-name " + Quote(pilotName) + " --pilot-skill " + pilotSkill);
                    // Each await is followed by a _closing check, because the window may have
                    // closed while the worker ran.
                    if (_closing) return false; UseCampaign(Str(created,"campaignId"));
                }
                var prepared = await RunPreparationWorker(Quote(Path.Combine(_root,"c65/hangar.py")) + " continue");
                if (_closing) return false;
                // hangarOnly means no mission was prepared. The overview is stored and the mission
                // selection cleared, then either the terminal view or the bay with an instruction
                // notice is shown.
                if (Flag(prepared,"hangarOnly",false))
                {
                    _savedOverview = Map(prepared,"overview"); _activeMode="campaign"; _selectedMission=false; _preparedId=null; _hangarPreparationDirty=false;
                    if (Map(_savedOverview,"terminal") != null) ShowNativeTerminal(); else { ShowBay(); ShowNotice("PRIMARY HERC REQUIRED","The native hangar is saved. Assign a completed HERC to the primary pilot under CREW before preparing a mission."); }
                    return true;
                }
                var p = Map(prepared,"preparation"); _nativeMission = Str(p,"missionId"); _nativeState = Str(p,"stateId");
                _preparedId = Str(p,"preparationId"); _activeMode="campaign";
                // Verification runs after the mission, state and preparation ids are assigned,
                // because MissionValid reads those fields.
                if (!MissionValid()) throw new InvalidDataException("Saved campaign preparation failed verification");
                _hangarPreparationDirty=false; _savedOverview = Map(prepared,"overview");
                if (_closing) return false; _activeMode="campaign"; _selectedMission=true;
                if (_screen=="main-menu") { ShowBay(); if(!createNew) ShowNotice("PRIVATE CAMPAIGN LOADED", Str(_savedOverview,"nativeMission") + ". Native campaign inputs verified. MISSION opens the controlled launch gate."); }
                return true;
            }
            catch (Exception exc) { RecordError(exc); if(!_closing && _screen=="main-menu") ShowNotice("CAMPAIGN UNAVAILABLE", exc.Message); return false; }
            finally { _nativePreparing = false; }
        }
        /// <summary>
        /// Reads the names file on each call. A missing id falls back to a placeholder, for example
        /// id 7 gives "Native ID 7".
        /// </summary>
        string NativeName(string category, int id) { return Str(Map(ReadMap(Path.Combine(_root,"c52/native-names.json")),category), id.ToString(), "Native ID " + id); }

        /// <summary>
        /// Draws only for a loaded campaign. Rows with a zero count are skipped, and each listed
        /// item moves down 14 pixels from y 88. Names wider than 98 pixels are squeezed uniformly
        /// to fit.
        /// </summary>
        bool DrawNativeInventory()
        {
            if (_activeMode != "campaign" || _savedOverview == null) return false;
            int y = 88;
            foreach (var row in Rows(_savedOverview,"inventory").Where(r => Num(r,"count") > 0))
            {
                string name = NativeName("weapons", (int)Num(row,"index"));
                var label = DrawText(name,new Rect(89,y,98,12),"FONT2",41);
                if (label.Width > 98) { label.Width = 98; label.Stretch = Stretch.Uniform; }
                Hit("Inventory: " + name,new Rect(89,y,98,12),null,name + " — native count " + Num(row,"count") + "; read only.",null,"GM_69.WAV");
                DrawText(Num(row,"count").ToString(),new Rect(193,y,40,12),"FONT2",41,true);
                y += 14;
            }
            DrawParagraph("READ ONLY\nCopied native checkpoint: " + Str(_savedOverview,"nativeMission") + ". Native stock counts; no building, scrapping or campaign changes.",new Rect(305,76,300,95),"FONT2",41);
            return true;
        }
        void ShowNativeState(string screen)
        {
            if (_activeMode == "instant-action" && _instantFacts != null)
            {
                var players = Rows(Map(_instantFacts,"player"),"records");
                string text = Str(_instantFacts,"nativeResource") + " — native IA preparation, clock seed " + Num(_instantFacts,"seed") + ".\n";
                // Equipment ids are grouped per player, so ids 3, 3, 5 become "<weapon 3> x2,
                // <weapon 5> x1".
                foreach (var p in players) text += NativeName("hercs",(int)Num(p,"herc")) + ": " + string.Join(", ",((System.Collections.IEnumerable)p["equipmentIds"]).Cast<object>().GroupBy(v => Convert.ToInt32(v)).Select(g => NativeName("weapons",g.Key) + " x" + g.Count()).ToArray()) + "\n";
                ShowNotice("NATIVE LOADOUT — READ ONLY",text + "No equipment or repair mutation. Engine validation pending.");
                return;
            }
            // The screen name chooses the detail text: crew, armory or weapons inventory counts,
            // repair quotes, or per-HERC slot usage for any other screen.
            if (_activeMode == "campaign" && _savedOverview != null)
            {
                string text = Str(_savedOverview,"nativeMission") + " — copied native checkpoint. Pilot: " + Str(Map(_savedOverview,"pilot"),"name") + ".\n";
                if (screen == "crew") text += "Pilot data read from SAV; assignment changes are unavailable.";
                else if (screen == "armory" || screen == "weapons") text += string.Join("  ",Rows(_savedOverview,"inventory").Where(r => Num(r,"count") > 0).Select(r => "ID " + Num(r,"index") + " x" + Num(r,"count")).ToArray()) + "\nNative counts only; no purchasing or equipment mutation.";
                else if (screen == "repair") text += "Repair to 100: " + string.Join(", ",Rows(_savedOverview,"repairQuotes").Select(r => "H" + Num(r,"index") + " " + Num(r,"fullRepairNativeCost")).ToArray()) + ".\nNative arithmetic, read only. Manual repair and campaign commits locked.";
                else text += string.Join("  ",Rows(_savedOverview,"hercs").Select(r => "HERC #" + Num(r,"index") + ": " + Num(r,"installed") + "/" + Num(r,"capacity") + " slots").ToArray()) + "\nBuild and progression remain locked.";
                ShowNotice("SAVED NATIVE STATE — READ ONLY",text);
                return;
            }
            // Shown when no instant-action facts or campaign overview is loaded.
            ShowNotice("READ ONLY",screen.ToUpperInvariant() + ": load the verified campaign checkpoint with CONTINUE GAME to inspect its native state. Campaign mutations remain unavailable.");
        }

        /// <summary>
        /// Loaded on first use and cached in _panelAssets afterwards.
        /// </summary>
        Dictionary<string,object> PanelAssets { get { return _panelAssets ?? (_panelAssets = ReadMap(NativePath("native-panels/panels.json"))); } }

        /// <summary>
        /// Returns how far to shift a sprite so its opaque pixels sit centered. It finds the
        /// leftmost and rightmost columns with nonzero alpha and returns the right margin minus the
        /// left margin. Example: width 10 with opaque columns 2 to 5 gives 9 - 2 - 5 = 2. A fully
        /// transparent image returns 0.
        /// </summary>
        static int MirroredCenterOffset(BitmapSource source)
        {
            var pixels = new FormatConvertedBitmap(source,PixelFormats.Bgra32,null,0);
            int width = pixels.PixelWidth, height = pixels.PixelHeight, left = width, right = -1;
            var bytes = new byte[width * height * 4];
            pixels.CopyPixels(bytes,width * 4,0);
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) if (bytes[(y*width+x)*4+3] != 0) { left = Math.Min(left,x); right = Math.Max(right,x); }
            return right < 0 ? 0 : (width - 1 - left - right);
        }
        /// <summary>
        /// Sprites are drawn at their pixel size with nearest-neighbour scaling and no hit testing,
        /// so they never intercept clicks.
        /// </summary>
        void PanelSprite(Canvas target, string file, double x, double y, bool preserveMirroredCenter = false)
        {
            var bitmap = ImageFile("native-panels/" + file);
            var image = new Image { Source = bitmap, Width = bitmap.PixelWidth, Height = bitmap.PixelHeight, Stretch = Stretch.None, IsHitTestVisible = false };
            if (preserveMirroredCenter) x += MirroredCenterOffset(bitmap);
            RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(image,x); Canvas.SetTop(image,y);
            target.Children.Add(image);
        }
        /// <summary>
        /// Walks down the thresholds while the value is at or below each one. 100 gives 14, 85
        /// gives 13, 60 gives 12, 30 gives 11, 10 gives 10, and 0 or below gives 39.
        /// </summary>
        int ConditionColor(double value)
        {
            int[] floors = { 89, 79, 59, 29, 0 }, colors = { 14, 13, 12, 11, 10, 39 };
            int index = 0; while (index < floors.Length && value <= floors[index]) index++;
            return colors[index];
        }
        /// <summary>
        /// Replaces the area with a clipped black canvas carrying a 16-pixel grid. Parts are
        /// layered in order: body, then equipment; internal view draws only the internal frame. An
        /// unknown kind leaves the area cleared and empty.
        /// </summary>
        void DrawSchematic(Dictionary<string,object> selected, int kind, Rect area, bool internalView = false)
        {
            ClearNativeRegion(area);
            var models = Map(PanelAssets,"models"); var model=Map(models,kind.ToString()); if(model==null) return;
            var target = new Canvas { Width = area.Width, Height = area.Height, ClipToBounds = true, Background = Brushes.Black };
            Canvas.SetLeft(target,area.X); Canvas.SetTop(target,area.Y); _canvas.Children.Add(target);
            for (int x = 16; x < area.Width; x += 16) target.Children.Add(new System.Windows.Shapes.Line { X1=x,Y1=0,X2=x,Y2=area.Height,Stroke=new SolidColorBrush(Palette(34)),StrokeThickness=1,IsHitTestVisible=false });
            for (int y = 16; y < area.Height; y += 16) target.Children.Add(new System.Windows.Shapes.Line { X1=0,Y1=y,X2=area.Width,Y2=y,Stroke=new SolidColorBrush(Palette(34)),StrokeThickness=1,IsHitTestVisible=false });
            Action<Dictionary<string,object>,string[],double> add = (row,frames,condition)=>{
                // Rows whose frame index falls outside the frame list are skipped.
                int frame=(int)Num(row,"frame"); if(frame<0||frame>=frames.Length)return;
                // The sprite file name gets a condition colour suffix, plus "-mirror" when flags
                // is 2. For example, frame "a.png" at condition 85 becomes "a-c13.png".
                string variant=frames[frame].Replace(".png","-c" + ConditionColor(condition) + (Num(row,"flags")==2?"-mirror":"") + ".png");
                // Only kind 3 mirrored layers 10 and 13 are re-centered with MirroredCenterOffset.
                bool centerMirror = kind == 3 && (Num(row,"layer") == 10 || Num(row,"layer") == 13) && Num(row,"flags") == 2;
                PanelSprite(target,variant,Num(row,"x"),Num(row,"y"),centerMirror);
            };
            if (internalView) { add(Map(model,"internal"),PreviewFrames(model,"internalFrames"),100d); return; }
            // Body layers of 16 or more fold down by 16 (layer 18 maps to part 2) and match a
            // category-0 component by index. A missing component is drawn at full condition.
            foreach(var drawn in Rows(model,"body")){ int part=(int)Num(drawn,"layer"); if(part>=16) part-=16; var component=Rows(selected,"components").FirstOrDefault(v=>Num(v,"category")==0&&Num(v,"index")==part); add(drawn,PreviewFrames(model,"bodyFrames"),component==null?100:Num(component,"condition")); }
            // Empty equipment (ident 0) is skipped. Each item draws the model rows whose layer
            // equals its slot plus 6, so slot 2 uses layer 8.
            foreach(var item in Rows(selected,"equipment")) if(Num(item,"ident")!=0){ object raw; if(Map(model,"equipment").TryGetValue(Num(item,"ident").ToString(),out raw)) foreach(var drawn in ((System.Collections.IEnumerable)raw).Cast<Dictionary<string,object>>().Where(r=>Num(r,"layer")==Num(item,"slot")+6)) add(drawn,PreviewFrames(model,"weaponsFrames"),Num(item,"condition")); }
        }
        void DrawRepairSchematic(Dictionary<string,object> selected){
            // The cleared frame is larger than the schematic area, so stale borders from a
            // previous selection are also wiped.
            ClearNativeRegion(new Rect(5,43,231,261));
            if(selected!=null)DrawSchematic(selected,(int)Num(selected,"renderType"),new Rect(16,47,208,256),false);
        }
        void DrawNativeBuild(Dictionary<string, object> h, Dictionary<string, object> selected)
        {
            var build = Rows(h,"buildTypes").ToArray();
            // If the current build type is not unlocked, the first unlocked type is chosen; First
            // throws if none is unlocked.
            if (!build.Any(t => Num(t,"type") == _buildType && Flag(t,"unlocked",false))) _buildType = (int)Num(build.First(t => Flag(t,"unlocked",false)),"type");
            ClearNativeRegion(new Rect(252, 108, 153, 153)); ClearNativeRegion(new Rect(415, 84, 214, 265));
            NativeOutline(new Rect(263, 118, 133, 135), 39);
            int y = 118;
            foreach (var t in build.Where(r => Flag(r,"unlocked",false)))
            {
                int kind = (int)Num(t,"type"); var rect = new Rect(263, y, 132, 14);
                if (kind == _buildType) NativeOutline(rect, 21);
                DrawText(NativeName("hercs",kind), rect, "FONT2", kind == _buildType ? 41 : 14, true);
                // Clicking a type stores it and redraws the whole build screen.
                Hit(NativeName("hercs",kind), rect, () => { _buildType = kind; ShowManagement("build"); }, null, null, "GM_69.WAV");
                y += 14;
            }
            DrawSchematic(null,_buildType,new Rect(419, 88, 206, 256),false);
            var td=build.First(t=>Num(t,"type")==_buildType);
            // Cost and remaining resources are divided by 1000 for display.
            DrawText((Num(td,"cost")/1000).ToString(),new Rect(342,312,64,12),"FONT2",41,true);
            DrawText(((Num(h,"resources")-Num(h,"reservedSalvage"))/1000).ToString(),new Rect(475,367,140,15),"FONT2",41,true);
            DrawText(Num(td,"mass") + " " + Str(td,"massUnit"),new Rect(342,276,70,12),"FONT2",41,true);
            DrawText(Num(td,"speed") + " " + Str(td,"speedUnit"),new Rect(342,288,70,12),"FONT2",41,true);
            DrawText(Num(td,"hardpoints").ToString(),new Rect(342,300,64,12),"FONT2",41,true);
            // Building requires a bay index of 0..7 with no HERC in it and an unlocked type. The
            // unreserved resources are cast to long and masked to their low 32 bits, then must be
            // strictly greater than the cost.
            bool canBuild = _hangarIndex >= 0 && _hangarIndex < 8 && selected == null && Flag(td,"unlocked",false) && (((long)(Num(h,"resources")-Num(h,"reservedSalvage"))&0xffffffffL) > Num(td,"cost"));
            // Single throws unless the build layout contains exactly one matching Scrap row.
            var scrapButton = RectOf(Rows(Map(Map(_layout,"screens"),"build"),"rows").Single(r => Str(r,"text")=="Scrap" && Str(r,"constructor")=="0x409a54")["absoluteRect"]);
            ClearNativeRegion(scrapButton);
            ClearNativeRegion(new Rect(460,437,105,15));
            // Scrap gets an action only when a selected HERC allows scrapping; otherwise it gets
            // none.
            TextButton("Scrap",scrapButton, selected!=null && Flag(selected,"scrapAllowed",false) ? (Action)delegate{ConfirmHercScrap(selected,"build");} : null,"Recycle the selected owned HERC using its native salvage and equipment rules.","FONT2");
            TextButton("Build", new Rect(460,437,105,15), canBuild ? (Action)delegate { BeginHangar("build","build",_buildType); } : null,"Native availability, salvage and construction delay. Only an empty bay can be used.","FONT2");
        }
        /// <summary>
        /// Draws a one-pixel palette-coloured border that ignores hit testing, so it never blocks
        /// the buttons beneath it.
        /// </summary>
        void NativeOutline(Rect rect,int color){ Border b=new Border{Width=rect.Width,Height=rect.Height,BorderBrush=new SolidColorBrush(Palette(color)),BorderThickness=new Thickness(1),IsHitTestVisible=false}; Canvas.SetLeft(b,rect.X); Canvas.SetTop(b,rect.Y); _canvas.Children.Add(b); }
    }
}
