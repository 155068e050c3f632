using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
namespace EarthSiege2.Resurrection {
 /// <summary>
 /// The installed program's start, Programs\Play.exe. It binds a run to the installed candidate manifest
 /// (Data\run\open.json and launches\{session}\started.json, which Program.Main waits for and
 /// OpeningIsBound checks), starts Game\ResurrectionLauncher.exe, and holds byte 0 of
 /// Data\run\launcher.lock while it runs, so that uninstall waits for it.
 /// </summary>
 internal static class Play {
  private static int Main() {
   string game=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Game"), run=Path.Combine(BetaPaths.Data(game),"run"), session=Guid.NewGuid().ToString("N"), manifest;
   using(var sha=SHA256.Create()) using(var file=File.OpenRead(Path.Combine(game,"candidate-manifest.json"))) manifest=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant();
   var json=new JavaScriptSerializer();
   using var held=new FileStream(Path.Combine(run,"launcher.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.ReadWrite); held.Lock(0,1);
   File.WriteAllText(Path.Combine(run,"open.json"),json.Serialize(new Dictionary<string,object>{{"session",session},{"manifest",manifest}}));
   var start=new ProcessStartInfo(Path.Combine(game,"ResurrectionLauncher.exe")){UseShellExecute=false,WorkingDirectory=game};
   start.EnvironmentVariables["ES2R_FULL_RUN_SESSION"]=session; start.EnvironmentVariables["ES2R_FULL_RUN_MANIFEST"]=manifest;
   using var frontend=Process.Start(start);
   string launch=Directory.CreateDirectory(Path.Combine(run,"launches",session)).FullName;
   File.WriteAllText(Path.Combine(launch,"started.json"),json.Serialize(new Dictionary<string,object>{{"pid",frontend.Id},{"creation",frontend.StartTime.ToFileTimeUtc()}}));
   frontend.WaitForExit();
   return frontend.ExitCode;
  }}}
