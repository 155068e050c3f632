/*
 * Handles two window features: choosing the active saved campaign, and playing queued cinematic
 * clips. The campaign picker asks a Python worker for the campaign list and pages it eight rows at
 * a time; choosing a row repoints the user data root through UseCampaign and then starts a restore
 * or a resume. Playback resolves every clip id on a worker thread into a remastered clip backed by
 * a hash-verified AVI fallback, then plays the queue in a layer on the canvas, advancing on end,
 * click or failure. StopVideo bumps _videoGeneration, so a resolve that finishes after a stop is
 * thrown away. The nested types carry preference data, a mission report, and small objects that
 * hold an index or key and forward to window methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace EarthSiege2.Resurrection {
 internal sealed partial class MainWindow: Window {
  /// <summary>
  /// The default is the statistics name plus the native mission name, trimmed. A slot's description
  /// wins only when it differs from pilot plus restoreMission, so a description of "A 7" with pilot
  /// "A" and restoreMission "7" falls back to the mission name.
  /// </summary>
  private string ProposedSaveName(Dictionary<string, object> slot) {
   string nativeName=Str(_savedOverview,"nativeMission","");
   string mission=(Str(Map(_savedOverview,"statistics"),"name","")+" "+nativeName).Trim();
   if(slot==null||!Flag(slot,"available",false))return mission;
   string recorded=Str(slot,"description","");
   string native=Str(slot,"pilot","")+" "+Str(slot,"restoreMission","");
   return recorded==native?mission:recorded;}
  /// <summary>
  /// The inherited variable is removed first, so a child started for the original campaign (empty
  /// id) never sees a stale value.
  /// </summary>
  private void CampaignEnvironment(ProcessStartInfo info) {
   info.EnvironmentVariables.Remove("ES2R_CAMPAIGN");
   if(_campaignId.Length!=0)info.EnvironmentVariables["ES2R_CAMPAIGN"]=_campaignId;}
  private void UseCampaign(string id) {
   // An empty id means the original campaign in the data root. Any other id must be exactly 32
   // lowercase hex characters, which also keeps path separators out of Path.Combine.
   if(id.Length!=0&&!Regex.IsMatch(id,@"\A[0-9a-f]{32}\z")) throw new InvalidDataException("Unknown campaign identity");
   string original=BetaPaths.Data(_root);
   string selected=id.Length==0?original:Path.Combine(original,"campaigns",id);
   if(id.Length!=0&&!File.Exists(Path.Combine(selected,"campaign.json"))) throw new InvalidDataException("The selected campaign is no longer available");
   // Fields change only after both checks pass, so a throw leaves the previous campaign selected.
   // The cached overview, preparation id and mode are reset along with the switch.
   _userRoot=selected;_campaignId=id;_savedOverview=null;_preparedId=null;_selectedMission=false;_activeMode=null;}
  private async void OpenCampaignPicker(bool restore) {
   // Any running preparation, session or cinematic blocks a second picker. The flag set next stays
   // up across the await and is cleared in finally.
   if(_nativePreparing||_sessionPreparing||_sessionActive||_cinematicEventActive)return;
   _nativePreparing=true;
   try {
    ShowLoading("CAMPAIGNS","Reading saved campaigns...");
    Dictionary<string,object> result=await RunWorker(Quote(BetaPaths.Runtime(_root,"frontend_store.py"))+" campaigns list");
    // The window may close or leave the main menu while the worker runs; the result is then
    // dropped.
    if(_closing||_screen!="main-menu") return;
    CloseNotice();
    List<Dictionary<string,object>> rows=Rows(result,"campaigns").ToList();
    if(rows.Count==0) { ShowNotice("CAMPAIGNS","No campaigns yet. Choose START NEW GAME.");return; }
    DrawCampaignPicker(rows,restore,0);
   } catch(Exception e) { RecordError(e); if(!_closing) ShowNotice("CAMPAIGNS","Campaigns could not be read. No save was changed."); } finally { _nativePreparing=false; }}
  private void DrawCampaignPicker(List<Dictionary<string,object>> rows,bool restore,int start) {
   ResetScreen("campaign-picker","service-base.png");
   NativePanel(new Rect(72,88,496,284),restore?"RESTORE FROM WHICH CAMPAIGN?":"CONTINUE WHICH CAMPAIGN?",true);
   // This draws up to eight rows starting at start, each 25 pixels below the last, so the eighth
   // row sits at y=293.
   for(int i=0;i<8&&start+i<rows.Count;i++) { var row=rows[start+i]; string campaignId=Str(row,"id","");
    // Campaigns without an id are tagged [ORIGINAL]; the others show the first six id characters
    // in upper case.
    string label=Str(row,"name","")+"  "+Str(row,"mission","")+(campaignId.Length==0?"  [ORIGINAL]":"  ["+campaignId.Substring(0,6).ToUpperInvariant()+"]");
    // campaignId is declared inside the loop, so each button's closure keeps its own row's id.
    TextButton(label,new Rect(91,118+i*25,458,18),()=>UseSelectedCampaign(campaignId,restore),null,"FONT2");}
   // PREVIOUS and NEXT redraw the whole screen at start-8 or start+8, appearing only when such a
   // page exists.
   if(start>0) TextButton("PREVIOUS",new Rect(96,332,128,18),()=>DrawCampaignPicker(rows,restore,start-8),null,"FONT2");
   TextButton("BACK",new Rect(255,332,130,18),ShowMain,null,"FONT2");
   if(start+8<rows.Count) TextButton("NEXT",new Rect(417,332,128,18),()=>DrawCampaignPicker(rows,restore,start+8),null,"FONT2");}
  private async void UseSelectedCampaign(string id,bool restore) {
   if(_nativePreparing||_sessionPreparing||_sessionActive)return;
   // If UseCampaign throws, the catch runs before ShowMain. The resume task is kept in a field as
   // well as awaited here.
   try { UseCampaign(id); ShowMain(); if(restore) BeginNativeRestore(); else { _campaignPreparationTask=PrepareCampaignResume(false,null,0); await _campaignPreparationTask; } }
   catch(Exception e) { RecordError(e); ShowNotice("CAMPAIGNS","The selected campaign could not be opened.");}}
  private MediaClip ResolveClip(string id) {
   // The manifest is read on every call. SingleOrDefault throws if an id appears twice, and gives
   // null if it is absent.
   var row=Rows(ReadMap(Path.Combine(_root,"cinematics.json")),"clips").SingleOrDefault(r=>Str(r,"id","")==id);
   if(row==null) throw new InvalidDataException("Unknown clip: "+id);
   MediaClip original=OriginalClip(row);
   MediaClip remastered;
   // If the remastered clip is invalid or unreadable, the verified original is used instead; only
   // when there is no original does the error propagate.
   try { remastered=RemasteredClip(id); }
   catch(InvalidDataException) { if(original==null) throw; return original; }
   catch(IOException) { if(original==null) throw; return original; }
   remastered.Fallback=original;
   // If tactical map decoding fails, Map stays null and the clip plays as ordinary media.
   if(TacticalMapVideo.Owns(id)) try { remastered.Map=TacticalMapVideo.Read(remastered.Path); } catch(InvalidDataException) { } catch(IOException) { }
   return remastered;}
  private MediaClip OriginalClip(Dictionary<string,object> row) {
   string name=Str(row,"sourceName","");
   // Names that contain a directory part (GetFileName changes them) or lack an .avi extension give
   // no fallback.
   if(string.IsNullOrEmpty(name)||Path.GetFileName(name)!=name||!string.Equals(Path.GetExtension(name),".avi",StringComparison.OrdinalIgnoreCase)) return null;
   string path=Path.Combine(_assetRoot,"EarthSiege2","AVI",name);
   string hash=Str(row,"sourceSha256","");
   // A missing file, a hash that differs from sourceSha256, or an IO error all give null rather
   // than an error.
   try { if(!File.Exists(path)||Sha(path)!=hash) return null; } catch(IOException) { return null; }
   return new MediaClip{Id=Str(row,"id",""),Path=path,Hash=hash,Profile="Original"};}
  private async void PlayClips(string[] ids,Action returnTo,Rect rect) {
   StopOpening();StopVideo();
   _cinematicPlaybackExit="loading";
   // The generation is captured after StopVideo has bumped it, so any later stop makes this call's
   // result stale.
   int generation=_videoGeneration;
   // ResolveClip runs on the thread pool for all ids. Any single failure aborts the whole list
   // through the catch.
   try { MediaClip[] clips=await Task.Run(()=>ids.Select(ResolveClip).ToArray()); if(generation!=_videoGeneration||_closing) return;
    _videoQueue=new Queue<MediaClip>(clips);_videoReturn=returnTo;
    _videoLayer=new Grid{Width=rect.Width,Height=rect.Height,Background=Brushes.Black};
    // A click marks the exit as skipped and moves on to the next clip; it does not clear the
    // queue.
    _videoLayer.MouseLeftButtonUp+=(s,e)=>{ _cinematicPlaybackExit="skipped"; NextVideo();e.Handled=true;};
    Canvas.SetLeft(_videoLayer,rect.X);Canvas.SetTop(_videoLayer,rect.Y);_canvas.Children.Add(_videoLayer);
    UpdateMusic();NextVideo();}
   catch(Exception) { if(generation!=_videoGeneration||_closing) return; _cinematicPlaybackExit="failed"; StopVideo();returnTo();ShowNotice("MEDIA UNAVAILABLE","The cinematic could not be verified. See the Troubleshooting guide.");}}
  private void NextVideo() {
   if(_videoLayer==null||_videoQueue==null) return;
   // Only a still-"loading" mark becomes "ended", so an earlier "skipped" or "failed" survives to
   // the end of the queue.
   if(_videoQueue.Count==0) { if(_cinematicPlaybackExit=="loading") _cinematicPlaybackExit="ended"; FinishVideo();return; }
   StartVideo(_videoQueue.Dequeue());}
  private void StartVideo(MediaClip clip) {
   // The previous player or map timer is torn down before the next clip, including a fallback
   // retry of the same clip.
   ReleaseVideoAttempt();_currentClip=clip;
   PlaceCinematicSegment(clip.Id);
   if(clip.Map!=null) { StartMapVideo(clip.Map); return; }
   var player=new MediaElement{Stretch=Stretch.Uniform,LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Close,Volume=Volume("mediaVolume",.85),ScrubbingEnabled=true};
   _video=player;var progress=Stopwatch.StartNew();var position=TimeSpan.Zero;
   // Each handler checks _video==player because a replaced player can still raise events after
   // ReleaseVideoAttempt closes it.
   player.MediaOpened+=(s,e)=>{if(_video==player)progress.Restart();};
   player.MediaEnded+=(s,e)=>{if(_video==player)NextVideo();};
   player.MediaFailed+=(s,e)=>{if(_video==player)FailVideoAttempt();};
   _videoLayer.Children.Add(player);
   _videoTimer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
   // This is a stall watchdog: each second it resets the stopwatch if Position advanced. Twenty
   // seconds without progress, counted from creation before MediaOpened, fails the attempt.
   _videoTimer.Tick+=(s,e)=>{ if(_video!=player)return; if(player.Position>position){position=player.Position;progress.Restart();} if(progress.Elapsed>=TimeSpan.FromSeconds(20))FailVideoAttempt(); };
   _videoTimer.Start();
   player.Source=new Uri(clip.Path);player.Play();}
  private void StartMapVideo(TacticalMapVideo map) {
   var image=new Image{Source=map.Frames[0],Stretch=Stretch.Uniform};
   _mapVideoImage=image;_videoLayer.Children.Add(image);
   var clock=Stopwatch.StartNew();int shown=0;
   // A 10 ms Render-priority timer polls the clock. With FrameSeconds 0.1 and 2.35 s elapsed,
   // frame is 23; an index past the last frame ends the clip.
   _videoTimer=new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render){Interval=TimeSpan.FromMilliseconds(10)};
   _videoTimer.Tick+=(s,e)=>{ if(_mapVideoImage!=image)return;
    int frame=(int)(clock.Elapsed.TotalSeconds/map.FrameSeconds);
    if(frame>=map.Frames.Length) { NextVideo();return; }
    if(frame!=shown) { image.Source=map.Frames[frame];shown=frame; }};
   _videoTimer.Start();}
  /// <summary>
  /// An original clip has no Fallback of its own, so at most one retry happens before the failure
  /// notice.
  /// </summary>
  private void FailVideoAttempt() { var fallback=_currentClip.Fallback; if(fallback!=null) { StartVideo(fallback); return; } _cinematicPlaybackExit="failed"; FinishVideo(); ShowNotice("VIDEO FAILED","This cinematic could not be played. See the Troubleshooting guide.");}
  private void FinishVideo() {
   // Any exit still marked "loading" at this point is recorded as "interrupted".
   if(_cinematicPlaybackExit=="loading") _cinematicPlaybackExit="interrupted";
   // The callback is copied first because StopVideo clears _videoReturn.
   Action returnTo=_videoReturn;StopVideo();if(returnTo!=null)returnTo();}
  private void ReleaseVideoAttempt() {
   if(_videoTimer!=null) { _videoTimer.Stop();_videoTimer=null; }
   // _video is nulled before Close so that events raised by the old player fail the _video==player
   // check.
   if(_video!=null) { var old=_video; _video=null; old.Close();old.Source=null;_videoLayer.Children.Remove(old); }
   if(_mapVideoImage!=null) { _videoLayer.Children.Remove(_mapVideoImage);_mapVideoImage.Source=null;_mapVideoImage=null; }}
  private void StopVideo() {
   // This increment invalidates every PlayClips call still awaiting its resolve.
   _videoGeneration++;
   ReleaseVideoAttempt();_videoQueue=null;_videoReturn=null;_currentClip=null;
   if(_videoLayer!=null) { _canvas.Children.Remove(_videoLayer);_videoLayer=null; }
   UpdateMusic();}

  /// <summary>
  /// Each entry is a box string, a caption number, a preference key and a value. The value -1 is
  /// used only for the two enabled switches; gameResolution, repairMode and supplyMode get numbered
  /// choices starting at 0.
  /// </summary>
  private static readonly PreferenceOption[] PreferenceOptions = new[]{
   new PreferenceOption("0x48d30c",278,"musicEnabled",-1),new PreferenceOption("0x48d310",279,"effectsEnabled",-1),
   new PreferenceOption("0x48d304",289,"gameResolution",0),new PreferenceOption("0x48d308",290,"gameResolution",1),
   new PreferenceOption("0x48d324",275,"repairMode",0),new PreferenceOption("0x48d328",276,"repairMode",1),new PreferenceOption("0x48d32c",277,"repairMode",2),
   new PreferenceOption("0x48d33c",273,"supplyMode",0),new PreferenceOption("0x48d340",274,"supplyMode",1)};
  /// <summary>
  /// Maps a tab number to the screen name it opens.
  /// </summary>
  private static readonly Dictionary<int,string> TabScreens=new Dictionary<int,string>{
   {19,"main-menu"},{20,"save"},{21,"weapons"},{22,"repair"},{23,"build"},{24,"armory"},{25,"crew"},{26,"briefing"}};
  private static readonly string[] RegistrationSkills={"ROOKIE","REGULAR","VETERAN","ELITE"};
  /// <summary>
  /// Matches a crew row whose "order" equals the current crew order.
  /// </summary>
  private bool IsCrewOrder(Dictionary<string,object> p) { return Num(p,"order",0)==_crewOrder; }
  /// <summary>
  /// Crew order 0 assigns the primary; any other order assigns a HERC through crew management.
  /// </summary>
  private void AssignCrew() { BeginHangar(_crewOrder==0?"assign-primary":"crew-manage-assign-herc","crew",0); }
  private void ClearCrew() { BeginHangar("crew-manage-clear","crew",0); }
  private bool IsSaveSlot(Dictionary<string,object> s) { return Num(s,"slot",0)==_saveSlot; }
  private bool IsSelectedSaveSlot(Dictionary<string,object> s) { return Num(s,"slot",0)==_saveSlot; }
  /// <summary>
  /// Both entry points share one drawing method, and the _restoreSlot flag chooses between saving
  /// and restoring.
  /// </summary>
  private void ShowSaveSlots() { _restoreSlot=false; DrawNativeSaves(); }
  private void ShowRestoreSlots() { _restoreSlot=true; DrawNativeSaves(); }
  private sealed class PreferenceOption { internal readonly string Box,Key; internal readonly int Caption,Value;
   internal PreferenceOption(string box,int caption,string key,int value) { Box=box;Caption=caption;Key=key;Value=value; } }

  private sealed class CompletedMissionReport {
   internal readonly string Json,Session,Preparation,Mission,Summary,EventKey;
   internal readonly int Flag,Salvage,Weapons,Losses;
   internal readonly int[] You,Squad,Videos;
   /// <summary>
   /// Missing string fields become "" and missing numbers become 0, but the three arrays go through
   /// Ints and do not default.
   /// </summary>
   internal CompletedMissionReport(Dictionary<string,object> d,string json) {
    Json=json;Session=Str(d,"sessionId","");Preparation=Str(d,"preparationId","");Mission=Str(d,"missionId","");Summary=Str(d,"summary","");EventKey=Str(d,"eventKey","");
    Flag=(int)Num(d,"nativeFlag",0);Salvage=(int)Num(d,"salvageTons",0);Weapons=(int)Num(d,"weaponsRecovered",0);Losses=(int)Num(d,"losses",0);
    You=Ints(d,"you");Squad=Ints(d,"squad");Videos=Ints(d,"videoIds");}
   /// <summary>
   /// The key must be present and enumerable (a missing key throws KeyNotFoundException). Each
   /// element is converted with Convert.ToInt32.
   /// </summary>
   internal static int[] Ints(Dictionary<string,object> d,string key) { return ((System.Collections.IEnumerable)d[key]).Cast<object>().Select<object,int>(Convert.ToInt32).ToArray(); }
  }
  /// <summary>
  /// Fallback forms a one-step chain to the original clip. A non-null Map makes the clip play as
  /// timed frames instead of through MediaElement.
  /// </summary>
  private sealed class MediaClip { internal string Id,Path,Hash,Profile;internal MediaClip Fallback;internal TacticalMapVideo Map; }
  private sealed class NativeHit { internal string Name;internal Rect Rect;internal Border Element;internal Action Action; }

  private sealed class FidelityFrame: FrameworkElement {
   internal Brush Ink;
   /// <summary>
   /// The frame is a two-pixel border of one-pixel rectangles with the outer corner pixels left
   /// open; for w=10, the top edge covers x 1 to 8.
   /// </summary>
   protected override void OnRender(DrawingContext dc) {
    double w=Width,h=Height;
    dc.DrawRectangle(Ink,null,new Rect(1,0,w-2,1)); dc.DrawRectangle(Ink,null,new Rect(1,h-1,w-2,1));
    dc.DrawRectangle(Ink,null,new Rect(0,1,1,h-2)); dc.DrawRectangle(Ink,null,new Rect(w-1,1,1,h-2));
    dc.DrawRectangle(Ink,null,new Rect(1,1,w-2,1)); dc.DrawRectangle(Ink,null,new Rect(1,h-2,w-2,1));
    dc.DrawRectangle(Ink,null,new Rect(1,2,1,h-4)); dc.DrawRectangle(Ink,null,new Rect(w-2,2,1,h-4));}}
  private sealed class FidelityVisual { internal FidelityFrame Frame;internal Image Text;internal int BaseColour;internal double TextY;internal bool Enabled,Pressed,Focused,Hover;}
  private sealed class NoticeLine { internal string Text;internal Rect Ink;internal Image Image;}

  private sealed class TrainingMenu { public MainWindow Owner; public string[] captions; public Action Back; internal void StartTraining() { Owner.BeginIndependent("training"); } }
  private sealed class TrainingEntry { public int index; public TrainingMenu Menu; internal void Select() { Menu.Owner._trainingIndex=index;Menu.Owner.DrawTraining(); } }
  private sealed class TrainingCaption { public int i; public TrainingMenu Menu; internal bool Matches(Dictionary<string,object> r) { return Str(r,"text","")==Menu.captions[i]; } }
  private sealed class TrainingSetting { public string name; public string[] values; public TrainingCaption Caption;
   /// <summary>
   /// The setting advances modulo the number of values, so with three values, 2 wraps to 0; the
   /// menu is then redrawn.
   /// </summary>
   internal void Cycle() { Caption.Menu.Owner._trainingSettings[name]=((int)Num(Caption.Menu.Owner._trainingSettings,name,0)+1)%values.Length;Caption.Menu.Owner.DrawTraining(); } }
  private sealed class CaptionMatch { public string caption; internal bool Matches(Dictionary<string,object> r) { return Str(r,"text","")==caption; } }
  private sealed class CrewGroup { public int group; public MainWindow Owner; internal void SelectPilot() { Owner.BeginHangar("crew-manage-select-pilot","crew",group); } }
  private sealed class CrewOrderMatch { public int order; public MainWindow Owner; internal bool Matches(Dictionary<string,object> v) { return Num(v,"order",0)==order; } }
  private sealed class CrewPosition { public int pos; public CrewOrderMatch Order; internal void Select() { Order.Owner.SelectCrewOrder(pos); } }
  private sealed class SaveSlotMatch { public int i; public MainWindow Owner; internal bool Matches(Dictionary<string,object> s) { return Num(s,"slot",0)==i; } }
  private sealed class SaveSlotChoice { public int slot; public SaveSlotMatch Match; internal void Select() { Match.Owner._saveSlot=slot;Match.Owner.DrawNativeSaves(); } }

  /// <summary>
  /// Field order and sizes follow the XInput gamepad state: a packet number, a button mask, two
  /// trigger bytes and four stick axes.
  /// </summary>
  private struct XInputState { internal uint Packet;internal ushort Buttons;internal byte LT,RT;internal short LX,LY,RX,RY; }
  private struct ReturnInputInfo { public uint Size,Tick; }
  /// <summary>
  /// The layout follows the Win32 FLASHWINFO structure, and the struct above follows LASTINPUTINFO.
  /// </summary>
  private struct ReturnFlashInfo { public uint Size;public IntPtr Window;public uint Flags,Count,Timeout; }
 }
}
