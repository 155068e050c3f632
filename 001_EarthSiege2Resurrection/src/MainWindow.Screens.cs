using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EarthSiege2.Resurrection {
 internal sealed partial class MainWindow : Window {
  void StartNativeSession(bool fixture){StartSession(fixture);}
  void StartTrainingMission(){BeginIndependent("training");}
  void SetNativeMode(bool restore){if(restore)ShowRestoreSlots();else ShowSaveSlots();}
  void SelectNativeSlot(int slot){_saveSlot=slot;DrawNativeSaves();}
  void AssignSelectedCrewHerc(){AssignCrew();}
  void ClearSelectedCrewHerc(){ClearCrew();}
  void AssignSelectedCrew(int group){BeginHangar("crew-manage-select-pilot","crew",group);}
  void AssignCrewOrder(int order){SelectCrewOrder(order);}
  /// <summary>
  /// The launcher binding as a yes or no: an unreadable binding counts as no.
  /// </summary>
  bool RuntimePermission(){try{return CleanPermission();}catch(Exception){return false;}}
  /// <summary>
  /// A campaign session that was prepared and started but did not return cleanly pins its
  /// preparation: until a session closes cleanly, resume reopens that exact preparation and a new
  /// campaign is refused.
  /// </summary>
  bool CampaignPreparationLocked(){return _activeMode=="campaign"&&_preparedId!=null&&_sessionId!=null&&_sessionError!=null;}
  /// <summary>
  /// The prepared inputs still hash as recorded. Campaign preparations are checked as the
  /// independent ones are, in UserData\modes\p\{id}, with the four-file set; a map loaded for
  /// this preparation must also see its inputs unchanged. Runs on worker threads.
  /// </summary>
  bool MissionValid(){try{if(!IndependentInputsValid())return false;var map=_tactical;if(map!=null&&_tacticalPreparation==_preparedId)map.ValidateInputs();return true;}catch(Exception){return false;}}
  /// <summary>
  /// The results screen outside a debrief: the verified report if there is one, else the reason;
  /// CONTINUE finishes a pending debrief or returns to the bay or the main menu.
  /// </summary>
  void ShowNativeResults(){if(!TryDrawMissionReport()){ResetScreen("results","briefing-constructor.png");AddTabs(null);DrawParagraph(_sessionError??_campaignReturnMessage??"No verified native result is available.",new Rect(25,310,585,90));}
   TextButton("CONTINUE",new Rect(458,443,150,20),()=>{if(_completeDebrief!=null){FinishDebrief();return;}_missionReport=null;_nativeResults=null;_resultFresh=false;if(_activeMode=="campaign")ShowBay();else ReturnIndependent();},null,"FONT2");}
  /// <summary>
  /// Reopens the pinned preparation with the campaign's current status, never with continue,
  /// which would prepare a new one.
  /// </summary>
  async Task<bool> ResumeExactPreparedCampaign(){if(_nativePreparing||_sessionActive||_sessionPreparing)return false;_nativePreparing=true;
   if(_screen=="main-menu")ShowLoading("LOADING CAMPAIGN","Reopening the prepared session...");
   try{var overview=await RunPreparationWorker(Quote(Path.Combine(_root,"c65/hangar.py"))+" status");if(_closing)return false;_savedOverview=overview;
    if(!MissionValid())throw new InvalidDataException("Prepared session inputs failed verification");
    _hangarPreparationDirty=false;_selectedMission=true;if(_screen=="main-menu")ShowBay();return true;}
   catch(Exception e){RecordError(e);if(!_closing&&_screen=="main-menu")ShowNotice("CAMPAIGN UNAVAILABLE",e.Message);return false;}
   finally{_nativePreparing=false;}}
  /// <summary>
  /// After the original renderer refused the display mode, offers the compatible graphics choice
  /// through graphics_choice.py, then starts the same prepared session again.
  /// </summary>
  void OfferSierraRetry(){var refusal=ReadMap(Path.Combine(_sessionFolder,"graphics-refused.json"));
   ShowNotice("GRAPHICS REFUSED",Str(refusal,"error","The original renderer refused this display mode.")+" Retry with the compatible graphics choice?");
   ConfirmYesNo(async delegate{if(_nativePreparing||_sessionActive||_sessionPreparing)return;_nativePreparing=true;
    try{await RunWorker(Quote(BetaPaths.Runtime(_root,"graphics_choice.py"))+" retry --session "+Quote(_sessionId));}
    catch(Exception ex){RecordError(ex);ShowNotice("GRAPHICS",ex.Message);return;}finally{_nativePreparing=false;}
    StartSession(false);});}

  /// <summary>
  /// The map is loaded once per preparation and kept across redraws of the briefing, so scrolling
  /// does not restart its fly-through. The map's configuration is tactical-map.json beside
  /// armory.json; its arrowButtons rows give each arrow's action, rect and normal and pressed
  /// frames.
  /// </summary>
  void DrawTacticalMap(){_tacticalImage=null;string config=Path.Combine(_root,"tactical-map.json");
   try{if(_tactical==null||_tacticalPreparation!=_preparedId){_tactical=TacticalMap.Load(Path.Combine(UserData,"modes","p",_preparedId??""),config);_tacticalPreparation=_preparedId;_tacticalError=null;}
    var image=new Image{Width=TacticalMap.Width,Height=TacticalMap.Height,IsHitTestVisible=false};RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.NearestNeighbor);Canvas.SetLeft(image,TacticalMap.Left);Canvas.SetTop(image,TacticalMap.Top);_canvas.Children.Add(image);_tacticalImage=image;
    foreach(var arrow in Rows(ReadMap(config),"arrowButtons")){string action=Str(arrow,"action");int normal=(int)Num(arrow,"normal"),pressed=(int)Num(arrow,"pressed");Rect r=RectOf(arrow["rect"]);
     var button=new Image{Source=_tactical.SpriteImage(_tactical.Arrows[normal]),Width=r.Width,Height=r.Height,Cursor=Cursors.Hand};Canvas.SetLeft(button,r.X);Canvas.SetTop(button,r.Y);_canvas.Children.Add(button);
     button.MouseLeftButtonDown+=(s,e)=>{PressTactical(action,button,normal,pressed);e.Handled=true;};button.MouseLeftButtonUp+=(s,e)=>{ReleaseTactical(true);e.Handled=true;};button.MouseLeave+=(s,e)=>ReleaseTactical(false);}
    RefreshTacticalMap();StartTacticalClock();}
   catch(Exception e){_tactical=null;_tacticalImage=null;_tacticalError=e.Message;RecordError(e);DrawParagraph("Tactical map unavailable.",new Rect(TacticalMap.Left,TacticalMap.Top,TacticalMap.Width,TacticalMap.Height));}}
  void RefreshTacticalMap(){if(_tactical==null||_tacticalImage==null)return;var visual=_tactical.Render();visual.Transform=new TranslateTransform(-TacticalMap.Left,-TacticalMap.Top);
   var bitmap=new RenderTargetBitmap(TacticalMap.Width,TacticalMap.Height,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);bitmap.Freeze();_tacticalImage.Source=bitmap;}

  /// <summary>
  /// The native opening over the main menu, at 60 frames a second from its own clock. The frames
  /// are listed with their hashes in hangar-opening.json beside alpha-transition.json and checked
  /// before any is shown.
  /// </summary>
  void StartHangarOpening(){StopOpening();if(!Flag(_settings,"animateHangar",false)||_screen!="main-menu"||_videoLayer!=null)return;
   try{BitmapSource[] frames=Rows(ReadMap(Path.Combine(_root,"hangar-opening.json")),"frames").Select(f=>{string path=Str(f,"path");if(Sha(path)!=Str(f,"sha256"))throw new InvalidDataException("Native opening frame identity differs");var i=new BitmapImage();i.BeginInit();i.CacheOption=BitmapCacheOption.OnLoad;i.UriSource=new Uri(path);i.EndInit();i.Freeze();return (BitmapSource)i;}).ToArray();
    if(frames.Length==0)throw new InvalidDataException("Native opening frames unavailable");
    var image=new Image{Source=frames[0],Width=640,Height=480,Stretch=Stretch.Fill,IsHitTestVisible=false};RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.NearestNeighbor);_canvas.Children.Insert(Math.Min(1,_canvas.Children.Count),image);
    var clock=Stopwatch.StartNew();_openingImage=image;_openingClock=clock;
    _openingRendering=delegate{if(_openingImage!=image)return;int frame=(int)(clock.Elapsed.TotalSeconds*60);if(frame>=frames.Length){StopOpening();return;}image.Source=frames[frame];};
    CompositionTarget.Rendering+=_openingRendering;}
   catch(Exception e){RecordError(e);ShowNotice("OPENING UNAVAILABLE","The native opening could not be verified.");}}
  void StopOpening(){if(_openingRendering!=null)CompositionTarget.Rendering-=_openingRendering;_openingRendering=null;if(_openingImage!=null)_canvas.Children.Remove(_openingImage);_openingImage=null;_openingClock=null;}

  /// <summary>
  /// New game: the pilot's name (typed, at most 79 code page 1252 bytes as save names) and one of
  /// the four skills; ACCEPT creates the campaign from the main menu.
  /// </summary>
  void ShowPilotRegistration(){_registrationName="";_registrationSkill=0;DrawPilotRegistration();}
  void DrawPilotRegistration(){ResetScreen("registration","main-base.png");NativePanel(new Rect(142,127,357,230),"PILOT REGISTRATION",true);
   DrawText("Name:",new Rect(160,160,60,12),"FONT2",41,false);NativeOutline(new Rect(222,157,260,18),33);string shown=_registrationName+"_";while(shown.Length>0&&TextImage(shown,"FONT2",14).PixelWidth>252)shown=shown.Substring(1);DrawText(shown,new Rect(226,160,252,12),"FONT2",14,false);
   for(int i=0;i<RegistrationSkills.Length;i++){int skill=i;Rect r=new Rect(222,190+i*22,160,16);if(skill==_registrationSkill)DrawText(">",new Rect(r.X-12,r.Y,10,r.Height),"FONT2",41,true);TextButton(RegistrationSkills[i],r,()=>{_registrationSkill=skill;DrawPilotRegistration();},null,"FONT2");}
   TextButton("ACCEPT",new Rect(218,322,99,16),_registrationName.Trim().Length>0?(Action)AcceptPilotRegistration:null,null,"FONT2");TextButton("CANCEL",new Rect(327,322,99,16),ShowMain,null,"FONT2");}
  async void AcceptPilotRegistration(){string name=_registrationName.Trim();ShowMain();_campaignPreparationTask=PrepareCampaignResume(true,name,_registrationSkill);await _campaignPreparationTask;}
  bool RegistrationKey(Key key){if(_screen!="registration"||_notice!=null||_nativePreparing)return false;
   if(key==Key.Back){if(_registrationName.Length>0)_registrationName=_registrationName.Substring(0,_registrationName.Length-1);DrawPilotRegistration();return true;}
   if(key==Key.Up||key==Key.Down){_registrationSkill=Math.Max(0,Math.Min(RegistrationSkills.Length-1,_registrationSkill+(key==Key.Down?1:-1)));DrawPilotRegistration();return true;}
   if(key==Key.Enter&&_padHit==null){if(_registrationName.Trim().Length>0)AcceptPilotRegistration();return true;}
   return false;}
  void RegistrationText(string input){if(_screen!="registration"||_notice!=null||_nativePreparing||!NativeNameFits(_registrationName+input))return;_registrationName+=input;DrawPilotRegistration();}
 }
}
