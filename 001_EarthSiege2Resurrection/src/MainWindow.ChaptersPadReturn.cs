/*
 * Runs one-shot cinematic events (chapter, briefing and mission-return clips), polls an XInput
 * controller to move a focus highlight, carries a campaign mission return through its debrief, and
 * checks where user data lives and whether this process belongs to the launch session. Each
 * cinematic event is claimed in a per-user journal before playback and settled with its exit state
 * afterwards, so a key plays at most once. The flags _cinematicEventActive, _chapterSequenceActive
 * and _alphaTitleArmed, together with _cinematicEventCancel, tie event start, abort and controller
 * input together. Controller input arrives from a 50 ms timer and passes through neutral gating,
 * edge detection and directional focus search. A mission return goes from the worker's debrief
 * result through BeginDebrief, PlayCinematicReturn, ShowDebriefReport and FinishDebrief, then
 * resumes the campaign.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace EarthSiege2.Resurrection
{
internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Maps native numeric ids to clip id strings through the "nativeId" column of cinematics.json,
    /// keeping input order. Entries of -1 are dropped, so {-1, 5} looks up only 5. An id with no
    /// row throws, and SingleOrDefault also throws if two rows share one nativeId.
    /// </summary>
    private string[] NativeVideoIds(IEnumerable<int> ids)
    {
      var rows = Rows(ReadMap(Path.Combine(_root, "cinematics.json")), "clips");
      return ids.Where(i => i != -1).Select(i =>
      {
        var c = rows.SingleOrDefault(r => Num(r, "nativeId", 0) == i);
        if (c == null) throw new InvalidDataException("Unmapped native video ID: " + i);
        return Str(c, "id", "");
      }).ToArray();
    }

    /// <summary>
    /// A missing journal means nothing is claimed yet. The file is reread on every call, so callers
    /// always see the state currently on disk.
    /// </summary>
    private Dictionary<string, object> ReadCinematicJournal()
    {
      var path = Path.Combine(UserData, "cinematic-events.json");
      return File.Exists(path) ? ReadMap(path) : new Dictionary<string, object>();
    }

    /// <summary>
    /// WriteJson swaps the journal in atomically, so an interrupted save leaves either the old
    /// journal or the new one.
    /// </summary>
    private void SaveCinematicJournal(Dictionary<string, object> journal)
    {
      WriteJson(Path.Combine(UserData, "cinematic-events.json"), journal);
    }

    /// <summary>
    /// Refuses without side effects when an event is already running, the key is empty, there are
    /// no ids, the key is already journaled, or every id is -1. On success the playback exit starts
    /// as "loading", and the finish closure records whatever exit value is current when it runs.
    /// </summary>
    private bool BeginCinematicEvent(string key, int[] ids, Action returned, Rect rect)
    {
      if (_cinematicEventActive || string.IsNullOrEmpty(key) || ids.Length == 0) return false;
      var journal = ReadCinematicJournal();
      if (journal.ContainsKey(key)) return false;
      var clips = NativeVideoIds(ids);
      if (clips.Length == 0) return false;
      // The claim is saved before playback starts, so the key stays taken even if playback never
      // completes.
      journal[key] = new { state = "claimed", ids = ids, at = DateTime.UtcNow.ToString("o") };
      SaveCinematicJournal(journal);
      _cinematicEventActive = true;
      _cinematicPlaybackExit = "loading";
      // Declared first and assigned afterwards so the lambda can pass itself to ShowAlphaTitle,
      // which may call it again later.
      Action finish = null;
      finish = () =>
      {
        // Makes repeat calls no-ops once the event has been settled.
        if (!_cinematicEventActive) return;
        // The alpha title shows once, only after ended or skipped playback and only while not
        // closing. When it calls finish again, the flag is already false, so that call goes
        // straight to settling. A throw from ShowAlphaTitle records the exit as "failed".
        if (_alphaTitleArmed && !_closing && (_cinematicPlaybackExit == "ended" || _cinematicPlaybackExit == "skipped"))
        {
          _alphaTitleArmed = false;
          try { ShowAlphaTitle(finish); return; }
          catch (Exception) { _cinematicPlaybackExit = "failed"; }
        }
        _alphaTitleArmed = false;
        ClearAlphaTitle();
        try
        {
          // Rereads the journal so entries written since the claim survive. Save failures are
          // swallowed so the flags still reset and the return callback still runs.
          var settled = ReadCinematicJournal();
          settled[key] = new { state = _cinematicPlaybackExit, ids = ids, at = DateTime.UtcNow.ToString("o") };
          SaveCinematicJournal(settled);
        }
        catch (Exception) { }
        _cinematicEventActive = false;
        _chapterSequenceActive = false;
        _cinematicSegmentRects = null;
        _cinematicEventCancel = null;
        // An interrupted event remains claimed and never plays again.
        if (!_closing) returned();
      };
      _cinematicEventCancel = finish;
      PlayClips(clips, finish, rect);
      return true;
    }

    /// <summary>
    /// Sets the exit to "interrupted", stops video and runs the completion. With returned true, the
    /// completion's return callback runs unless the window is closing. With returned false,
    /// _closing is forced on so the journal is settled without the alpha title or the callback. The
    /// earlier _closing value is restored even if the completion throws.
    /// </summary>
    private void AbortCinematicEvent(bool returned)
    {
      if (!_cinematicEventActive) return;
      _cinematicPlaybackExit = "interrupted";
      // Captured before StopVideo, because the completion clears _cinematicEventCancel.
      var completion = _cinematicEventCancel;
      StopVideo();
      // If StopVideo already ran the completion, this call stops at the completion's
      // _cinematicEventActive guard.
      if (returned) { if (completion != null) completion(); }
      else
      {
        var previous = _closing;
        _closing = true;
        try { if (completion != null) completion(); }
        finally { _closing = previous; }
      }
    }

    /// <summary>
    /// Group 1 takes its summary text from first-briefing.txt instead of chapter-summaries.json.
    /// </summary>
    private void DrawAlphaChapterSummary()
    {
      NativePanel(new Rect(7,307,625,169), "Mission Summary", false);
      DrawParagraph(File.ReadAllText(NativePath("first-briefing.txt")),
        new Rect(15,330,610,144), "FONT2", 41);
    }

    /// <summary>
    /// Only fires in the campaign service bay with nothing preparing, no video and no event
    /// running, and only for group exactly 1. When the chapter finishes, it returns to the bay.
    /// </summary>
    private void MaybeBayChapter()
    {
      if (_closing || _screen != "service-bay" || _activeMode != "campaign" ||
          _nativePreparing || _videoLayer != null || _cinematicEventActive) return;
      if (Num(_savedOverview, "group", 0) != 1) return;
      BeginPendingChapter(ShowBay);
    }

    /// <summary>
    /// True tells the caller to hold the briefing, either because a sequence is already running or
    /// because one just started. Only groups 2 and up start here; group 1 is handled in the bay.
    /// </summary>
    private bool ChapterBeforeBriefing()
    {
      if (_chapterSequenceActive) return true;
      if (_activeMode != "campaign" || Num(_savedOverview, "group", 0) < 2) return false;
      return BeginPendingChapter(ShowBriefing);
    }

    /// <summary>
    /// Reads chapterAuto, chapterKey and chapterIds from the saved overview's "cinematics" map and
    /// skips keys already journaled. It then draws the chapter screen, assigns a rectangle to each
    /// clip, arms the title and starts the event with the completed callback.
    /// </summary>
    private bool BeginPendingChapter(Action completed)
    {
      if (_closing || _nativePreparing || _sessionActive || _sessionPreparing) return false;
      var cinematics = Map(_savedOverview, "cinematics");
      if (cinematics == null || !Flag(cinematics, "chapterAuto", false)) return false;
      var key = Str(cinematics, "chapterKey", "");
      if (ReadCinematicJournal().ContainsKey(key)) return false;
      // Each id element is converted with Convert.ToInt32 before mapping.
      var ids = ((IEnumerable)cinematics["chapterIds"]).Cast<object>()
        .Select(Convert.ToInt32).ToArray();
      var clips = NativeVideoIds(ids);
      // Ids are mapped before the screen is reset, so an unmapped id throws, and an event that
      // BeginCinematicEvent would refuse returns, before anything is drawn.
      if (_cinematicEventActive || string.IsNullOrEmpty(key) || clips.Length == 0) return false;
      ResetScreen("chapter", "briefing-constructor.png");
      _cinematicSegmentRects = new Dictionary<string, Rect>();
      // For other groups the header joins layout string (118 + group) with string "124"; group 3
      // uses key "121".
      if (Num(_savedOverview, "group", 0) == 1) DrawAlphaChapterSummary();
      else
      {
      var group = (int)Num(_savedOverview, "group", 0);
      var headerBand = new Border { Width = 275, Height = 18,
        Background = new SolidColorBrush(Palette(37)), IsHitTestVisible = false };
      Canvas.SetLeft(headerBand, 318); Canvas.SetTop(headerBand, 44);
      _canvas.Children.Add(headerBand);
      DrawText(Str(Map(_layout, "strings"), (118 + group).ToString(), "") + " " +
               Str(Map(_layout, "strings"), "124", ""), new Rect(318,44,275,18),
        "FONT2", 41, true);
      var summaries = Map(ReadMap(Path.Combine(_root, "chapter-summaries.json")), "chapters");
      var summary = Str(summaries, group.ToString(), "");
      // An empty or absent summary for the group throws InvalidDataException.
      if (string.IsNullOrEmpty(summary)) throw new InvalidDataException("Native chapter summary unavailable");
      NativePanel(new Rect(7,307,625,169), "Mission Summary", false);
      DrawParagraph(summary, new Rect(15,330,610,144), "FONT2", 41);
      }
      // The first clip uses the same rectangle passed to BeginCinematicEvent, the second a larger
      // inset, and the third and later the full 640x480. A repeated clip id keeps the rectangle of
      // its last position.
      for (int i = 0; i < clips.Length; i++)
        _cinematicSegmentRects[clips[i]] = i == 0 ? new Rect(21,86,239,179) :
          i == 1 ? new Rect(290,67,295,226) : new Rect(0,0,640,480);
      // Only groups 1 through 4 get the alpha title after the chapter plays.
      _alphaTitleArmed = Num(_savedOverview, "group", 0) >= 1 && Num(_savedOverview, "group", 0) <= 4;
      _chapterSequenceActive = true;
      // If the event is refused, both flags are undone, but the drawn chapter screen stays.
      if (BeginCinematicEvent(key, ids, completed, new Rect(21,86,239,179))) return true;
      _chapterSequenceActive = false;
      _alphaTitleArmed = false;
      return false;
    }

    /// <summary>
    /// The key includes the visit count, so eventKey "E" on visit 2 becomes "E:visit:2", and each
    /// visit gets its own journal entry. A briefingId of -1 means no clip.
    /// </summary>
    private void MaybeBriefingCinematic()
    {
      if (_activeMode != "campaign" || _missionPane != "briefing" || _nativePreparing || _videoLayer != null || _cinematicEventActive) return;
      var c = Map(_savedOverview, "cinematics");
      if (c == null) return;
      var id = (int)Num(c, "briefingId", -1);
      var key = Str(c, "eventKey", "") + ":visit:" + _briefingVisit;
      if (id != -1) BeginCinematicEvent(key,
        new[] { id }, ShowBriefing, new Rect(21,86,239,179));
    }

    /// <summary>
    /// Consumes _cinematicReturn before any check, so it is used at most once. An absent or
    /// unverified return exits without calling either callback.
    /// </summary>
    private void PlayCinematicReturn(Action completed = null)
    {
      var standard = completed ?? ShowNativeResults;
      var cinematicReturn = _cinematicReturn;
      _cinematicReturn = null;
      if (cinematicReturn == null || !Flag(cinematicReturn, "verified", false)) return;
      var ids = ((IEnumerable)cinematicReturn["ids"]).Cast<object>()
        .Select(Convert.ToInt32).ToArray();
      CloseNotice();
      Rect target;
      // Without a usable return rectangle, the standard continuation runs with no video.
      if (!DebriefLayout.TryReturnRectangle(cinematicReturn, out target))
      {
        standard(); return;
      }
      // For end state 2 the mission report is drawn behind the video, falling back to a blank
      // results screen. A report that does not match the event skips the video, and the report
      // logo is hidden while the clip plays.
      if ((int)Num(cinematicReturn, "nativeEndState", 0) == 2 && ids.Length > 0)
      {
        if (!TryDrawMissionReport()) ResetScreen("results", "briefing-constructor.png");
        if (_missionReport != null && !MissionReportMatchesEvent(cinematicReturn)) { standard(); return; }
        if (_missionReport != null && _reportLogo != null) _reportLogo.Visibility = Visibility.Hidden;
      }
      if (!BeginCinematicEvent(Str(cinematicReturn, "eventKey", ""), ids, standard, target)) standard();
    }

    /// <summary>
    /// Resolves a clip id to a verified file. It returns null when no row has the id. It throws
    /// when the full path is not under any cacheRoots entry, the file is absent, or its SHA differs
    /// from the row's sha256. The root is matched with a trailing separator, so root D:\c accepts
    /// D:\c\a.mp4 but not D:\cx\a.mp4.
    /// </summary>
    private MediaClip RemasteredClip(string id)
    {
      var manifest = ReadMap(Path.Combine(_root, "cinematics.json"));
      var row = Rows(manifest, "clips").SingleOrDefault(r => Str(r, "id", "") == id);
      if (row == null) return null;
      var path = Path.GetFullPath(Str(row, "path", ""));
      if (!((IEnumerable)manifest["cacheRoots"]).Cast<object>().Any(r =>
        path.StartsWith(Path.GetFullPath(Convert.ToString(r)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ||
        !File.Exists(path) || Sha(path) != Str(row, "sha256", ""))
        throw new InvalidDataException("Cinematic cache identity failed: " + id);
      return new MediaClip { Id = id, Path = path, Hash = Str(row, "sha256", ""), Profile = "Original-compatible" };
    }

    private void ShowCinematicArchive()
    {
      ResetScreen("cinematic-archive", "extension-media.png");
      var clips = Rows(ReadMap(Path.Combine(_root, "cinematics.json")), "clips").OrderBy(r => Str(r, "sourceName", "")).ToArray();
      // Clamps the page to the last one: 45 clips give (44)/20 = 2. With no clips, -1/20 truncates
      // to 0.
      _cinematicPage = Math.Max(0, Math.Min((clips.Length - 1) / 20, _cinematicPage));
      DrawText("ORIGINAL VIDEO ARCHIVE", new Rect(80,65,480,20), "FONT2", 41, true);
      for (int i = 0; i < 20 && _cinematicPage * 20 + i < clips.Length; i++)
      {
        var clip = clips[_cinematicPage * 20 + i]; var id = Str(clip, "id", "");
        // Twenty clips per page in two columns of ten; i = 13 lands at x = 327, y = 180. Each clip
        // plays full screen and then redraws the archive.
        TextButton(Str(clip, "sourceName", ""), new Rect(82 + (i / 10) * 245, 105 + (i % 10) * 25, 230, 18), () => PlayClips(new[] { id }, ShowCinematicArchive, new Rect(0,0,640,480)), null, "FONT2");
      }
      // At either end the arrow gets a null action.
      TextButton("<", new Rect(90, 405, 60, 18), _cinematicPage > 0 ? (Action)(() => { _cinematicPage--; ShowCinematicArchive(); }) : null, null, "FONT2");
      TextButton(">", new Rect(490, 405, 60, 18), (_cinematicPage + 1) * 20 < clips.Length ? (Action)(() => { _cinematicPage++; ShowCinematicArchive(); }) : null, null, "FONT2");
      TextButton("BACK", new Rect(250, 444, 140, 18), ShowMediaLibrary, null, "FONT2");
    }

    /// <summary>
    /// Polls every 50 ms at background priority. In preferences, hovering highlights the hit whose
    /// element is the event source and sits directly on the notice or canvas, so mouse and pad
    /// share one highlight. Elsewhere mouse movement clears it.
    /// </summary>
    private void InitializeController()
    {
      _padTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(50) };
      _padTimer.Tick += (s, e) => PollController();
      Deactivated += (s, e) => PadRelease();
      PreviewMouseMove += (sender, e) =>
      {
        if (_screen != "preferences")
        {
          PadHighlight(null);
          return;
        }
        var host = _notice ?? (DependencyObject)_canvas;
        var hit = _padHits.FirstOrDefault(h => h.Element == e.OriginalSource &&
          h.Element.Parent == host);
        if (hit != _padHit) PadHighlight(hit);
      };
      Closed += (s, e) => { _padTimer.Stop(); PadRelease(); };
      _padTimer.Start();
    }

    /// <summary>
    /// While the window is inactive, a session is preparing or running, or a loading notice is up,
    /// input is dropped and the highlight cleared. XInputGetState returns 0 on success.
    /// </summary>
    private void PollController()
    {
      if (!IsActive || !IsVisible || _sessionActive || _sessionPreparing ||
          _nativePreparing || _closing || _noticeIsLoading)
      {
        PadRelease(); return;
      }
      int active = -1;
      XInputState state = default(XInputState);
      try
      {
        if (_padIndex >= 0 && XInputGetState((uint)_padIndex, out state) == 0)
          active = _padIndex;
        else if (_padIndex >= 0)
        {
          // A lost pad is forgotten and the scan time reset, so the next tick rescans immediately.
          PadRelease(); _padIndex = -1; _padScan = DateTime.MinValue; return;
        }
        else if (DateTime.UtcNow >= _padScan)
        {
          // With no pad bound, slots 0 to 3 are scanned at most every 250 ms, and the first
          // connected slot is taken.
          _padScan = DateTime.UtcNow.AddMilliseconds(250);
          for (uint i = 0; i < 4; i++)
            if (XInputGetState(i, out state) == 0) { active = (int)i; break; }
        }
        else return;
      }
      catch (DllNotFoundException) { PadRelease(); _padTimer.Stop(); return; }
      catch (EntryPointNotFoundException) { PadRelease(); _padTimer.Stop(); return; }
      // In preferences the mouse highlight is kept even without a pad.
      if (active < 0) { if (_screen != "preferences") PadRelease(); return; }
      if (active != _padIndex)
      {
        // A newly bound pad must pass through neutral before any press counts.
        _padIndex = active; _padNeutral = false; _padPrevious = 0;
      }
      PadSample(state);
    }

    private void PadRelease()
    {
      _padNeutral = false; _padPrevious = 0; PadHighlight(null);
    }

    private void PadHighlight(NativeHit hit)
    {
      if (_padHit != null) FidelityFocus(_padHit, false);
      _padHit = hit;
      if (hit != null) FidelityFocus(hit, true);
    }

    /// <summary>
    /// Neutral uses the same thresholds as XInput's standard dead zones: triggers under 30, left
    /// stick within 7849, right stick within 8689.
    /// </summary>
    private void PadSample(XInputState s)
    {
      var neutral = s.Buttons == 0 && s.LT < 30 && s.RT < 30 &&
        Math.Abs(s.LX) <= 7849 && Math.Abs(s.LY) <= 7849 &&
        Math.Abs(s.RX) <= 8689 && Math.Abs(s.RY) <= 8689;
      if (!_padNeutral)
      {
        if (neutral) _padNeutral = true; // Press capture waits for release.
        _padPrevious = 0; return;
      }
      ushort down = s.Buttons;
      // Left stick deflection beyond 16000 is folded into the D-pad bits (0x1 up, 0x2 down, 0x4
      // left, 0x8 right).
      if (s.LX > 16000) down |= 0x8;
      else if (s.LX < -16000) down |= 0x4;
      if (s.LY > 16000) down |= 0x1;
      else if (s.LY < -16000) down |= 0x2;
      // Only bits newly down count: previous 0x1000 and current 0x1001 give press 0x0001.
      ushort press = (ushort)(down & ~_padPrevious);
      _padPrevious = down;
      if (press == 0) return;
      // B (0x2000) acts as back even while video plays; every other press is ignored during video
      // or cinematic sequences.
      if ((press & 0x2000) != 0) { PadBack(); return; }
      if (_videoLayer != null || _cinematicEventActive || _chapterSequenceActive) return;
      var host = (DependencyObject)_notice ?? _canvas;
      // Candidates need an action, must be enabled, and must sit directly on the open notice, or
      // on the canvas when no notice is open.
      var hits = _padHits.Where(h => h.Action != null &&
        h.Element.IsEnabled && h.Element.Parent == host).ToList();
      if (hits.Count == 0) return;
      // The first press with no valid highlight only selects the first candidate.
      if (_padHit == null || !hits.Contains(_padHit)) { PadHighlight(hits[0]); return; }
      int dx = (press & 0x8) != 0 ? 1 : (press & 0x4) != 0 ? -1 : 0;
      int dy = (press & 0x2) != 0 ? 1 : (press & 0x1) != 0 ? -1 : 0;
      if (dx != 0 || dy != 0)
      {
        var origin = new Point(_padHit.Rect.X + _padHit.Rect.Width / 2,
          _padHit.Rect.Y + _padHit.Rect.Height / 2);
        // Keeps candidates whose center lies more than 1 unit ahead in the pressed direction. It
        // scores them by sideways offset times 3 plus forward distance. Moving right, offset (100,
        // 10) scores 130 and beats (40, 40) at 160.
        var next = hits.Where(h => h != _padHit)
          .Select(h => new { Hit = h, X = h.Rect.X + h.Rect.Width / 2 - origin.X,
            Y = h.Rect.Y + h.Rect.Height / 2 - origin.Y })
          .Where(h => dx * h.X + dy * h.Y > 1)
          .OrderBy(h => Math.Abs(dx != 0 ? h.Y : h.X) * 3 +
            Math.Abs(dx != 0 ? h.X : h.Y)).FirstOrDefault();
        if (next != null) PadHighlight(next.Hit);
        return;
      }
      if ((press & 0x1000) != 0)
      {
        var hit = _padHit;
        // The highlight is released before the action, because the action may rebuild the screen.
        PadRelease();
        PlayEffect("GM_69.WAV");
        hit.Action();
      }
    }

    /// <summary>
    /// Back resolves in priority order: cinematic event, plain video, notice (left open while
    /// loading), preferences without saving, training, then the main menu unless a session is
    /// running.
    /// </summary>
    private void PadBack()
    {
      PadRelease();
      if (_cinematicEventActive) { AbortCinematicEvent(true); return; }
      if (_videoLayer != null) { FinishVideo(); return; }
      if (_notice != null) { if (!_noticeIsLoading) CloseNotice(); return; }
      if (_screen == "preferences") { FinishPreferences(false); return; }
      if (_screen == "training") { LeaveTraining(); return; }
      if (!_sessionActive) Navigate("main-menu");
    }

    /// <summary>
    /// Worker failures are swallowed and leave result null, which produces the unavailable message.
    /// When end state 2 starts a debrief, resumption is left to FinishDebrief through
    /// ResumeAfterDebrief.
    /// </summary>
    private async Task CompleteCampaignReturn()
    {
      Dictionary<string, object> result = null;
      try
      {
      _sessionPreparing = true;
      ShowLoading("MISSION RETURN", "Reading the admitted native return...");
      result = await RunWorker(Quote(Path.Combine(_root, "c65/hangar.py")) + " debrief --session " + Quote(_sessionId));
      }
      catch (Exception) { }
      finally { _sessionPreparing = false; }
      string unavailable = result == null
        ? "Native debrief unavailable. The admitted result was not applied again." : null;
      if (result != null)
      {
        try
        {
          var cinematicReturn = Map(result, "cinematicReturn");
          if (cinematicReturn != null && Num(cinematicReturn, "nativeEndState", 0) == 2)
          {
            if (BeginDebrief(result, ResumeAfterDebrief)) return;
            unavailable = "The native debrief was not presented again.";
          }
        }
        catch (Exception) { unavailable =
          "Native debrief unavailable. The admitted result was not applied again."; }
      }
      await ResumeAfterReturn(unavailable);
    }

    /// <summary>
    /// Accepts only a verified return for the current session with key "return:" plus the session
    /// id and end state 2. It also requires that the return was not already presented this run and
    /// is not yet journaled. Without a bound mission report, the stored return is undone and false
    /// is returned.
    /// </summary>
    private bool BeginDebrief(Dictionary<string, object> result,
      Action resume)
    {
      var cinematicReturn = Map(result, "cinematicReturn");
      if (!Flag(cinematicReturn, "verified", false) ||
          Str(cinematicReturn, "sessionId", "") != _sessionId ||
          Str(cinematicReturn, "eventKey", "") != "return:" + _sessionId ||
          Num(cinematicReturn, "nativeEndState", 0) != 2 ||
          _presentedReturn == _sessionId)
        return false;
      var journal = ReadCinematicJournal();
      if (journal.ContainsKey(Str(cinematicReturn, "eventKey", ""))) return false;
      _nativeResults = Map(result, "nativeResults"); _resultFresh = true;
      _witnessResult = false;
      _cinematicReturn = cinematicReturn;
      BindMissionReport(Map(result, "missionReport"));
      if (_missionReport == null) { _cinematicReturn = null; return false; }
      _presentedReturn = _sessionId;
      _completeDebrief = resume;
      // If starting the video throws, the report is shown directly with a notice; true is still
      // returned.
      try { PlayCinematicReturn(ShowDebriefReport); }
      catch (Exception) { ShowDebriefReport(); ShowNotice("MEDIA UNAVAILABLE",
        "The verified Mission Report is shown without video."); }
      return true;
    }

    private void ShowDebriefReport()
    {
      if (!TryDrawMissionReport())
      {
        ResetScreen("results", "briefing-constructor.png");
        DrawParagraph("Native Mission Report unavailable. The admitted result has been retained.", new Rect(25, 310, 585, 90), "FONT2", 41);
      }
      // CONTINUE always gets FinishDebrief, whether or not the report was drawn.
      TextButton("CONTINUE", new Rect(458, 443, 150, 20), FinishDebrief, null, "FONT2");
    }

    private void FinishDebrief()
    {
      // Ignored while the video is running, and after the first call, because the continuation is
      // cleared before it runs.
      if (_cinematicEventActive || _completeDebrief == null) return;
      var action = _completeDebrief; _completeDebrief = null;
      _missionReport = null; _nativeResults = null; _resultFresh = false;
      action();
    }

    /// <summary>
    /// An async void wrapper so the resume fits an Action continuation.
    /// </summary>
    private async void ResumeAfterDebrief()
    {
      await ResumeAfterReturn(null);
    }

    private async Task ResumeAfterReturn(string unavailable)
    {
      ShowMain();
      // Stops after a failed resume or a close. A terminal campaign state or no selected mission
      // stays on the main screen.
      if (!await PrepareCampaignResume(false, null, 0) || _closing) return;
      if (Map(_savedOverview, "terminal") != null || !_selectedMission) return;
      CloseNotice(); ShowBay();
      if (unavailable != null) ShowNotice("MISSION REPORT", unavailable);
    }

    /// <summary>
    /// Assumes 4 bytes per pixel and samples every second row and column; a pixel counts when its
    /// first three channels sum to 30 or more. It returns {left, top, right, bottom}. With no such
    /// pixel, the result is {width, height, -1, -1}.
    /// </summary>
    private int[] PixelExtent(BitmapSource bitmap)
    {
        int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
        int left = width, top = height, right = -1, bottom = -1;
        byte[] pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        for (int yy = 0; yy < height; yy += 2)
          for (int xx = 0; xx < width; xx += 2)
          {
            int p = (yy * width + xx) * 4;
            if (pixels[p] + pixels[p + 1] + pixels[p + 2] >= 30)
            {
              left = Math.Min(left, xx); top = Math.Min(top, yy);
              right = Math.Max(right, xx); bottom = Math.Max(bottom, yy);
            }
          }
        return new[] { left, top, right, bottom };
    }

    /// <summary>
    /// After trimming trailing backslashes and ignoring case, user data must equal BetaPaths.Data
    /// of the root or lie under root\verification\; otherwise this throws.
    /// </summary>
    private void ValidateUserRoot()
    {
        string canonical = Path.GetFullPath(_root).TrimEnd('\\');
        string user = Path.GetFullPath(_userRoot).TrimEnd('\\');
        if (!String.Equals(BetaPaths.Data(canonical), user,
                StringComparison.OrdinalIgnoreCase) &&
            !user.StartsWith(canonical + "\\verification\\",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("User data must remain inside the independent Clean candidate");
    }

    /// <summary>
    /// True only when the system's last-input tick still equals the recorded tick, meaning no input
    /// since it was taken. A null tick gives false. The structure size must be set before
    /// GetLastInputInfo is called.
    /// </summary>
    private static bool ReturnInputUnchanged(long? grantTick)
    {
      if (grantTick == null) return false;
      var now = new ReturnInputInfo {
        Size = (uint)Marshal.SizeOf(typeof(ReturnInputInfo))
      };
      return GetLastInputInfo(ref now) && (long)now.Tick == grantTick.Value;
    }

    /// <summary>
    /// Checks that open.json names this launch's session and manifest, and that started.json
    /// records this process's id and start time as a UTC file time. Any failure, including unset
    /// variables, gives false.
    /// </summary>
    internal static bool OpeningIsBound()
    {
        try
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            var session = Environment.GetEnvironmentVariable("ES2R_FULL_RUN_SESSION");
            var manifest = Environment.GetEnvironmentVariable("ES2R_FULL_RUN_MANIFEST");
            var serializer = new JavaScriptSerializer();
            var open = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(BetaPaths.Data(root), "run", "open.json")));
            var started = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(BetaPaths.Data(root), "run", "launches", session, "started.json")));
            using (var self = Process.GetCurrentProcess())
                return Str(open, "session", "") == session &&
                    Str(open, "manifest", "") == manifest &&
                    Num(started, "pid", 0) == self.Id &&
                    Convert.ToInt64(started["creation"]) == self.StartTime.ToFileTimeUtc();
        }
        catch (Exception) { return false; }
    }

    private bool CleanPermission()
    {
        // Setting RESURRECTION_DISABLE_ENGINE to "1" always refuses.
        if (Environment.GetEnvironmentVariable("RESURRECTION_DISABLE_ENGINE") == "1") return false;
        var open = ReadMap(Path.Combine(BetaPaths.Data(_root), "run/open.json"));
        var expectedManifest = Environment.GetEnvironmentVariable("ES2R_FULL_RUN_MANIFEST");
        var expectedSession = Environment.GetEnvironmentVariable("ES2R_FULL_RUN_SESSION");
        if (String.IsNullOrEmpty(expectedManifest) || String.IsNullOrEmpty(expectedSession) ||
            Str(open, "session", "") != expectedSession || Str(open, "manifest", "") != expectedManifest) return false;
        var started = ReadMap(Path.Combine(BetaPaths.Data(_root), "run/launches", expectedSession, "started.json"));
        // The process id is compared as text, and the start time is not checked here.
        return Str(started, "pid", "") == Process.GetCurrentProcess().Id.ToString();
    }
}
}
