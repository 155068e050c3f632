using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EarthSiege2.Resurrection {
 internal sealed partial class MainWindow : Window {
  // The front end lives in <install>\Programs\Game\; its data is BetaPaths.Data of that folder, <install>\Data.
  readonly string _root=AppDomain.CurrentDomain.BaseDirectory,_assetRoot=AppDomain.CurrentDomain.BaseDirectory;
  string _userRoot,_campaignId="",_screen,_nativeMission,_missionPane="briefing",_beforeMedia,_beforeXboxHelp,_cinematicPlaybackExit,_registrationName="";
  readonly Canvas _canvas=new Canvas{Width=640,Height=480,ClipToBounds=true,Background=Brushes.Black};
  readonly JavaScriptSerializer _json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
  readonly List<NativeHit> _hits=new List<NativeHit>(),_padHits=new List<NativeHit>();
  readonly Dictionary<string,BitmapSource> _texts=new Dictionary<string,BitmapSource>(),_imageFiles=new Dictionary<string,BitmapSource>();
  readonly Dictionary<string,Dictionary<string,object>> _fontMetrics=new Dictionary<string,Dictionary<string,object>>();
  readonly Dictionary<string,MediaPlayer> _effects=new Dictionary<string,MediaPlayer>(StringComparer.OrdinalIgnoreCase);
  readonly HashSet<string> _audioOpened=new HashSet<string>();
  readonly List<int> _armoryVisible=new List<int>();
  // -1: no pad, no bay, no armory row and no proposed save name yet.
  int _padIndex=-1,_hangarIndex=-1,_armoryIdent=-1,_saveNameSlot=-1,_scrapQuantity=1,_briefingVisit;
  EventHandler _openingRendering;

  /// <summary>
  /// The window draws a fixed 640×480 canvas, scaled to the maximized window. Keys go to the
  /// screen handlers on KeyDown, after the notice scroller and the map's PreviewKeyDown.
  /// </summary>
  public MainWindow() {
   _userRoot=BetaPaths.Data(_root);ValidateUserRoot();LoadPrivateSettings();
   // The screen layout is layout.json, beside the native UI art.
   _layout=ReadMap(NativePath("layout.json"));
   Title="EarthSiege II: Resurrection";Background=Brushes.Black;WindowState=WindowState.Maximized;
   Content=_viewport=new Grid{Background=Brushes.Black,Children={new Viewbox{Stretch=Stretch.Uniform,Child=_canvas}}};
   InitializeController();InitializeAudio();
   KeyDown+=(s,e)=>{if(!e.Handled)e.Handled=PreferenceShortcut(e.Key)||FidelityKey(e.Key)||NativeSaveKey(e.Key)||RegistrationKey(e.Key)||ArmoryKey(e.Key)||GlobalKey(e.Key);};
   TextInput+=(s,e)=>{NativeSaveText(e.Text);RegistrationText(e.Text);};
   MouseWheel+=NativeWheel;
   Closing+=(s,e)=>{_closing=true;AbortCinematicEvent(false);StopVideo();StopTacticalClock();StopOpening();CancelNativePreparation();};
   Closed+=(s,e)=>DisposeAudio();
   ShowMain();}
  /// <summary>
  /// Escape goes back as the pad's B does. F1 opens the controller help and F2 the media library
  /// from the main menu and the service bay screens but save, which their BACK can return to
  /// without losing state. Like the pad, no key acts while a session or a job runs.
  /// </summary>
  bool GlobalKey(Key key){if(_sessionActive||_sessionPreparing||_nativePreparing||_closing||_noticeIsLoading)return false;if(key==Key.Escape){PadBack();return true;}if((key!=Key.F1&&key!=Key.F2)||_notice!=null||_screen=="save"||!(TabScreens.ContainsValue(_screen)||_screen=="service-bay"))return false;if(key==Key.F1)ShowXboxControls(0);else Navigate("media");return true;}

  /// <summary>
  /// The readers below fall back when the map, the key or the value is missing, so optional
  /// service fields need no checks at their callers.
  /// </summary>
  private static double Num(Dictionary<string,object> d,string key,double fallback=0){object v;return d!=null&&key!=null&&d.TryGetValue(key,out v)&&v!=null?Convert.ToDouble(v,CultureInfo.InvariantCulture):fallback;}
  private static string Str(Dictionary<string,object> d,string key,string fallback=""){object v;return d!=null&&key!=null&&d.TryGetValue(key,out v)&&v!=null?Convert.ToString(v,CultureInfo.InvariantCulture):fallback;}
  private static bool Flag(Dictionary<string,object> d,string key,bool fallback=false){object v;return d!=null&&key!=null&&d.TryGetValue(key,out v)&&v is bool?(bool)v:fallback;}
  private static Dictionary<string,object> Map(Dictionary<string,object> d,string key){object v;return d!=null&&key!=null&&d.TryGetValue(key,out v)?v as Dictionary<string,object>:null;}
  private static Dictionary<string,object>[] Rows(Dictionary<string,object> d,string key){object v;return d!=null&&key!=null&&d.TryGetValue(key,out v)&&v is IEnumerable&&!(v is string)?((IEnumerable)v).OfType<Dictionary<string,object>>().ToArray():new Dictionary<string,object>[0];}
  /// <summary>
  /// Null for a missing file; malformed JSON throws. Each call has its own serializer, because
  /// worker threads read too, and broker files may be open for writing.
  /// </summary>
  private Dictionary<string,object> ReadMap(string path){if(!File.Exists(path))return null;using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))using(var reader=new StreamReader(stream,Encoding.UTF8))return new JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());}
  /// <summary>
  /// Layout rectangles come as [x,y,width,height] or {x,y,width,height}.
  /// </summary>
  private static Rect RectOf(object value){var map=value as Dictionary<string,object>;if(map!=null)return new Rect(Num(map,"x"),Num(map,"y"),Num(map,"width"),Num(map,"height"));double[] v=((IEnumerable)value).Cast<object>().Select(o=>Convert.ToDouble(o,CultureInfo.InvariantCulture)).ToArray();return new Rect(v[0],v[1],v[2],v[3]);}
  /// <summary>
  /// One command-line argument as Windows splits it: backslashes are doubled before a quote and at
  /// the end, and quotes are escaped, so C:\A\ becomes "C:\A\\". Null is an empty argument.
  /// </summary>
  private static string Quote(string value){var b=new StringBuilder("\"");int slashes=0;foreach(char c in value??""){if(c=='\\'){slashes++;continue;}b.Append('\\',c=='"'?slashes*2+1:slashes).Append(c);slashes=0;}return b.Append('\\',slashes*2).Append('"').ToString();}
  private static string Sha(string path){return TacticalMap.Hash(path);}
  /// <summary>
  /// Appends to Data\user-data\logs\frontend-error.log, the log the messages name. It runs before
  /// any window exists and never throws.
  /// </summary>
  internal static void RecordError(Exception error){try{string logs=Path.Combine(BetaPaths.Data(AppDomain.CurrentDomain.BaseDirectory),"user-data","logs");Directory.CreateDirectory(logs);File.AppendAllText(Path.Combine(logs,"frontend-error.log"),DateTimeOffset.UtcNow.ToString("o",CultureInfo.InvariantCulture)+" "+error+Environment.NewLine,new UTF8Encoding(false));}catch(Exception){}}
  // The native UI art lives in assets\native-ui, beside assets\native-audio.
  private string NativePath(string relative){return Path.Combine(_assetRoot,"assets","native-ui",relative);}
  private string UserData{get{return Path.Combine(_userRoot,"user-data");}}
  private BitmapSource ImageFile(string relative){BitmapSource cached;if(_imageFiles.TryGetValue(relative,out cached))return cached;var i=new BitmapImage();i.BeginInit();i.CacheOption=BitmapCacheOption.OnLoad;i.UriSource=new Uri(NativePath(relative));i.EndInit();i.Freeze();return _imageFiles[relative]=i;}
  private Image AddImage(string relative,Rect rect){var image=new Image{Source=ImageFile(relative),Width=rect.Width,Height=rect.Height,Stretch=Stretch.Fill,IsHitTestVisible=false};RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.NearestNeighbor);Canvas.SetLeft(image,rect.X);Canvas.SetTop(image,rect.Y);_canvas.Children.Add(image);return image;}
  /// <summary>
  /// The JSON goes to a temporary file that is flushed to disk, then moved or replaced, so a
  /// save leaves either the old file or the new one, never a partial file. File.Replace needs an
  /// existing target, which is why a first save uses Move.
  /// </summary>
  private void WriteJson(string path,object value){Directory.CreateDirectory(Path.GetDirectoryName(path));var temporary=path+".tmp";using(var stream=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None)){var bytes=Encoding.UTF8.GetBytes(_json.Serialize(value));stream.Write(bytes,0,bytes.Length);stream.Flush(true);}if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);}
  private void SaveSettings(){WritePrivateSettings();}
 }
}
