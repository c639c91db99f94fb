using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using WeldeRex.Connectors.Common.Replay;
using WeldeRex.Connectors.Natsoft.CatchUp;
using WeldeRex.Connectors.Natsoft.Replay;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using WeldeRex.Engine;
using WeldeRex.Server.Api;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Settings;
using WeldeRex.Tracks;

namespace WeldeRex.Server.Timing;

/// <summary>Rebuilds the report of every session in the chosen recordings in one go, and the weekend report of each meeting and category they belong to.</summary>
public sealed partial class WeekendReportBuilder : IAsyncDisposable
{
   /// <summary>What one recording in the build is doing.</summary>
   private sealed class BuildItem
   {
      /// <summary>The recording on disk.</summary>
      public required string Path { get; init; }

      /// <summary>The file name, for display.</summary>
      public required string File { get; init; }

      /// <summary>The recording path exactly as the chosen folder holds it.</summary>
      public string Source { get; init; } = "";

      /// <summary>Every further recording replayed together with <see cref="Path" />; empty when only one file is replayed.</summary>
      public List<(string Path, string Name)> More { get; } = [];

      /// <summary>The session names, once known.</summary>
      public string Name { get; set; } = "";

      /// <summary>queued / replaying / writing / done / failed / cancelled.</summary>
      public string State { get; set; } = "queued";

      /// <summary>Fraction replayed, 0-1.</summary>
      public double Progress { get; set; }

      /// <summary>Why it failed, or a note on a partial result.</summary>
      public string? Why { get; set; }

      /// <summary>The written HTML reports.</summary>
      public List<string> Reports { get; } = [];

      /// <summary>When the file's first session was scheduled.</summary>
      public (string Date, int Start)? Order { get; set; }

      /// <summary>Whether <see cref="Order" /> has been asked for, so a file that held no session is not read twice.</summary>
      public bool OrderRead { get; set; }

      /// <summary>The report folder this item's sessions are kept to when several recordings are replayed together. Empty or null when not restricted.</summary>
      public string? Folder { get; set; }
   }

   /// <summary>A weekend report of one meeting and category.</summary>
   private sealed class BuildWeekend
   {
      public required string Meeting { get; init; }

      public required string Category { get; init; }

      /// <summary>One of its session reports, from which the weekend report is rebuilt.</summary>
      public required string ReportPath { get; init; }

      /// <summary>queued / writing / done / failed / cancelled.</summary>
      public string State { get; set; } = "queued";

      /// <summary>A note on a failed or incomplete result.</summary>
      public string? Why { get; set; }
   }

   /// <summary>One build: its recordings and the weekend reports they feed.</summary>
   private sealed class Run
   {
      public required string Label { get; init; }

      public required IReadOnlyList<string> Folders { get; init; }

      public required List<BuildItem> Items { get; init; }

      public List<BuildWeekend> Weekends { get; } = [];

      public DateTime StartedUtc { get; } = DateTime.UtcNow;

      public DateTime? FinishedUtc { get; set; }

      /// <summary>Whether the build takes no more recordings.</summary>
      public bool Closed { get; set; }

      public string State { get; set; } = "running";

      public CancellationTokenSource Cts { get; } = new();

      public Task Completion { get; set; } = Task.CompletedTask;
   }

   private static readonly TimeSpan WaitForReport = TimeSpan.FromMinutes(20);

   private readonly ServerPaths _paths;

   private readonly SettingsStore _settings;

   private readonly ReportService _reports;

   private readonly FilesCatalog _files;

   private readonly RecordingCatalog _catalog;

   private readonly ILogger<WeekendReportBuilder> _log;

   /// <summary>The current or last build, if any — one at a time.</summary>
   private Run? _build;

   private readonly object _lock = new();

   /// <summary>Reports being waited for, by folder; completed when the report service says the folder's report is written.</summary>
   private readonly Dictionary<string, TaskCompletionSource> _expected = new(StringComparer.OrdinalIgnoreCase);

   public WeekendReportBuilder(ServerPaths paths,
                               SettingsStore settings,
                               ReportService reports,
                               FilesCatalog files,
                               RecordingCatalog catalog,
                               ILogger<WeekendReportBuilder> log)
   {
      _catalog = catalog;
      _paths = paths;
      _settings = settings;
      _reports = reports;
      _files = files;
      _log = log;
      _reports.Written += OnWritten;
   }

   /// <summary>Completes when the current build has ended.</summary>
   public Task Completion
   {
      get
      {
         lock (_lock)
            return _build?.Completion ?? Task.CompletedTask;
      }
   }

   /// <summary>Whether a build is underway.</summary>
   public bool Running
   {
      get
      {
         lock (_lock)
            return _build is { State: "running" };
      }
   }

   [GeneratedRegex(@"^(\d{8})_", RegexOptions.CultureInvariant)]
   private static partial Regex NatsoftDay();

   /// <summary>The folders holding recordings, with their file count and newest write; folders of one meeting whose names start with the same day are also offered together.</summary>
   public async Task<IReadOnlyList<BuildFolder>> FoldersAsync()
   {
      var counted = (await _files.ListAsync().ConfigureAwait(false))
                    .Where(f => !IsSidecarOrOther(f.Path))
                    .GroupBy(f => f.Folder, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (Folder: g.Key, Files: g.Count(), ModifiedUtc: g.Max(f => f.ModifiedUtc)))
                    .ToList();
      var folders = new List<BuildFolder>();
      foreach (var f in counted)
      {
         (string where, string label) = Split(f.Folder);
         folders.Add(new BuildFolder { Folders = [f.Folder], Label = label, Where = where, Files = f.Files, NewestUtc = f.ModifiedUtc });
      }
      // Only folders whose last segment starts with an eight-digit day followed by '_' are
      // grouped, by parent folder and that day; a group needs at least two folders.
      var days = counted.Select(f => (Entry: f, Parts: Split(f.Folder)))
                        .Where(x => NatsoftDay().IsMatch(x.Parts.Category))
                        .GroupBy(x => (x.Parts.Meeting, Day: NatsoftDay().Match(x.Parts.Category).Groups[1].Value))
                        .Where(g => g.Count() > 1);
      foreach (var g in days)
      {
         var parts = g.OrderBy(x => x.Parts.Category, StringComparer.OrdinalIgnoreCase).ToList();
         string meeting = Split(g.Key.Meeting).Category;
         folders.Add(new BuildFolder
                     {
                        Folders = [.. parts.Select(x => x.Entry.Folder)],
                        Label = $"{(meeting.Length > 0 ? $"{meeting} " : "")}({string.Join(" + ", parts.Select(x => x.Parts.Category))})",
                        Where = g.Key.Meeting,
                        Files = parts.Sum(x => x.Entry.Files),
                        NewestUtc = parts.Max(x => x.Entry.ModifiedUtc)
                     });
      }
      // Most recent first.
      return [.. folders.OrderByDescending(b => b.NewestUtc)
                        .ThenByDescending(b => b.Folders.Count)
                        .ThenBy(b => b.Label, StringComparer.OrdinalIgnoreCase)];
   }

   /// <summary>
   /// Any file that is not .nrs is left out, so counts and builds cover recordings only.
   /// </summary>
   private static bool IsSidecarOrOther(string path) => !path.EndsWith(".nrs", StringComparison.OrdinalIgnoreCase);

   /// <summary>A folder path split into its parent and its last segment.</summary>
   private static (string Meeting, string Category) Split(string folder)
   {
      // Trailing separators are trimmed first so "a/b/" splits as "a" and "b"; a name with no
      // separator has an empty parent.
      string name = folder.TrimEnd('/', '\\');
      int cut = name.LastIndexOfAny(['/', '\\']);
      return cut >= 0 ? (name[..cut], name[(cut + 1)..]) : ("", name);
   }

   /// <summary>Starts a build over the chosen folders' recordings. Refused while a build is running. Returns null, or why not.</summary>
   public async Task<string?> StartAsync(IReadOnlyList<string> folders)
   {
      if (folders.Count == 0)
         return "no folder chosen";
      var wanted = new HashSet<string>(folders, StringComparer.OrdinalIgnoreCase);
      var files = (await _files.ListAsync().ConfigureAwait(false)).Where(f => wanted.Contains(f.Folder) && !IsSidecarOrOther(f.Path)).ToList();
      var items = new List<BuildItem>();
      foreach (FileEntry f in files)
      {
         string? path = _files.Resolve(f.Path);
         if (path is not null)
            items.Add(new BuildItem { Path = path, File = f.Name, Name = f.Name, Source = f.Path });
      }
      if (items.Count == 0)
         return "no recordings in that folder";
      Run run;
      lock (_lock)
      {
         // The check is made under the lock so two starts cannot both install a running build; the
         // file listing before it is done outside the lock.
         if (_build is { State: "running" })
            return "a build is already running";
         run = new()
               {
                  Label = folders.Count == 1 ? Split(folders[0]).Category : string.Join(" + ", folders.Select(f => Split(f).Category)),
                  Folders = [.. folders],
                  Items = items
               };
         _build = run;
      }
      Launch(run);
      return null;
   }

   /// <summary>Starts a build of the given recordings, or adds them to the build still running. Returns null once underway, or why not.</summary>
   public string? StartFiles(IReadOnlyList<string> paths)
   {
      var items = new List<BuildItem>();
      foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
      {
         string? resolved = _files.Resolve(path);
         if (resolved is not null)
         {
            string name = Path.GetFileName(resolved);
            items.Add(new() { Path = resolved, File = name, Name = name, Source = path });
         }
      }
      if (items.Count == 0)
         return "no such recording";
      Run run;
      lock (_lock)
      {
         // Recordings are only added to a build that is running and not yet closed; once Work
         // closes the run it will not pick them up, so a new build is started instead.
         if (_build is { State: "running", Closed: false } running)
         {
            // A recording the running build still has queued or replaying is not added twice.
            foreach (BuildItem item in items.Where(i => !running.Items.Any(x => x.State is "queued" or "replaying" && string.Equals(x.Path, i.Path, StringComparison.OrdinalIgnoreCase))))
               running.Items.Add(item);
            return null;
         }
         run = new()
               {
                  Label = items.Count == 1 ? items[0].File : $"{items.Count} recordings",
                  Folders = [],
                  Items = items
               };
         _build = run;
      }
      Launch(run);
      return null;
   }

   private void Launch(Run run)
   {
      var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      run.Completion = done.Task;
      var thread = new Thread(() =>
                              {
                                 try
                                 {
                                    Work(run);
                                 }
                                 catch (Exception ex)
                                 {
                                    _log.LogError(ex, "Build all reports failed");
                                 }
                                 finally
                                 {
                                    // Final states are settled under the lock so a poll never sees
                                    // a finished run with items still marked queued or replaying;
                                    // without a cancel those items are marked failed.
                                    lock (_lock)
                                    {
                                       if (run.State == "running")
                                          run.State = run.Cts.IsCancellationRequested ? "cancelled" : "done";
                                       foreach (BuildItem item in run.Items.Where(i => i.State is "queued" or "replaying"))
                                       {
                                          item.State = run.Cts.IsCancellationRequested ? "cancelled" : "failed";
                                          item.Why ??= run.Cts.IsCancellationRequested ? null : "the build stopped (see the log)";
                                       }
                                       foreach (BuildWeekend w in run.Weekends.Where(w => w.State == "queued"))
                                          w.State = "cancelled";
                                       run.FinishedUtc = DateTime.UtcNow;
                                    }
                                    // The completion task is set only after the run's state is
                                    // final, so awaiting Completion then calling Status shows the
                                    // end state.
                                    done.TrySetResult();
                                 }
                              })
                  {
                     // A background thread at lowest priority, so a long build neither keeps the
                     // process alive nor starves request handling.
                     IsBackground = true,
                     Priority = ThreadPriority.Lowest,
                     Name = "build-all-reports"
                  };
      thread.Start();
      _log.LogInformation("Build all reports: {Label}, {Count} recordings, into {Data}", run.Label, run.Items.Count, _reports.OutputDir);
   }

   /// <summary>Halts the build after the recording in hand.</summary>
   public bool Cancel()
   {
      lock (_lock)
      {
         // Only sets the token; the thread stops at its next check, which may be inside the
         // recording in hand or between frames.
         if (_build is not { State: "running" } run)
            return false;
         run.Cts.Cancel();
         return true;
      }
   }

   /// <summary>What the build's progress view shows — each recording and each weekend report. Read-only, so a poll is safe.</summary>
   public BuildStatusView Status()
   {
      lock (_lock)
      {
         Run? run = _build;
         if (run is null)
            return new() { Output = _reports.OutputDir };
         return new()
                {
                   State = run.State,
                   Label = run.Label,
                   Folders = run.Folders,
                   StartedUtc = run.StartedUtc,
                   FinishedUtc = run.FinishedUtc,
                   Output = _reports.OutputDir,
                   Sessions = [.. run.Items.Select(i => new BuildSessionView
                                                        {
                                                           File = i.File,
                                                           Source = i.Source,
                                                           Sources = [i.Source, .. i.More.Select(m => m.Name)],
                                                           Name = i.Name,
                                                           State = i.State,
                                                           Progress = Math.Round(i.Progress, 3),
                                                           Why = i.Why,
                                                           Reports = [.. i.Reports]
                                                        })],
                   Weekends = [.. run.Weekends.Select(w => new BuildWeekendView { Meeting = w.Meeting, Category = w.Category, State = w.State, Why = w.Why })]
                };
      }
   }

   private void Set(Action change)
   {
      lock (_lock)
         change();
   }

   /// <summary>Builds the queued recordings one after another, then the weekend report of every meeting and category whose session reports were written, until nothing is queued or the build is cancelled.</summary>
   private void Work(Run run)
   {
      CancellationToken stop = run.Cts.Token;
      var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      while (true)
      {
         // After a cancel no more recordings are started, but the weekend reports step below still
         // runs and marks queued weekends cancelled.
         if (!stop.IsCancellationRequested && NextItem(run, stop) is { } next)
         {
            BuildFile(run, next, stop);
            continue;
         }
         var newWeekend = new List<BuildWeekend>();
         List<string> wanted;
         lock (_lock)
            wanted = run.Items.SelectMany(i => i.Reports).Where(p => !covered.Contains(p)).ToList();
         foreach (string path in wanted)
         {
            covered.Add(path);
            ReportEntry? row = _reports.All.FirstOrDefault(r => r.Path == path);
            string? category = row?.Category;
            if (row is null || category is null)
               continue;
            lock (_lock)
            {
               BuildWeekend? w = run.Weekends.FirstOrDefault(x => x.Meeting == row.Meeting && x.Category == category);
               if (w is null)
               {
                  w = new() { Meeting = row.Meeting, Category = category, ReportPath = path };
                  run.Weekends.Add(w);
               }
               // A weekend already built is re-queued when more of its sessions were written, so
               // it is rebuilt with them.
               w.State = "queued";
               if (!newWeekend.Contains(w))
                  newWeekend.Add(w);
            }
         }
         foreach (var w in newWeekend)
            BuildWeekendReport(w, stop);
         lock (_lock)
         {
            // The loop ends only when nothing is queued, so recordings added by StartFiles during
            // the weekend step are still built in a further round.
            if (stop.IsCancellationRequested || !run.Items.Any(i => i.State == "queued"))
            {
               run.Closed = true;
               foreach (var item in run.Items.Where(i => i.State is "queued" or "replaying"))
                  item.State = "cancelled";
               break;
            }
         }
      }
      _log.LogInformation("Build all reports: {Label} {State}: {Done} of {Count} recordings, {Weekends} weekend reports",
                          run.Label, stop.IsCancellationRequested ? "cancelled" : "finished", run.Items.Count(i => i.State == "done"), run.Items.Count, run.Weekends.Count(w => w.State == "done"));
   }

   /// <summary>Rebuilds one weekend report from one of its session reports and waits for it to be written.</summary>
   private void BuildWeekendReport(BuildWeekend w, CancellationToken stop)
   {
      if (stop.IsCancellationRequested)
      {
         Set(() => w.State = "cancelled");
         return;
      }
      Set(() => w.State = "writing");
      // The session report's folder is everything before its last '/'; a report path with no '/'
      // would make LastIndexOf return -1 and the slice throw.
      string folder = w.ReportPath[..w.ReportPath.LastIndexOf('/')];
      // The waiter is registered before the rebuild is asked for, so a Written event raised while
      // Rebuild runs still finds it; registering afterwards could miss it and leave the wait to
      // run the full timeout.
      Task due = Expect(folder);
      if (!_reports.Rebuild(w.ReportPath, weekendOnly: true, bulk: true))
      {
         // Nothing will be written for this folder now, so its waiter is dropped rather than left
         // in the dictionary.
         Forget(folder);
         Set(() =>
             {
                w.State = "failed";
                w.Why = "its session report is no longer there";
             });
         return;
      }
      // The wait is bounded and its result is not checked: after twenty minutes the outcome is
      // read from the report list as it stands, and a report still missing counts as failed.
      due.Wait(WaitForReport);
      ReportEntry? row = _reports.All.FirstOrDefault(r => r.Path == w.ReportPath);
      Set(() =>
          {
             if (row?.WeekendPath is not null)
             {
                w.State = "done";
                string? pdf = _reports.PdfErrors(folder).Item2;
                w.Why = pdf is not null ? $"PDF failed ({pdf})" : null;
                return;
             }
             w.State = "failed";
             w.Why = _reports.LastNote ?? "the weekend report was not written";
          });
   }

   /// <summary>The report folder of a session.</summary>
   private static string FolderOf(SessionSnapshot s)
   {
      (string parent, string leaf) = WeldeRex.Reports.SessionReportWriter.FolderNames(s);
      return $"{parent}/{leaf}";
   }

   /// <summary>Replays one recording (with any further ones replayed together with it) and writes a report per session it held.</summary>
   private void BuildFile(Run run, BuildItem item, CancellationToken stop)
   {
      Set(() =>
          {
             item.State = "replaying";
             item.Progress = 0;
          });

      IReadOnlyList<string>? mergeNotes = null;
      List<(SessionSnapshot Snapshot, bool Update)> finals;
      try
      {
         finals = ReplayFile([item.Path, .. item.More.Select(m => m.Path)],
                             p => Set(() => item.Progress = p),
                             n => mergeNotes = n,
                             stop);
      }
      catch (OperationCanceledException) when (stop.IsCancellationRequested)
      {
         Set(() => item.State = "cancelled");
         return;
      }
      catch (Exception ex)
      {
         _log.LogWarning(ex, "Build all reports: {File} could not be replayed", item.File);
         Set(() =>
             {
                item.State = "failed";
                item.Why = $"the recording could not be replayed: {ex.Message}";
             });
         return;
      }

      // The last final of each session wins.
      var sessions = finals.GroupBy(f => f.Snapshot.Session.Key).Select(g => g.Last()).ToList();
      // When several recordings are replayed together, every one of them yields every merged
      // session; restricting by folder keeps each item to its own sessions so the same report is
      // not written once per item.
      if (item.More.Count > 0 && item.Folder is { Length: > 0 } own)
         sessions = sessions.Where(s => string.Equals(FolderOf(s.Snapshot), own, StringComparison.OrdinalIgnoreCase)).ToList();
      if (sessions.Count == 0)
      {
         Set(() =>
             {
                item.State = "done";
                item.Why = "no session in this recording: no report";
                item.Progress = 1;
             });
         return;
      }
      Set(() =>
          {
             item.State = "writing";
             item.Progress = 1;
             item.Name = string.Join(" + ", sessions.Select(s => WeldeRex.Reports.SessionReportWriter.FolderNames(s.Snapshot).Session));
          });

      var notes = new List<string>();
      int writtenHere = 0;
      foreach (var (snapshot, update) in sessions)
      {
         (string parent, string leaf) = WeldeRex.Reports.SessionReportWriter.FolderNames(snapshot);
         string folderPath = $"{parent}/{leaf}";
         DateTime started = DateTime.UtcNow;
         // Registered before Enqueue for the same reason as in BuildWeekendReport: the Written
         // event may arrive before Enqueue returns.
         Task due = Expect(folderPath);
         _reports.Enqueue(snapshot, mergeNotes is { Count: > 0 } ? mergeNotes : null, update, bulk: true);
         due.Wait(WaitForReport);
         string wanted = $"{folderPath}/report.html";
         // A row still marked "writing" is not taken as a result, so a timed-out wait does not
         // count a half-written report.
         ReportEntry? done = _reports.All.FirstOrDefault(r => r.Path == wanted && r.Status != "writing");
         if (!WeldeRex.Reports.SessionReportWriter.HoldsLaps(snapshot))
            notes.Add($"{leaf}: no laps, no report");
         else if (done is not null && done.GeneratedUtc >= started.AddSeconds(-2))
         {
            writtenHere++;
            Set(() => item.Reports.Add(wanted));
            string? pdf = _reports.PdfErrors(folderPath).Item1;
            if (pdf is not null)
               notes.Add($"{leaf}: PDF failed ({pdf})");
         }
         else
            notes.Add($"{leaf}: {_reports.LastNote ?? "the report was not written"}");
      }
      Set(() =>
          {
             bool laps = sessions.Any(s => WeldeRex.Reports.SessionReportWriter.HoldsLaps(s.Snapshot));
             // A recording whose sessions held no laps is done rather than failed, since no report
             // was expected; with laps it succeeds if at least one report was written.
             item.State = writtenHere > 0 || !laps ? "done" : "failed";
             item.Why = notes.Count > 0 ? string.Join("; ", notes) : null;
          });
   }

   /// <summary>Replays the recordings into one engine — several as one merged sequence, a single one with its catch-up sidecar if it has one — and returns every finalized session with whether it was an update.</summary>
   private List<(SessionSnapshot Snapshot, bool Update)> ReplayFile(IReadOnlyList<string> paths, Action<double> progress, Action<IReadOnlyList<string>> notes, CancellationToken ct)
   {
      string first = paths[0];
      ServerSettings settings = _settings.Current;
      IReadOnlyList<CategoryRule> categories = CategoryLibrary.Load(_paths.CategoriesDir, _paths.PackedCategories).Rules;
      var engine = new TimingEngineAdapter(new EngineOptions
                                           {
                                              TeamName = settings.TeamName,
                                              TeamCars = settings.TeamCars,
                                              TeamScope = _reports.TeamScope(settings),
                                              StoppedAfterS = settings.StoppedAfterS,
                                              Categories = categories,
                                              KerbHopsInvalidate = settings.KerbHopsInvalidate,
                                              PitSpeedKmh = settings.PitSpeedOrNull,
                                              PaceFallbackKmh = _paths.Edition.PaceFallbackKmh
                                           });
      // Overrides from every replayed recording are joined, so a merged replay keeps each file's
      // own overrides.
      engine.ScheduleToGoOverrides([.. paths.SelectMany(p => ToGoOverrideStore.Load(p).Overrides)]);
      var track = new TrackSession(new TrackSessionOptions { TracksDir = _paths.TracksDir, WriteBack = false, Bases = TrackBases.Installed ?? TrackBases.Empty });
      var finals = new List<(SessionSnapshot Snapshot, bool Update)>();
      engine.SessionFinalized += snap => finals.Add((snap, engine.LastFinalWasUpdate));
      NatsoftReplayer replayer = DemoRace.Replayer(first);
      IReplayFeed feed = replayer.NewIndexFeed();
      string qualifyingKey = "";
      bool trackChanged = false;

      void Apply(IReadOnlyList<TimingEvent> events)
      {
         foreach (TimingEvent ev in events)
         {
            if (ev is SessionHeader { Track: { } info })
            {
               // A track that cannot be read is ignored so one bad header does not end the replay;
               // the same holds for an event the engine rejects.
               try { trackChanged |= track.Observe(info, null, false) is not null; }
               catch (Exception) { }
            }
            try { engine.Apply(ev); }
            catch (Exception) { }
            // The session key is tracked so qualifying sources are loaded once per new session,
            // not on every event.
            if (engine.SessionKey != qualifyingKey)
            {
               qualifyingKey = engine.SessionKey;
               // A race gets the qualifying results it was started from.
               if (qualifyingKey.Length > 0 && engine.Snapshot() is { Session: { IsRace: true } } snapshot)
                  engine.SetQualifyingSources(QualifyingStore.Load(_reports.SessionRoots, snapshot, _log));
            }
         }
      }

      MergePlan? plan = paths.Count > 1 ? RecordingMerge.Plan(paths, null) : null;
      if (plan is not null)
         notes(plan.Notes);
      // A catch-up sidecar is used only for a single recording; a merged plan already combines its
      // recordings.
      string? catchUpFile = plan is not null ? null : CatchUpFiles.ExistingSidecarOf(first);
      LiveCatchUp? catchUp = catchUpFile is null ? null : LiveCatchUp.ForRecordingReplay(catchUpFile, Apply, null, null);
      Action<IReadOnlyList<TimingEvent>> deliver = catchUp is null ? Apply : catchUp.OnEvents;
      try
      {
         IReadOnlyList<IReadOnlyList<ReadOnlyMemory<byte>>> connections = plan is null ? [replayer.Frames] : plan.Connections;
         int total = connections.Sum(c => c.Count);
         DateTime now = DateTime.UtcNow;
         int index = -1;
         foreach (var (frame, last) in connections.SelectMany(c => c.Select((f, i) => (Frame: f, Last: i == c.Count - 1))))
         {
            index++;
            // Cancellation and progress are checked every 256 frames (index & 0xFF == 0) to keep
            // the per-frame cost low; with 10,000 frames that is about 40 checks.
            if ((index & 0xFF) == 0)
            {
               ct.ThrowIfCancellationRequested();
               progress((double)index / Math.Max(1, total));
            }
            IReadOnlyList<TimingEvent> events = feed.Push(frame.Span, now);
            // The frame that ends each connection also flushes what the feed still holds for it,
            // so a merged plan's connections do not leak state into one another.
            if (last)
            {
               IReadOnlyList<TimingEvent> closing = feed.EndConnection();
               if (closing.Count > 0)
                  events = [.. events, .. closing];
            }
            if (events.Count > 0)
               deliver(events);
            // The track is synced at once after a track change, and otherwise every 1024 frames.
            if (trackChanged || (index & 0x3FF) == 0)
            {
               trackChanged = false;
               SyncTrack(engine, track);
            }
         }
         // The catch-up sidecar is told input has ended before the final sync and forced finalize,
         // so events it held back reach the engine first.
         catchUp?.EndOfInput();
         SyncTrack(engine, track);
         // A session still open when the recording ends is finalized here so it still gets a
         // report.
         if (engine.SessionActive && !engine.Finalized)
            engine.FinalizeNow();
      }
      finally
      {
         // The catch-up is disposed synchronously because this runs on the build's own thread, not
         // on an async path.
         if (catchUp is not null)
            catchUp.DisposeAsync().AsTask().GetAwaiter().GetResult();
      }
      progress(1);
      return finals;
   }

   /// <summary>Hands the track's map, pace memory and measured pit speed to the engine. Tolerant of a track that has none.</summary>
   private static void SyncTrack(ISessionEngine engine, TrackSession track)
   {
      try
      {
         List<int> live = engine.Snapshot().Session.Track.Loops.Where(l => l.Live).Select(l => l.Id).ToList();
         TrackMapView? map = track.Current(live).Map;
         if (track.CurrentPace() is { } pace)
            engine.SetPaceMemory(pace.TrackCode, pace.Pace, pace.SafetyCarRatios);
         engine.SetMeasuredPitSpeed(track.MeasuredPitSpeed());
         IReadOnlyList<DetectionLoop> loops = map is null
            ? []
            : [.. map.DetectionLoops.Select(d => new DetectionLoop { Kind = d.Kind, Id = d.Id, Turn = d.Turn, D = d.D, PassType = d.PassType, PassTypeConfirmed = d.PassTypeConfirmed })];
         engine.SetDetectionLoops(loops);
      }
      catch (Exception) { }
   }

   /// <summary>The scheduled date and start of a recording's first session, read from at most its first 5000 frames.</summary>
   private static (string Day, int Start)? FirstSession(string path, CancellationToken ct)
   {
      var replayer = DemoRace.Replayer(path);
      var feed = replayer.NewIndexFeed();
      var engine = new TimingEngine(new EngineOptions());
      IReadOnlyList<ReadOnlyMemory<byte>> frames = replayer.Frames;
      var now = DateTime.UtcNow;
      // At most 5000 frames are read; a recording whose first session starts later gives null.
      for (int i = 0; i < frames.Count && i < 5000; i++)
      {
         if ((i & 0xFF) == 0)
            ct.ThrowIfCancellationRequested();
         foreach (TimingEvent ev in feed.Push(frames[i].Span, now))
            try { engine.Apply(ev); }
            catch (Exception) { }
         if (engine.SessionKey.Length > 0)
         {
            SessionInfo info = engine.Snapshot().Session;
            // A missing date becomes an empty string and an unparsable start becomes 0, so such
            // files still sort rather than fail.
            return (info.ScheduledDate ?? "", int.TryParse(info.ScheduledStart, out int s) ? s : 0);
         }
      }
      return null;
   }

   /// <summary>Numbers as numbers inside a name, for ordering (1, 2, 10 — not 1, 10, 2).</summary>
   private static string Natural(string name) => string.Concat(Regex.Matches(name, @"\d+|\D+").Select(m => char.IsDigit(m.Value[0]) ? m.Value.PadLeft(10, '0') : m.Value.ToUpperInvariant()));

   /// <summary>A task that completes when the report service has written the folder's report.</summary>
   private Task Expect(string folder)
   {
      lock (_expected)
      {
         var due = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
         // A second Expect for the same folder replaces the first waiter, whose task then never
         // completes and is only ended by the bounded wait.
         _expected[folder] = due;
         return due.Task;
      }
   }

   private void Forget(string folder)
   {
      lock (_expected)
         _expected.Remove(folder);
   }

   private void OnWritten(string folder)
   {
      TaskCompletionSource? due;
      lock (_expected)
      {
         // Remove-with-out both claims the waiter and checks it, so a folder nobody waits for is
         // ignored and each waiter completes at most once; it is completed outside the lock.
         if (!_expected.Remove(folder, out due))
            return;
      }
      due.TrySetResult();
   }

   /// <summary>Stops listening for written reports and cancels a running build, waiting up to five seconds for it to end.</summary>
   public async ValueTask DisposeAsync()
   {
      // Unsubscribed first so no Written callback reaches this object after disposal begins; a
      // build still running after five seconds is left to end on its own.
      _reports.Written -= OnWritten;
      Run? run;
      lock (_lock)
         run = _build;
      if (run is not { State: "running" })
         return;
      run.Cts.Cancel();
      await Task.WhenAny(run.Completion, Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
   }
}
