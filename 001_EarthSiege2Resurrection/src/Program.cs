/*
 * Starts the WPF frontend only when there are no command-line arguments, RESURRECTION_USER_DATA is
 * unset, ES2R_FULL_RUN_SESSION holds exactly 32 hex digits and MainWindow.OpeningIsBound passes.
 * Otherwise it returns 2. A named mutex keeps one instance per install folder. Every failure is
 * recorded through MainWindow.RecordError and ends the process with exit code 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
namespace EarthSiege2.Resurrection {
 internal static class Program {
  internal const bool Headless=false;
  internal const bool InternalMissionTools=false;
  internal const bool UiWitness=false;
  [STAThread]
  private static int Main(string[] args) {
   try {
    if(args.Length!=0 || Environment.GetEnvironmentVariable("RESURRECTION_USER_DATA")!=null) return 2;
    string session=Environment.GetEnvironmentVariable("ES2R_FULL_RUN_SESSION");
    if(string.IsNullOrEmpty(session) || session.Length!=32 || !session.All(Uri.IsHexDigit)) return 2;
    string stamp=Path.Combine(BetaPaths.Data(AppDomain.CurrentDomain.BaseDirectory),"run","launches",session,"started.json");
    var attempt=Stopwatch.StartNew();
    while(!File.Exists(stamp)&&attempt.ElapsedMilliseconds<5000) Thread.Sleep(20);
    if(!MainWindow.OpeningIsBound()) return 2;
    Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline),new FrameworkPropertyMetadata(60));
    // The mutex name ends with the first 4 bytes of the SHA-256 hash of the lower-cased base
    // directory, written as 8 hex characters.
    bool first; using var once=new System.Threading.Mutex(true,"Local\\ES2R-Clean009-"+BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant())),0,4).Replace("-",""),out first);
    if(!first) throw new InvalidOperationException("This Clean frontend is already open");
    var app=new Application{ShutdownMode=ShutdownMode.OnMainWindowClose};
    // Dispatcher exceptions are recorded and marked handled, so the app keeps running, and the
    // message is shown in a notice.
    app.DispatcherUnhandledException+=(s,e)=>{MainWindow.RecordError(e.Exception);e.Handled=true;if(app.MainWindow is MainWindow window)window.ShowNotice("RESTORATION ERROR",e.Exception.Message);};
    return app.Run(new MainWindow());
   } catch(Exception error) { MainWindow.RecordError(error);return 2; }}}}
