/*
 * Runs the armory management screen. It sorts the hangar's production classes by the order list in
 * armory.json, decides whether one more unit can be queued and explains why not, and moves the
 * selection and scroll offset before redrawing through ShowManagement. All confirmation dialogs
 * share one pending action in _armoryYes; YES buttons and Y/Return consume it, while NO and
 * N/Escape clear it. The scrap-quantity dialog redraws itself after each change and sets
 * _scrapQuantityEditing, so ArmoryKey keeps sending keys to it. Hangar changes are only requested
 * through BeginHangar, which takes an operation name, the screen name and a class ident.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EarthSiege2.Resurrection {
internal sealed partial class MainWindow : Window {
[DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
static extern uint XInputGetState(uint index, out XInputState state);
/// <summary>
/// Loaded from armory.json on the first ArmoryItems call and kept for later calls.
/// </summary>
Dictionary<string, object> _armoryNative;
/// <summary>
/// Holds the action of the confirmation dialog that is open. It is set to null before the action
/// runs and on every cancel, so the action runs at most once.
/// </summary>
Action _armoryYes;
int _scrapClass;
/// <summary>
/// True while the scrap-quantity dialog is open. ArmoryKey then accepts keys even when the screen
/// is not "armory".
/// </summary>
bool _scrapQuantityEditing;
int _repairCategory;
int _repairComponent;
Task _terminalDeclineTask;
Task _terminalResumeTask;
Task<bool> _checkpointTask;
int _cinematicPage;
bool _alphaTitleArmed;
DispatcherTimer _alphaTitleTimer;
Image _alphaTitleImage;
Dictionary<string, object> _cinematicReturn;
bool _cinematicEventActive;
bool _chapterSequenceActive;
Action _cinematicEventCancel;
Dictionary<string, Rect> _cinematicSegmentRects;
DispatcherTimer _padTimer;
bool _padNeutral;
ushort _padPrevious;
NativeHit _padHit;
DateTime _padScan;
Action _completeDebrief;
string _presentedReturn;
int _crewOrder;
Dictionary<string, object> _hercComposition;
int _hardpoint;
int _stockOffset;
int _buildType;
/// <summary>
/// Index of the first listed row. ArmoryScroll and ArmoryMove keep it between 0 and the item count
/// minus one.
/// </summary>
int _armoryOffset;
Task<bool> _hangarTask;
bool _hangarPreparationDirty;
Task<bool> _hangarBriefingTask;
string _campaignReturnMessage;
bool _campaignReturnApplied;
Task<bool> _independentTask;
Dictionary<string, object> _trainingSettings;
int _trainingIndex;
string _settingsOnDisk;
CroppedBitmap _prefOn;
CroppedBitmap _prefOff;
CompletedMissionReport _missionReport;
int _reportScroll;
Canvas _reportTextLayer;
Image _reportLogo;
string _missionPaneMission;
int _missionScroll;
int _saveSlot;
bool _restoreSlot;
bool _saveReturnToMain;
string _saveName;
Task<bool> _slotTask;
Task<bool> _slotLoadTask;
MediaElement _video;
Grid _videoLayer;
Queue<MediaClip> _videoQueue;
Action _videoReturn;
int _videoGeneration;
MediaClip _currentClip;
MediaPlayer _music;
string _musicTrack;
bool _musicPlaying;
Task<bool> _campaignPreparationTask;
Task<bool> _instantPreparationTask;
string _activeMode;
Dictionary<string, object> _savedOverview;
Dictionary<string, object> _instantFacts;
Dictionary<string, object> _panelAssets;
string _nativeState;
string _preparedId;
bool _nativePreparing;
Process _preparationProcess;
Canvas _notice;
Image _openingImage;
Stopwatch _openingClock;
Dictionary<string, object> _preferencesBefore;
bool _drawProgressNotice;
bool _noticeIsLoading;
int _registrationSkill;
int _registrationFocus;
readonly string _referenceRoot;
Dictionary<string, object> _settings;
Dictionary<string, object> _layout;
Grid _viewport;
bool _closing;
bool _sessionActive;
bool _sessionPreparing;
bool _selectedMission;
bool _sessionRestored;
bool _brokerDone;
bool _resultFresh;
Process _brokerProcess;
string _sessionId;
string _sessionFolder;
string _sessionFile;
string _sessionError;
string _engineExitHex;
int _eventChars;
Dictionary<string, object> _nativeResults;
DispatcherTimer _sessionTimer;
TaskCompletionSource<bool> _sessionFinished;
bool _witnessResult;
TacticalMap _tactical;
string _tacticalPreparation;
string _tacticalError;
Image _tacticalImage;
bool _mapPaintQueued;
int _mapPaintTicket;
EventHandler _mapRendering;
KeyEventHandler _mapKey;
Stopwatch _mapClock;
string _mapHeld;
int _mapRepeats;
TacticalRepeat _mapRepeatClock;
Image _mapPressedImage;
int _mapNormalFrame;
List<NoticeLine> _noticeLines;
ScrollViewer _noticeScroll;
int _noticePitch;
int _noticeVisibleRows;
DispatcherTimer _videoTimer;
Image _mapVideoImage;
[DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(uint pid);
[DllImport("user32.dll")] static extern bool GetLastInputInfo(ref ReturnInputInfo info);
[DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
[DllImport("user32.dll")] static extern bool FlashWindowEx(ref ReturnFlashInfo info);
[DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
[DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint owner);
Dictionary<string, object>[] ArmoryItems() {
if (_armoryNative == null) _armoryNative = ReadMap(Path.Combine(_root,"armory.json"));
int[] order=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)_armoryNative["order"]),System.Convert.ToInt32));
// Classes listed in "order" sort by their position in that list, and any other class sorts after
// them by 100 plus its ident. For example, with order [5,3], ident 5 gets key 0, ident 3 gets key
// 1 and ident 7 gets key 107.
return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(Rows(Hangar(),"productionClasses"),x=>{int p=Array.IndexOf(order,(int)Num(x,"ident",0));return p>=0?p:100+(int)Num(x,"ident",0);}));
}
/// <summary>
/// Building needs all of these: the class is unlocked, stock mode is manual (restockMode 1), at
/// least one production queue slot is 0, and reserved salvage plus this cost is strictly less than
/// resources. The sum is compared as unsigned 32-bit values.
/// </summary>
bool ArmoryCanBuild(Dictionary<string,object> item) { return item!=null && Flag(item,"unlocked",false) && Num(Hangar(),"restockMode",0)==1 && System.Linq.Enumerable.Any(System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)Hangar()["productionQueue"]),v=>System.Convert.ToInt32(v)==0) && (uint)(long)Num(Hangar(),"reservedSalvage",0)+(uint)(long)Num(item,"cost",0)<(uint)(long)Num(Hangar(),"resources",0); }
/// <summary>
/// Checks the conditions in a fixed order and returns the message for the first one that fails. The
/// last check calls ArmoryCanBuild, so any failure not caught earlier is reported as a salvage
/// shortfall.
/// </summary>
string ArmoryBuildReason(Dictionary<string,object> item) {
if (Num(Hangar(),"restockMode",0)!=1) return "Manual stock mode is required. No preference is changed by selecting equipment.";
if (!Flag(item,"unlocked",false)) return "This equipment is not available in the native campaign.";
if (!System.Linq.Enumerable.Any(System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)Hangar()["productionQueue"]),v=>System.Convert.ToInt32(v)==0)) return "All five native workspaces are occupied. Use - to reduce one unit, or Clear for this class.";
if (!ArmoryCanBuild(item)) return "Salvage must be strictly greater than total allocated cost plus this unit.";
return "Queue one unit. Cost is allocated now; production and debit occur at native mission returns until Clear.";
}
/// <summary>
/// Draws a filled border in palette colour 39 that ignores the mouse, plus an outline in colour 36
/// inset by 2 pixels on every side.
/// </summary>
void ArmoryFrame(Rect r, Brush fill) { var b=new Border{Width=r.Width,Height=r.Height,Background=fill,BorderBrush=new SolidColorBrush(Palette(39)),BorderThickness=new Thickness(1),IsHitTestVisible=false}; Canvas.SetLeft(b,r.X);Canvas.SetTop(b,r.Y);_canvas.Children.Add(b);NativeOutline(new Rect(r.X+2,r.Y+2,r.Width-4,r.Height-4),36); }
void ArmorySelect(int id) { _armoryIdent=id; ShowManagement("armory"); }
void ArmoryScroll(int direction) {
// The offset is clamped to the range 0 to items.Length-1. With an empty list it stays 0.
var items=ArmoryItems(); _armoryOffset=Math.Max(0,Math.Min(Math.Max(0,items.Length-1),_armoryOffset+direction)); ShowManagement("armory");
}
void ArmoryMove(int direction) {
var items=ArmoryItems(); if (items.Length==0) return;
// FindIndex gives -1 when the selected ident is not listed. Clamping then selects the first item,
// whichever direction was pressed.
int ordinal=Array.FindIndex(items,x=>Num(x,"ident",0)==_armoryIdent);
ordinal=Math.Max(0,Math.Min(items.Length-1,ordinal+direction));
int selected=(int)Num(items[ordinal],"ident",0);
// When the new selection is outside the visible rows, the list scrolls so that the selection
// becomes the top row.
if (!_armoryVisible.Contains(selected)) _armoryOffset=ordinal;
ArmorySelect(selected);
}
void ArmoryConfirm(string title,string body,Action yes) {
ShowNotice(title,body); _armoryYes=yes;
// Removes the elements at y 287 or below that ShowNotice added, so the YES/NO pair below replaces
// them.
foreach (UIElement old in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<UIElement>(_notice.Children),e=>Canvas.GetTop(e)>=287))) _notice.Children.Remove(old);
// The pending action is read and cleared, and the notice is closed, before the action runs. This
// lets the action open its own screen or notice.
TextButton("YES",new Rect(188,287,96,16),()=>{Action y=_armoryYes;_armoryYes=null;CloseNotice();if(y!=null)y();},null,"FONT2",_notice);
TextButton("NO",new Rect(356,287,96,16),()=>{_armoryYes=null;CloseNotice();},null,"FONT2",_notice);
}
void ArmoryScrap() {
var row=System.Linq.Enumerable.FirstOrDefault(Rows(Hangar(),"stock"),x=>Num(x,"ident",0)==_armoryIdent);
// Classes with no stock row cannot be scrapped, so the key does nothing for them.
if (row==null) return;
_scrapClass=_armoryIdent;_scrapQuantity=1;DrawStockScrapQuantity();
}
void StockScrapAdjust(int delta) {
var row=System.Linq.Enumerable.FirstOrDefault(Rows(Hangar(),"stock"),x=>Num(x,"ident",0)==_scrapClass);
if (row==null)return;
// Keeps the quantity between 1 and the stock count. With a count of 0, Math.Min gives 0 and
// Math.Max raises it back to 1.
_scrapQuantity=Math.Max(1,Math.Min((int)Num(row,"count",0),_scrapQuantity+delta));
DrawStockScrapQuantity();
}
void DrawStockScrapQuantity(){
var row=System.Linq.Enumerable.FirstOrDefault(Rows(Hangar(),"stock"),x=>Num(x,"ident",0)==_scrapClass);
if(row==null)return;
int count=(int)Num(row,"count",0);
_scrapQuantity=Math.Max(1,Math.Min(count,_scrapQuantity));
// Salvage is the unit price in tons times the quantity, divided by 10 using integer division, with
// a floor of 1, then converted to kg. For example, a price of 25 and quantity 3 give 75/10 = 7, so
// 7000 kg. A price of 2 and quantity 1 give 0, which is raised to 1, so 1000 kg.
long salvage=Math.Max(1L,(long)Num(row,"nativeUnitPriceTons",0)*_scrapQuantity/10L)*1000L;
// The dialog is rebuilt from scratch on each adjustment, so the count, the salvage figure and the
// button states always match _scrapQuantity.
ShowNotice("SCRAP QUANTITY","");
DrawText(NativeName("weapons",_scrapClass),new Rect(96,198,448,15),"FONT2",41,true,_notice);
DrawText("Mounted equipment is retained.",new Rect(96,215,448,15),"FONT2",41,true,_notice);
_scrapQuantityEditing=true;
foreach(UIElement old in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<UIElement>(_notice.Children),e=>Canvas.GetTop(e)>=287)))_notice.Children.Remove(old);
// The minus and plus buttons get a null action at the lower and upper limits.
TextButton("-",new Rect(201,238,36,16),_scrapQuantity>1?new Action(()=>StockScrapAdjust(-1)):null,null,"FONT2",_notice);
DrawText("Qty: "+_scrapQuantity+" / "+count,new Rect(241,238,148,16),"FONT2",41,true,_notice);
TextButton("+",new Rect(393,238,36,16),_scrapQuantity<count?new Action(()=>StockScrapAdjust(1)):null,null,"FONT2",_notice);
TextButton("ALL",new Rect(443,238,64,16),()=>{_scrapQuantity=count;DrawStockScrapQuantity();},null,"FONT2",_notice);
DrawText("Salvage: "+salvage+" kg",new Rect(128,263,384,16),"FONT2",41,true,_notice);
// BeginHangar is not passed the quantity. _scrapQuantity keeps whatever value it has when YES
// fires.
_armoryYes=()=>{_scrapQuantityEditing=false;BeginHangar("scrap-stock-quantity","armory",_scrapClass);};
TextButton("YES",new Rect(188,287,96,16),()=>{Action y=_armoryYes;_armoryYes=null;CloseNotice();if(y!=null)y();},null,"FONT2",_notice);
TextButton("NO",new Rect(356,287,96,16),()=>{_armoryYes=null;_scrapQuantityEditing=false;CloseNotice();},null,"FONT2",_notice);
}
void ArmoryMode() {
bool manual=Num(Hangar(),"restockMode",0)==1;
// The confirmed action switches restockMode to the opposite value: 0 when it is currently manual
// (1), otherwise 1.
ArmoryConfirm("STOCK PREFERENCE",manual?"Use native automatic stock? The production queue will be recalculated.":"Use native manual stock?",()=>BeginHangar("stock-mode","armory",manual?0:1));
}
bool ArmoryKey(Key key) {
// Keys are ignored while a native preparation or session is running or being prepared. Outside the
// armory screen, keys are ignored unless the scrap-quantity dialog is open.
if ((_screen!="armory" && (_notice==null || !_scrapQuantityEditing)) || _nativePreparing || _sessionPreparing || _sessionActive) return false;
// Scrap-page Left/Right adjust the highlighted quantity while YES/NO
// retain their native roles.
if (_notice != null) {
if (_scrapQuantityEditing) {
if (key == Key.Left || key == Key.Subtract || key == Key.OemMinus) { StockScrapAdjust(-1); return true; }
}
if (_scrapQuantityEditing) {
if (key == Key.Right || key == Key.Add || key == Key.OemPlus) { StockScrapAdjust(1); return true; }
}
// A notice with no pending confirmation does not take the key.
if (_armoryYes==null)return false;
// Y and Return confirm the dialog. Return also triggers manufacture at 236, but that line is only
// reached when no notice is open.
if(key==Key.Y||key==Key.Return){Action y=_armoryYes;_armoryYes=null;CloseNotice();y();return true;}
if(key==Key.N||key==Key.Escape){_armoryYes=null;_scrapQuantityEditing=false;CloseNotice();return true;}
return false;
}
// Up and Down move the selection by one row. PageUp and PageDown scroll by 12 rows.
if(key==Key.Up||key==Key.Down){ArmoryMove(key==Key.Up?-1:1);return true;}
if(key==Key.Prior||key==Key.Next){ArmoryScroll(key==Key.Prior?-12:12);return true;}
var row=System.Linq.Enumerable.FirstOrDefault(ArmoryItems(),x=>Num(x,"ident",0)==_armoryIdent);
// Recognised armory keys return true even when their action is refused, so they are consumed and
// never reach other handlers.
if(key==Key.Return||key==Key.Add){if(ArmoryCanBuild(row))BeginHangar("manufacture","armory",_armoryIdent);return true;}
// Decreasing or clearing a queue needs at least one queued unit and manual stock mode.
if(key==Key.Subtract||key==Key.OemMinus){if(row!=null&&Num(row,"queued",0)>0&&Num(Hangar(),"restockMode",0)==1)BeginHangar("decrease-manufacture","armory",_armoryIdent);return true;}
if(key==Key.Delete){ArmoryScrap();return true;}
if(key==Key.M){ArmoryMode();return true;}
if(key==Key.C){if(row!=null&&Num(row,"queued",0)>0&&Num(Hangar(),"restockMode",0)==1)BeginHangar("cancel-manufacture","armory",_armoryIdent);return true;}
return false;
}}}
