/*
 * Runs the frontend's Python helper processes, drives a mission session from the launcher window,
 * and draws the crew and squad panels of the hangar screens. RunWorker turns a quoted script path
 * plus arguments into one of a few fixed service calls. It runs the call with a 15-second limit
 * and returns the JSON reply only when the reply reports success. StartSession starts the session
 * broker, polls files in the per-session folder while it runs, then reads result.json to choose
 * how the window returns and whether the awaited _sessionFinished task gets true. The focus
 * helpers compare the Win32 foreground and last-input state with values the session recorded, and
 * the drawing methods read hangar dictionaries and layer PNG sprites onto _canvas.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EarthSiege2.Resurrection
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Accepts only argument strings that begin with a known quoted script path followed by a
        /// space; anything else throws before a process starts. The rewritten remainder goes to
        /// frontend_store.py unless the prefix selects independent_modes.py or graphics_choice.py.
        /// </summary>
        async Task<Dictionary<string, object>> RunWorker(string arguments)
        {
            string script = null;
            string service = "frontend_store.py";
            // Each pair maps a script path under _root to a command word. Keeping the prefix's
            // trailing space joins the word to the rest, so the quoted hangar path followed by "
            // list" becomes "campaign list".
            foreach (string[] pair in new[]{new[]{"c65/hangar.py","campaign"},new[]{"c682/slots.py","slots"},new[]{"play/session","play"}})
            {
                string prefix = Quote(Path.Combine(_root,pair[0]))+" ";
                if (arguments.StartsWith(prefix,StringComparison.Ordinal)){script=pair[1]+arguments.Substring(prefix.Length-1);break;}
            }
            // The later prefix checks still run after a loop match, so a later match replaces both
            // script and service.
            string independentPrefix=Quote(BetaPaths.Runtime(_root,"independent_modes.py"))+" ";
            if (arguments.StartsWith(independentPrefix,StringComparison.Ordinal)){script=arguments.Substring(independentPrefix.Length);service="independent_modes.py";}
            string graphicsPrefix=Quote(BetaPaths.Runtime(_root,"graphics_choice.py"))+" ";
            if (arguments.StartsWith(graphicsPrefix,StringComparison.Ordinal))
            {
                // The graphics service receives this launcher's process id as its first argument,
                // ahead of the caller's arguments.
                script=Process.GetCurrentProcess().Id+" "+arguments.Substring(graphicsPrefix.Length);service="graphics_choice.py";
            }
            string campaignsPrefix=Quote(BetaPaths.Runtime(_root,"frontend_store.py"))+" campaigns ";
            // Cutting only the length of the quoted path and its space keeps the word "campaigns"
            // at the start of the script arguments.
            if (arguments.StartsWith(campaignsPrefix,StringComparison.Ordinal)){script=arguments.Substring(campaignsPrefix.Length-"campaigns ".Length);}
            if (script==null) throw new InvalidOperationException("Unsupported Clean data service");
            var bootstrap=ReadMap(Path.Combine(_root,"bootstrap.json"));var timer=Stopwatch.StartNew();
            // -I, -B and -X utf8 start Python in isolated mode, without writing bytecode files and
            // in UTF-8 mode; the interpreter path comes from bootstrap.json.
            var start=new ProcessStartInfo{FileName=Str(bootstrap,"python",""),Arguments="-I -B -X utf8 "+Quote(BetaPaths.Runtime(_root,service))+" "+script,WorkingDirectory=_root,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            CampaignEnvironment(start);
            using (var process=new Process{StartInfo=start})
            try
            {
                // _preparationProcess points at the running helper only during this call; the
                // finally block clears it before the process object is disposed.
                process.Start();_preparationProcess=process;
                // Both pipes are drained at once, so a helper that fills one pipe cannot block
                // while the other is being read.
                Task<string> stdout=process.StandardOutput.ReadToEndAsync();
                Task<string> stderr=process.StandardError.ReadToEndAsync();
                Task completed=Task.Run(delegate{process.WaitForExit();});
                // The exit wait runs on a pool thread and races the 15000 ms delay, so the
                // caller's thread is not blocked while the helper runs.
                if (await Task.WhenAny(new Task[]{completed,Task.Delay(15000)})!=completed)
                {
                    // After the kill, the code waits up to 2 seconds for the exit before it
                    // reports the timeout.
                    process.Kill();
                    process.WaitForExit(2000);
                    throw new TimeoutException("Clean preparation exceeded 15 seconds");
                }
                string text=await stdout,error=await stderr;
                // Success needs both exit code 0 and a true "ok" flag. A reply that parses but
                // fails either check is logged with its stdout and stderr; a reply that cannot be
                // parsed is logged with stderr and the parse exception.
                try{var result=_json.Deserialize<Dictionary<string,object>>(text);if (process.ExitCode==0&&Flag(result,"ok",false))return result;RecordError(new InvalidDataException("Data service "+service+": "+text+"\n"+error));}
                catch (Exception exception){RecordError(new InvalidDataException("Data service "+service+": "+error,exception));}
                // Every failure path ends at this generic message; the details go only to the
                // error log.
                throw new InvalidDataException("The game service could not complete the request. See Data\\user-data\\logs\\frontend-error.log.");
            }
            finally{_preparationProcess=null;}
        }

        /// <summary>
        /// async void, so callers cannot await it; they can wait on _sessionFinished, which gets
        /// true only when the mission closed and restored with no error and no graphics refusal.
        /// The two flags make a second call return at once while a session is preparing or running.
        /// </summary>
        async void StartSession(bool fixture)
        {
            if (_sessionActive || _sessionPreparing) return;
            // A fixture request never starts a mission here.
            if (fixture || !CleanPermission())
            {
                ShowNotice("MISSION NOT AVAILABLE","Open EarthSiege II: Resurrection from its installed shortcut. If a mission was interrupted, see the Troubleshooting guide.");
                return;
            }
            // Campaign mode needs a hangar preparation that is not dirty; every mode needs a
            // selected mission.
            if ((!IndependentMode && _hangarPreparationDirty) || !_selectedMission){ShowNotice("MISSION","Open MISSION to prepare the current formation.");return;}
            string mode=IndependentMode?_activeMode:"campaign";
            // The click time is passed as raw Stopwatch ticks together with Stopwatch.Frequency,
            // so the session script gets both the count and its unit.
            long click=Stopwatch.GetTimestamp();
            _sessionPreparing=true;StopTacticalClock();ShowLoading("MISSION STARTING","Verifying native inputs, then starting DBSIM directly...");
            bool terrainRefused=false,campaignFocusHandled=false;long? returnFocusTick=null;int brokerPid=0;Dictionary<string,object> returnHandoff=null;IntPtr frontendForeground=GetForegroundWindow();
            try
            {
                // MissionValid runs on a pool thread, so the loading notice stays responsive while
                // the inputs are verified.
                if (!await Task.Run(delegate{return MissionValid();}))throw new InvalidDataException("Prepared input hashes changed");
                var bootstrap=ReadMap(Path.Combine(_root,"bootstrap.json"));
                // The "N" format gives 32 hex digits without hyphens, and the same id names the
                // session folder under run/entries.
                _sessionId=Guid.NewGuid().ToString("N");
                _sessionFolder=Path.Combine(_userRoot,"run/entries",_sessionId);
                _sessionError=null;_sessionRestored=false;
                var start=new ProcessStartInfo
                {
                    FileName=Str(bootstrap,"python",""),Arguments="-I -B -X utf8 "+Quote(BetaPaths.Runtime(_root,"frontend_session.py"))+" --run --mode "+mode+" --session "+_sessionId+" --preparation "+_preparedId+" --frontend "+Process.GetCurrentProcess().Id+" --action-ticks "+click+" --action-frequency "+Stopwatch.Frequency,
                    WorkingDirectory=_root,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true
                };
                CampaignEnvironment(start);
                SessionMenuPreferences(start,mode);
                _brokerProcess=new Process{StartInfo=start};
                _brokerProcess.Start();
                // Lets the broker process set the foreground window, which Windows otherwise
                // refuses to a process that is not in the foreground.
                AllowSetForegroundWindow((uint)_brokerProcess.Id);
                Task<string> output=_brokerProcess.StandardOutput.ReadToEndAsync(),error=_brokerProcess.StandardError.ReadToEndAsync();
                // These flags flip only after the broker has started; an exception before this
                // point leaves _sessionActive false and goes to the catch below.
                _sessionActive=true;_sessionPreparing=false;_sessionFinished=new TaskCompletionSource<bool>();StopOpening();StopVideo();UpdateMusic();
                Process brokerProcess=_brokerProcess;
                brokerPid=brokerProcess.Id;
                // The wait runs on a pool thread, so the poll loop stays on the UI thread, where
                // Hide and the focus calls run.
                Task exit=Task.Run(delegate{brokerProcess.WaitForExit();});
                while (!exit.IsCompleted)
                {
                    var progress=ReadMap(Path.Combine(_sessionFolder,"status.json"));
                    // Once status.json reports the "resumed" phase, the launcher hides, unless
                    // campaign focus was already handed back.
                    if (!campaignFocusHandled && progress!=null&&Str(progress,"phase","")=="resumed"&&IsVisible)Hide();
                    // TryCampaignForeground returns false until a matching return-focus.json
                    // exists, so each poll retries; once it returns true, no further attempts are
                    // made.
                    if (mode=="campaign"&&!campaignFocusHandled)campaignFocusHandled=TryCampaignForeground(brokerPid,"after-native-exit");
                    // A closing native window can terminate at any time.
                    // Poll often enough to ask for foreground before the
                    // user can reach a maximized briefing.
                    await Task.WhenAny(new Task[]{exit,Task.Delay(mode=="campaign"?35:100)});
                }
                // The pipes are awaited only after the exit, and their text is used only in the
                // error log.
                string stdout=await output,stderr=await error;
                var result=ReadMap(Path.Combine(_sessionFolder,"result.json"));
                var refused=ReadMap(Path.Combine(_sessionFolder,"campaign-refused.json"));
                _sessionRestored=Flag(result,"closed",false)&&Flag(result,"restored",false);
                _engineExitHex=Str(result,"nativeExitHex","");
                // Exit code 21 counts as a graphics refusal only when the run also closed and
                // restored, result.json sets graphicsRefused and graphics-refused.json exists.
                // Such a run is not logged as an error and leads to the retry offer below.
                terrainRefused=brokerProcess.ExitCode==21&&_sessionRestored&&Flag(result,"graphicsRefused",false)&&File.Exists(Path.Combine(_sessionFolder,"graphics-refused.json"));
                // A non-zero exit, a run that did not both close and restore, or a
                // campaign-refused.json each count as an error; the refused file's message wins
                // over result.json's.
                if (!terrainRefused && (brokerProcess.ExitCode!=0||!_sessionRestored||refused!=null))
                {
                    string session=refused!=null?Str(refused,"error",""):Str(result,"error","");
                    RecordError(new InvalidDataException("Session "+_sessionId+"; exit "+brokerProcess.ExitCode+"\n"+session+"\n"+stderr+"\n"+stdout));
                    _sessionError="Reopen the mission briefing to recover your last confirmed state. If recovery needs your choice, close the game and reopen Play. See Data\\user-data\\logs\\frontend-error.log.";
                }
                // JavaScriptSerializer yields int or long for whole numbers, so both are accepted.
                // A tick is kept only from 0 up to uint.MaxValue minus one, so 4294967295 itself
                // is dropped and no return focus is attempted.
                if (_sessionError==null&&_sessionRestored&&result!=null&&result.TryGetValue("returnFocusTick",out object tick)&&(tick is int||tick is long))
                {
                    long value=Convert.ToInt64(tick);
                    if (value>=0&&value<uint.MaxValue){returnFocusTick=value;returnHandoff=Map(result,"returnFocusHandoff");}
                }
                brokerProcess.Dispose();_brokerProcess=null;
            }
            catch (Exception exception)
            {
                // Any exception, including the hash mismatch from MissionValid, replaces earlier
                // session text with this message and is logged.
                _sessionError="The mission could not start. See Data\\user-data\\logs\\frontend-error.log.";
                RecordError(exception);
            }
            finally
            {
                _sessionActive=false;_sessionPreparing=false;
                // The window is shown again in every outcome, before any return routing, since it
                // may have been hidden during the run.
                CloseNotice();ShowSessionWindow(this);
                if (mode=="campaign")
                {
                    // A campaign gets a second focus attempt after the broker exits, but only for
                    // a clean run that reported a return tick.
                    if (!campaignFocusHandled&&_sessionError==null&&returnFocusTick.HasValue)campaignFocusHandled=TryCampaignForeground(brokerPid,"after-broker-exit");
                }
                else
                {
                    // Outside campaign mode, the launcher activates only when the run was clean
                    // and the recorded foreground window and last-input tick still match now. If
                    // activation fails, the window flashes instead.
                    bool inputCurrent=_sessionError==null&&returnFocusTick.HasValue;
                    ReturnInputUnchanged(returnFocusTick);
                    bool foregroundCurrent=inputCurrent&&ReturnHandoffUnchanged(returnHandoff);
                    bool foreground=foregroundCurrent&&Activate();
                    if (foregroundCurrent&&!foreground)FlashReturnWindow();
                }
                // A graphics refusal in training or instant-action returns to that mode's screen
                // before the retry offer; any other mode, campaign included, only gets the retry
                // offer.
                if (terrainRefused)
                {
                    if (mode=="training")DrawTraining();else if (mode=="instant-action")ShowMain();
                    OfferSierraRetry();
                }
                else if (mode!="campaign"){ReturnIndependent();if(_sessionError!=null)ShowNotice("MISSION STOPPED",_sessionError);}
                else if (_sessionError==null)await CompleteCampaignReturn();else{ShowBay();ShowNotice("MISSION STOPPED",_sessionError);}
                UpdateMusic();
                // TrySetResult does nothing on a task that is already completed, so a failure
                // before a new task was created cannot change an earlier session's result.
                if (_sessionFinished!=null)_sessionFinished.TrySetResult(!terrainRefused&&_sessionRestored&&_sessionError==null);
            }
        }

        /// <summary>
        /// Flashes the launcher three times to draw attention without taking focus. A window that
        /// has never been shown has no handle yet, so nothing is flashed.
        /// </summary>
        void FlashReturnWindow()
        {
            var flash=new ReturnFlashInfo
            {
                Size=(uint)Marshal.SizeOf(typeof(ReturnFlashInfo)),
                Window=new System.Windows.Interop.WindowInteropHelper(this).Handle,
                Flags=2,Count=3
            };
            if (flash.Window!=IntPtr.Zero)FlashWindowEx(ref flash);
        }

        /// <summary>
        /// True only when the foreground window and the last-input tick both still equal the
        /// recorded handoff, which means no input arrived and focus did not move since the handoff
        /// was recorded. For example, a recorded window 4660 and tick 1000 pass against an active
        /// 4660 and 1000, but fail at tick 1001 or when no active tick is known.
        /// </summary>
        internal static bool CanActivateAfterReturn(long? expectedWindow,long? expectedTick,long activeWindow,uint? activeTick)
        {
            long expectedValue;
            return expectedWindow.HasValue&&(expectedValue=expectedWindow.Value)>=0&&
                expectedValue==activeWindow&&
                expectedTick.HasValue&&expectedTick.Value>=0&&expectedTick.Value<=uint.MaxValue&&
                activeTick.HasValue&&expectedTick.Value==activeTick.Value;
        }

        static bool ReturnHandoffUnchanged(Dictionary<string,object> handoff)
        {
            object window,input;
            if (handoff==null||!handoff.TryGetValue("window",out window)||!handoff.TryGetValue("tick",out input)||
                (!(window is int)&&!(window is long))||(!(input is int)&&!(input is long)))return false;
            IntPtr before=GetForegroundWindow();long beforeValue=before.ToInt64();
            var info=new ReturnInputInfo{Size=(uint)Marshal.SizeOf(typeof(ReturnInputInfo))};
            // Reading the foreground again after GetLastInputInfo rejects the case where focus
            // moved between the two reads, so the window and the tick describe the same moment.
            if (!GetLastInputInfo(ref info)||GetForegroundWindow()!=before)return false;
            return CanActivateAfterReturn(Convert.ToInt64(window),Convert.ToInt64(input),beforeValue,info.Tick);
        }

        /// <summary>
        /// With expected (500, 1200), only a current (500, 1200) matches. An expected and current
        /// (0, 0) also matches, while a current (500, 0) fails because a non-zero window needs a
        /// non-zero owner. A negative expected window never matches.
        /// </summary>
        internal static bool CampaignForegroundEligible(long expectedWindow,uint expectedOwner,long window,uint owner)
        {
            // Native teardown may pause before exposing the new foreground.
            // A known owner must match; an empty foreground is retryable
            // while the fresh-event ticket remains valid.
            return expectedWindow>=0&&window==expectedWindow&&owner==expectedOwner&&
                ((window==0&&owner==0)||(window!=0&&owner!=0));
        }

        /// <summary>
        /// Builds a one-line diagnostic of the current foreground window, its owning process id,
        /// this window's handle, its visibility and state, and whether this window owns the
        /// foreground. ownerPid stays 0 when there is no foreground window.
        /// </summary>
        string ForegroundState()
        {
            IntPtr foreground=GetForegroundWindow();
            IntPtr own=new System.Windows.Interop.WindowInteropHelper(this).Handle;
            uint ownerPid=0;if(foreground!=IntPtr.Zero)GetWindowThreadProcessId(foreground,out ownerPid);
            return "foreground="+foreground.ToInt64()+" ownerPid="+ownerPid+" wpf="+own.ToInt64()+" visible="+IsVisible+" state="+WindowState+" ownsForeground="+(own!=IntPtr.Zero&&foreground==own);
        }

        /// <summary>
        /// Returns false while the handoff is missing or does not match this session, broker and
        /// frontend with nativeExit 3, so the caller retries. Once a well-formed handoff is found,
        /// it returns true whether or not focus was taken, which ends the retries.
        /// </summary>
        bool TryCampaignForeground(int brokerPid,string phase)
        {
            var handoff=ReadMap(Path.Combine(_sessionFolder,"return-focus.json"));
            if (handoff==null||Str(handoff,"session","")!=_sessionId||Num(handoff,"broker",0)!=brokerPid||Num(handoff,"frontend",0)!=Process.GetCurrentProcess().Id||Num(handoff,"nativeExit",0)!=3)return false;
            var foreground=Map(handoff,"foreground");
            object window,owner,at;
            if (foreground==null||!foreground.TryGetValue("window",out window)||!foreground.TryGetValue("owner",out owner)||(!(window is int)&&!(window is long))||(!(owner is int)&&!(owner is long))||!handoff.TryGetValue("capturedNs",out at)||(!(at is long)&&!(at is int)))return false;
            long expected=Convert.ToInt64(window),expectedOwner=Convert.ToInt64(owner);
            // The owner must fit in a 32-bit process id before the cast below.
            if (expectedOwner<0||expectedOwner>uint.MaxValue)return false;
            // Age in seconds between now and the capture, with now taken from Stopwatch, so
            // capturedNs must come from the same monotonic clock. For example, now at 100.5 s and
            // capturedNs 99000000000 give an age of 1.5, inside the 2-second window.
            double age=((double)Stopwatch.GetTimestamp()/Stopwatch.Frequency)-Convert.ToInt64(at)/1000000000.0;
            // Showing the window first gives it a handle that can be asked to take the foreground.
            ShowSessionWindow(this);
            IntPtr activeForeground=GetForegroundWindow();
            IntPtr target=new System.Windows.Interop.WindowInteropHelper(this).Handle;
            uint activeOwner=0;if(activeForeground!=IntPtr.Zero)GetWindowThreadProcessId(activeForeground,out activeOwner);
            // Already owning the foreground counts as handled, with no request made.
            if (target!=IntPtr.Zero&&activeForeground==target)return true;
            // A request is made only within 2 seconds of the capture, when the current foreground
            // and its owner still match the capture and the foreground did not change during the
            // check.
            bool exact=age>=0&&age<=2.0&&target!=IntPtr.Zero&&
                CampaignForegroundEligible(expected,(uint)expectedOwner,activeForeground.ToInt64(),activeOwner)&&
                GetForegroundWindow()==activeForeground;
            bool request=exact&&SetForegroundWindow(target);
            bool activeAfter=target!=IntPtr.Zero&&GetForegroundWindow()==target;
            // If the request did not take effect, a flash is queued for when the dispatcher goes
            // idle. It happens only if focus is still elsewhere and the window is visible.
            if (exact&&!activeAfter)Dispatcher.BeginInvoke(new Action(delegate{if(GetForegroundWindow()!=target&&IsVisible)FlashReturnWindow();}),System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            return true;
        }

        internal static void ShowSessionWindow(Window window)
        {
            // The launcher is created maximized but hidden while Sierra's
            // OpenGL window owns the display.  Showing the hidden window
            // directly presents its unmaximized briefing briefly.
            if (!window.IsVisible)
            {
                bool activatedOnShow=window.ShowActivated;
                try{window.WindowState=WindowState.Normal;window.ShowActivated=false;window.Show();}finally{window.ShowActivated=activatedOnShow;}
            }
            // The window is maximized on every call, including when it was already visible.
            window.WindowState=WindowState.Maximized;
        }

        /// <summary>
        /// Lists the primary pilot first, then active pilots whose order lies from 1 to
        /// squadCapacity minus one, sorted by order. With a capacity of 4, orders 1 to 3 are
        /// listed, so a primary plus three pilots reads "(4/4)"; the count includes the primary.
        /// </summary>
        string DeploymentSummary()
        {
            var hangar=Hangar();if (hangar==null)return "Formation not yet loaded.";
            var pilots=new List<string>();
            var primary=Map(hangar,"primaryPilot");if (primary!=null)pilots.Add(Str(primary,"name",""));
            foreach (var pilot in Rows(hangar,"pilots").Where(delegate(Dictionary<string,object> v){return Flag(v,"active",false)&&Num(v,"order",0)>0&&Num(v,"order",0)<Num(hangar,"squadCapacity",0);}).OrderBy(delegate(Dictionary<string,object> v){return Num(v,"order",0);}))pilots.Add(Str(pilot,"name",""));
            return "Deploying: "+string.Join(", ",pilots)+" ("+pilots.Count+"/"+Num(hangar,"squadCapacity",0)+").";
        }

        /// <summary>
        /// Order 0 means the primary pilot and views the hangar's selectedHerc; any other order
        /// views that pilot's herc. When no pilot has that order, or the index comes out negative,
        /// _hangarIndex is set to -2 before the crew screen redraws.
        /// </summary>
        void SelectCrewOrder(int order)
        {
            _crewOrder=order;
            var hangar=Hangar();var pilot=Rows(hangar,"pilots").FirstOrDefault(delegate(Dictionary<string,object> p){return Num(p,"order",0)==order;});
            _hangarIndex=order==0?(int)Num(hangar,"selectedHerc",0):(pilot==null?-1:(int)Num(pilot,"herc",0));
            if (_hangarIndex<0)_hangarIndex=-2;ShowManagement("crew");
        }

        void DrawCrew(Dictionary<string,object> h,Dictionary<string,object> selected,bool ready)
        {
            DrawNativeCrew(h,selected,ready);
        }
        /// <summary>
        /// Throws if the model lacks the key; each entry is converted to its string form, which is
        /// used as a sprite path.
        /// </summary>
        string[] PreviewFrames(Dictionary<string,object> model,string name){return ((IEnumerable)model[name]).Cast<object>().Select(Convert.ToString).ToArray();}
        /// <summary>
        /// Draws a file from herc-preview at its own pixel size with nearest-neighbor scaling, so
        /// pixel art stays sharp, and the sprite takes no mouse hits.
        /// </summary>
        void PreviewSprite(Canvas target,string path,int x,int y)
        {
            var source=ImageFile("herc-preview/"+path);
            var image=new Image{Source=source,Width=source.PixelWidth,Height=source.PixelHeight,Stretch=Stretch.None,IsHitTestVisible=false};
            RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(image,x);Canvas.SetTop(image,y);target.Children.Add(image);
        }
        void DrawEquippedHerc(Dictionary<string,object> selected)
        {
            // models.json is read once and cached in _hercComposition for later draws.
            if (_hercComposition==null) _hercComposition=ReadMap(NativePath("herc-preview/models.json"));
            // The black, clipped 231x261 port is added before any check, so a missing model still
            // leaves an empty black preview.
            var port=new Canvas{Width=231,Height=261,ClipToBounds=true,Background=Brushes.Black,IsHitTestVisible=false};
            Canvas.SetLeft(port,5);Canvas.SetTop(port,43);_canvas.Children.Add(port);
            if (selected==null)
            {
                // Installed beta roster contains no ready Herc in this bay.
                PreviewSprite(port,"empty-0.png",1,1);
                PreviewSprite(port,"empty-1.png",1,140);
                return;
            }

            var models=Map(_hercComposition,"models");
            // Models are keyed by the herc's renderType as a string, with -1 used when the herc
            // has none.
            var model=Map(models,Num(selected,"renderType",-1).ToString());if (model==null)return;
            var bodyFrames=PreviewFrames(model,"bodyFrames");
            var weaponFrames=PreviewFrames(model,"weaponsFrames");
            var draw=new List<Tuple<int,int,int,string>>();
            int bodyIndex=0,damage=(int)Num(selected,"status",0);
            foreach (var part in Rows(model,"body"))
            {
                // A status of exactly 100 uses each part's own frame. Otherwise frames run in
                // order, from 2 for a status up to 50 or from 4 above 50; for example, status 75
                // gives the third body part frame 4+2=6.
                int frame=damage==100?(int)Num(part,"frame",0):(damage<=50?2:4)+bodyIndex;
                // A frame index past the model's list replaces the whole preview with the empty
                // sprites.
                if (frame>=bodyFrames.Length){PreviewSprite(port,"empty-0.png",1,1);PreviewSprite(port,"empty-1.png",1,140);return;}
                draw.Add(Tuple.Create((int)Num(part,"layer",0),(int)Num(part,"x",0),(int)Num(part,"y",0),bodyFrames[frame]));
                bodyIndex++;
            }
            foreach (var equipped in Rows(selected,"equipment"))
            {
                // An ident of 0 marks an empty hardpoint.
                if (Num(equipped,"ident",0)==0)continue;
                var renders=Map(model,"equipment");
                if (!renders.TryGetValue(Num(equipped,"ident",0).ToString(),out object records))continue;
                // Only render records whose layer equals the slot plus 2 and whose frame is
                // non-negative belong to that mount, so slot 1 uses layer 3. Equipment is offset
                // by one pixel, and flags 2 selects the "-mirror.png" variant of the frame.
                foreach (var render in ((IEnumerable)records).Cast<Dictionary<string,object>>().Where(delegate(Dictionary<string,object> v){return Num(v,"layer",0)==Num(equipped,"slot",0)+2&&Num(v,"frame",0)>=0;}))
                    draw.Add(Tuple.Create((int)Num(render,"layer",0),(int)Num(render,"x",0)+1,(int)Num(render,"y",0)+1,
                        Num(render,"flags",0)==2?weaponFrames[(int)Num(render,"frame",0)].Replace(".png","-mirror.png"):weaponFrames[(int)Num(render,"frame",0)]));
            }
            // OrderBy is stable, so items on the same layer keep their insertion order, body parts
            // before equipment.
            foreach (var layer in draw.OrderBy(delegate(Tuple<int,int,int,string> r){return r.Item1;}))
                PreviewSprite(port,layer.Item4,layer.Item2,layer.Item3);

            if (_screen=="weapons")
            {
                // Hit areas cover only composed hardpoint mounts inside the
                // 231x261 preview window.
                foreach (var equipped in Rows(selected,"equipment"))
                {
                    // slot is declared inside the loop, so each click handler captures its own
                    // hardpoint.
                    int slot=(int)Num(equipped,"slot",0);
                    int ident=(int)Num(equipped,"ident",0);
                    if (ident==0||!Map(model,"equipment").TryGetValue(ident.ToString(),out object records))continue;
                    foreach (var render in ((IEnumerable)records).Cast<Dictionary<string,object>>().Where(delegate(Dictionary<string,object>v){return Num(v,"layer",0)==slot+2&&Num(v,"frame",0)>=0;}))
                    {
                        var frame=ImageFile("herc-preview/"+weaponFrames[(int)Num(render,"frame",0)]);
                        // The rectangle adds the port origin (5, 43) and the one-pixel equipment
                        // offset, then is clipped to the port. For example, a 30-pixel-wide sprite
                        // at x 220 starts at 226 and keeps only 10 pixels, up to the port edge at
                        // 236.
                        var bounds=Rect.Intersect(new Rect(6+Num(render,"x",0),44+Num(render,"y",0),frame.PixelWidth,frame.PixelHeight),new Rect(5,43,231,261));
                        if (!bounds.IsEmpty)
                        {
                            // Hardpoints are labelled from 1; choosing one resets _stockOffset and
                            // redraws the weapons screen.
                            Hit("HARDPOINT "+(slot+1),bounds,delegate{_hardpoint=slot;_stockOffset=0;ShowManagement("weapons");},null,null,"GM_69.WAV");
                        }
                    }
                }
            }
        }

        void DrawOriginalSquad(Dictionary<string,object> h,Dictionary<string,object> selected,string screen)
        {
            // The repair screen shows the schematic instead of the herc preview; the pilot,
            // condition and inventory below are drawn on every screen.
            if (screen=="repair") DrawRepairSchematic(selected);else DrawEquippedHerc(selected);
            DrawText("Pilot",new Rect(5,307,42,12),"FONT2",41);
            DrawText("Condition",new Rect(167,307,69,12),"FONT2",41);
            // Condition reads "Nominal" at exactly 100 and a percentage otherwise; nothing shows
            // when no herc is selected.
            DrawText(selected==null?"":(Num(selected,"averageCondition",0)==100?"Nominal":Num(selected,"averageCondition",0)+"%"),new Rect(165,320,71,12),"FONT2",14);
            var slotPilot=selected==null?null:Rows(h,"pilots").FirstOrDefault(delegate(Dictionary<string,object> p){return Num(p,"herc",0)==_hangarIndex;});
            // The bay in selectedHerc takes its pilot name from _savedOverview and its skill from
            // primaryPilot; other bays use the pilot whose herc is that bay.
            string name=_hangarIndex==Num(h,"selectedHerc",0)?Str(Map(_savedOverview,"pilot"),"name",""):Str(slotPilot,"name","");
            FidelityText(name,new Rect(50,307,110,12),41);
            var crew=_hangarIndex==Num(h,"selectedHerc",0)?Map(h,"primaryPilot"):slotPilot;
            DrawText("Skill",new Rect(5,320,42,12),"FONT2",41);
            FidelityText(Str(crew,"skillLabel",""),new Rect(50,320,110,12),41);

            var port=new Border{Width=231,Height=137,Background=Brushes.Black,BorderBrush=new SolidColorBrush(Palette(21)),BorderThickness=new Thickness(1)};
            Canvas.SetLeft(port,5);Canvas.SetTop(port,337);_canvas.Children.Add(port);
            var header=new Border{Width=229,Height=17,Background=new SolidColorBrush(Palette(20))};
            Canvas.SetLeft(header,6);Canvas.SetTop(header,338);_canvas.Children.Add(header);
            DrawText("Squad Inventory",new Rect(6,338,229,17),"FONT2",41,true);
            // Rows are placed by bay index, 14 pixels apart from y 358, so bay 3 sits at 400.
            foreach (var row in Rows(h,"bays"))
            {
                int bay=(int)Num(row,"index",0);
                var herc=Rows(h,"hercs").FirstOrDefault(delegate(Dictionary<string,object>v){return Num(v,"index",0)==bay;});
                // A bay whose herc status is under 100 adds its completion percent; a bay with no
                // herc is drawn in the other palette colour.
                string text=(bay+1)+".  "+HercLabel(bay)+(herc!=null&&Num(herc,"status",0)<100?"   "+Num(herc,"status",0)+"% Complete":"");
                int y=358+bay*14;
                if (bay==_hangarIndex)
                {
                    var selectedRow=new Border{Width=225,Height=14,BorderBrush=Brushes.Gray,BorderThickness=new Thickness(1)};
                    Canvas.SetLeft(selectedRow,8);Canvas.SetTop(selectedRow,y);_canvas.Children.Add(selectedRow);
                }
                DrawText(text,new Rect(12,y,220,14),"FONT2",herc==null?38:14);
                // bay is declared inside the loop, so each row's handler selects its own bay.
                Hit("HERC "+(bay+1),new Rect(8,y,225,14),delegate{SelectBay(bay,screen);},null,null,"GM_69.WAV");
            }
        }
    }
}
