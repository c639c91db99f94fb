using System.Security.Cryptography;

namespace WeldeRex.Server.Timing;

/// <summary>Combining old recordings of one session into one.
/// Nothing here writes to the disk; the server turns a plan into files.</summary>
public static class RecordingMerge {
  /// <summary>Seconds within which two numbered records are ordered by their numbers rather than their TODs.</summary>
  private const double Tick = 5;
  private const double SameStartGap = 36 * 3600;
  private const double OtherStartGap = 2 * 3600;
  private const double MaxMismatch = 0.05;

  /// <summary>How far, in record numbers, a new record may lie outside the proved records around
  /// its TOD and still fit.</summary>
  private const long PassingMatch = 64;

  /// <summary>What the merge amounts to: the frame sequences to lay end to end, one part per file,
  /// and the notes to show (empty when there is nothing to say — the normal case).</summary>
  public static MergePlan Plan(IReadOnlyList<string> paths,
      Func<string, MergeIdentity?>? identity = null) {
    identity ??= static p => DeepIdentity(p);
    var all = new List<Recording>();
    foreach (var path in paths) {
      var main = identity(path);
      all.Add(Read(path, Path.GetFileName(path), main));
      if (WeldeRex.Connectors.Natsoft.CatchUp.CatchUpFiles.ExistingSidecarOf(path) is { } sidecar)
        all.Add(Read(sidecar, Path.GetFileName(sidecar), main));
    }
    // The longest goes first so its stream is the spine and every shorter one is checked against it.
    var ordered = all.OrderByDescending(s => s.Passings).ThenByDescending(s => s.Units.Count)
      .ThenBy(s => s.File, StringComparer.Ordinal).ToList();
    var sources = new List<Recording>();
    var stitched = new HashSet<Guid>();
    var proved = new List<(double Tod, long Seq)>();
    var notProved = new List<string>();
    // The passing identities of every recording used so far.
    var passingKnown = new HashSet<Guid>();
    var fresh = new Dictionary<Recording, int>();
    foreach (var s in ordered) {
      // Counted before the session check, so a file that is left out still reports how many of its
      // passings were new.
      fresh[s] = s.PassingIds.Count(i => !passingKnown.Contains(i));
      // The first file is never tested; every later one is tested against it and against the
      // records of every file accepted so far.
      if (sources.Count > 0 && !SameSession(ordered[0], s, stitched, proved)) {
        // Left out — not shown to be this session.
        notProved.Add(s.File);
        continue;
      }
      sources.Add(s);
      passingKnown.UnionWith(s.PassingIds);
      foreach (var u in s.Records) {
        if (u.Id is { } i)    stitched.Add(i);
        if (u.Seq is { } seq) proved.Add((u.Tod, seq));
      }
      // Kept sorted by TOD, then number, because SameSession searches it with BinarySearch.
      proved.Sort();
    }
    var seen = new HashSet<Guid>();
    var contributed = new HashSet<Recording>();
    // How many records already taken from another file were skipped.
    var skipped = 0;
    var merged = Interleave(sources, seen, contributed, ref skipped);
    // The snapshots that are kept, each with the file it came from.
    var kept = KeptSnapshots(sources, merged, seen);
    foreach (var (id, _) in kept) contributed.Add(id);
    // One source with no snapshot passed through byte for byte — its frame lengths are exact.
    // Anything more is laid in runs no shorter than one frame, so the blocks the compression reads
    // were never split; an extra run starts a file that opens from no state at all.
    var connections = new List<IReadOnlyList<ReadOnlyMemory<byte>>>();
    // The byte-for-byte path is taken only when nothing but the longest file gave units or kept a
    // snapshot; in every other case the stream is laid in runs.
    if (contributed.Count <= 1 && kept.Count <= 1 && (kept.Count == 0 || contributed.Contains(ordered[0])) &&
        contributed.All(c => ReferenceEquals(c, ordered[0]))) {
      connections.Add([.. ordered[0].Units.SelectMany(u => u.Frames)]);
      // Reset so the parts table reports only the longest file as used when its bytes pass through
      // whole.
      contributed.Clear();
      contributed.Add(ordered[0]);
    }
    else
      connections = Lay(merged, kept);

    var parts = ordered.Select(s => new MergePart {
      File = s.File, Passings = s.Passings, NewPassings = fresh.GetValueOrDefault(s),
      FirstTod = s.First, LastTod = s.Last,
      Treatment = notProved.Contains(s.File) ? "not proved" : contributed.Contains(s) ? "used" : "nothing new",
    }).ToList();
    var notes = new List<string>();
    if (contributed.Count > 1) {
      var which = string.Join(", ", contributed.OrderBy(u => u.First ?? double.MaxValue).Select(u => u.File));
      // A kept snapshot counts as one more hole only when it falls strictly inside the merged TOD
      // range; one before the first record or after the last does not.
      int holes = Holes(merged) + kept.Count(k =>
        k.Keep[0].Tod > (merged.Count > 0 ? merged[0].Tod : double.MaxValue) &&
        k.Keep[0].Tod < (merged.Count > 0 ? merged[^1].Tod : 0));
      notes.Add($"Combined from {contributed.Count} recordings of this session ({which}); " +
        "records in more than one are counted once. " +
        (holes > 0 ? $"Records are missing at {holes} point{(holes == 1 ? "" : "s")} between them: laps there may be missing." :
                     "No record is missing between them."));
    }
    if (notProved.Count > 0)
      notes.Add("Left out: " + string.Join(", ", notProved) +
        ". It has the same session name but could not be shown to be this session " +
        "(no shared timing record, and its schedule, time or record numbers do not fit).");
    return new MergePlan {
      Connections = connections, Parts = parts, Notes = notes,
      RecordsSkipped = skipped,
    };
  }

  /// <summary>The identity a recording was made under, read from the file itself; null when the
  /// file cannot be read or names no folder.</summary>
  public static MergeIdentity? DeepIdentity(string path) {
    try {
      // Errors other than the four caught here reach the caller of Plan.
      var entry = RecordingCatalog.ReadFile(path, true, static (_, _) => "", default);
      // A file that reads but names no folder gets a null identity, so its schedule can never fit
      // and it joins only through a shared record.
      return entry.Folder.Length > 0 ? new MergeIdentity(entry.Folder, entry.Date, entry.Start) : null;
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException) {
      return null;
    }
  }

  /// <summary>Everything a file will be asked for. Large frames live only in
  /// <see cref="Unit.Frames"/>; the rest is small.</summary>
  private sealed class Recording {
    public required string      File           { get; init; }
    public required MergeIdentity? Identity    { get; init; }
    public List<Unit> Units { get; } = [];
    /// <summary>How many leading units are the opening snapshot; 0 when this file has none.</summary>
    public int Snapshot { get; set; }
    public double? First { get; set; }
    public double? Last  { get; set; }
    public int Passings { get; set; }
    public HashSet<Guid> PassingIds { get; } = [];
    /// <summary>The units past the opening snapshot.</summary>
    public IEnumerable<Unit> Records => Units.Skip(Snapshot);
  }

  private sealed class Unit {
    public required Guid?     Id      { get; init; }
    public required bool      Passing { get; init; }
    public required double    Tod     { get; init; }
    public required long?     Seq     { get; init; }
    public required string    Kind    { get; init; }
    public List<ReadOnlyMemory<byte>> Frames { get; } = [];
  }

  /// <summary>Whether <paramref name="s"/> is the same session as the combined stream so far:
  /// it shares a record with the stream or its schedule fits, and of its new records no more than
  /// eight, or 5%, have numbers that do not fit the proved records around their TOD.</summary>
  private static bool SameSession(Recording main, Recording s, HashSet<Guid> known, List<(double Tod, long Seq)> proved) {
    var records = s.Records.Where(static u => u.Id is not null).ToList();
    if (!records.Any(u => known.Contains(u.Id!.Value)) && !ScheduleFits(main, s)) return false;
    // The records the stream does not have yet must fit its record numbers.
    var news = records.Where(u => !known.Contains(u.Id!.Value)).ToList();
    if (news.Count == 0) return true;
    int mismatching = 0;
    foreach (var u in news) {
      // Searching with long.MaxValue as the number lands after every proved entry at the same TOD,
      // so i indexes the first proved record strictly later and i - 1 the last one at or before
      // it.
      int i = proved.BinarySearch((u.Tod, long.MaxValue));
      i = i < 0 ? ~i : i;
      // Only judged when the record has proved neighbours on both sides less than an hour apart; a
      // record before the first, after the last, or inside a wider gap always counts as fitting.
      if (i > 0 && i < proved.Count && proved[i].Tod - proved[i - 1].Tod < 3600 &&
          u.Seq is { } q && (q < proved[i - 1].Seq - PassingMatch || q > proved[i].Seq + PassingMatch)) mismatching++;
    }
    // A few records that do not fit are tolerated.
    return mismatching <= Math.Max(8, news.Count * MaxMismatch);
  }

  /// <summary>Both identities carry the same non-empty date, and the time ranges lie no further
  /// apart than 36 hours when the starts agree, two hours when they do not.</summary>
  private static bool ScheduleFits(Recording main, Recording s) {
    if (main.Identity is not { } m || s.Identity is not { } o || m.Date.Length == 0 || m.Date != o.Date) return false;
    return Gap(main, s) is { } t && t <= (m.Start == o.Start ? SameStartGap : OtherStartGap);
  }

  /// <summary>Gap between two files' TOD ranges, seconds; 0 when they overlap in time.
  /// Null when either range is unknown.</summary>
  private static double? Gap(Recording a, Recording b) {
    if (a.First is not { } a1 || a.Last is not { } a2 || b.First is not { } b1 || b.Last is not { } b2) return null;
    return Math.Max(0, Math.Max(a1, b1) - Math.Min(a2, b2));
  }

  /// <summary>Merge the files' records by TOD. Two numbered records less than <see cref="Tick"/>
  /// seconds apart go by their numbers; on a tie the file joined first goes first. A record
  /// already taken is skipped and counted.</summary>
  private static List<Unit> Interleave(List<Recording> sources, HashSet<Guid> seen,
      HashSet<Recording> contributed, ref int skipped) {
    var cursors = sources.Select(s => (File: s, Units: s.Records.ToList())).ToList();
    var idx = new int[cursors.Count];
    var merged = new List<Unit>();
    while (true) {
      int best = -1;
      for (int i = 0; i < cursors.Count; i++)
        if (idx[i] < cursors[i].Units.Count &&
            (best < 0 || Before(cursors[i].Units[idx[i]], cursors[best].Units[idx[best]]))) best = i;
      if (best < 0) break;
      var u = cursors[best].Units[idx[best]++];
      // Records with no Id are never matched against others, so every one of them is kept.
      if (u.Id is { } id && !seen.Add(id)) {
        skipped++; continue;
      }
      merged.Add(u);
      contributed.Add(cursors[best].File);
    }
    return merged;
  }

  private static bool Before(Unit a, Unit b) =>
    a.Seq is { } x && b.Seq is { } y && Math.Abs(a.Tod - b.Tod) < Tick ? x < y : a.Tod < b.Tod;

  /// <summary>The opening snapshots that are kept, each with its file, in order of their TOD.
  /// A snapshot already seen is left out, and so is one that falls between two records of the
  /// merged stream whose numbers follow on.</summary>
  private static List<(Recording File, List<Unit> Keep)> KeptSnapshots(List<Recording> sources, List<Unit> merged, HashSet<Guid> seen) {
    var kept = new List<(Recording, List<Unit>)>();
    foreach (var s in sources.Where(static s => s.Snapshot > 0).OrderBy(s => s.Units[0].Tod)) {
      var keep = s.Units.Take(s.Snapshot).ToList();
      // Marking the snapshot's Id as seen means a second file with the same snapshot is dropped
      // here.
      if (keep[0].Id is { } snapId && !seen.Add(snapId)) continue;
      // Between two records whose numbers follow on there is nothing to fill.
      double kt = keep[0].Tod;
      // The last merged unit at or before the snapshot's TOD; -1 when the snapshot predates the
      // whole stream, and then it is always kept.
      int anchor = merged.FindLastIndex(u => u.Tod <= kt);
      bool filled = anchor >= 0 && anchor + 1 < merged.Count && merged[anchor].Seq is { } ka &&
                    merged[anchor + 1].Seq is { } kb && kb - ka is >= 0 and <= 1;
      if (!filled) kept.Add((s, keep));
    }
    return kept;
  }

  /// <summary>The merged units laid in runs; each kept snapshot starts a new run before the first
  /// unit later than it, and those later than every unit come at the end.</summary>
  private static List<IReadOnlyList<ReadOnlyMemory<byte>>> Lay(List<Unit> merged, List<(Recording File, List<Unit> Keep)> kept) {
    var connections = new List<IReadOnlyList<ReadOnlyMemory<byte>>>();
    var cur = new List<ReadOnlyMemory<byte>>();
    void Flush() { if (cur.Count > 0) { connections.Add(cur); cur = []; } }
    int ki = 0;
    foreach (var u in merged) {
      // Strictly earlier only: a snapshot at the same TOD as a unit is laid after that unit.
      while (ki < kept.Count && kept[ki].Keep[0].Tod < u.Tod) {
        Flush();
        cur.AddRange(kept[ki++].Keep.SelectMany(x => x.Frames));
      }
      cur.AddRange(u.Frames);
    }
    while (ki < kept.Count) { Flush(); cur.AddRange(kept[ki++].Keep.SelectMany(x => x.Frames)); }
    Flush();
    return connections;
  }

  /// <summary>Positions the records could not fill: a passing whose number is above the last
  /// one's by more than one (the same test as Passing.HasMissingPredecessor).</summary>
  private static int Holes(List<Unit> merged) {
    int holes = 0;
    Unit? last = null;
    foreach (var u in merged.Where(static u => u.Passing)) {
      // Seq is null on any passing without a number; the lifted comparison is then false, so no
      // hole is counted, and that passing still becomes the new last.
      if (last is not null && u.Seq > last.Seq + 1) holes++;
      last = u;
    }
    return holes;
  }

  /// <summary>Reads one file: every complete frame, grouped into units with their Id (SHA-256 of
  /// the body), TOD, record number and kind.</summary>
  private static Recording Read(string path, string file, MergeIdentity? identity) {
    byte[] bytes;
    // Shared read, write and delete let a file still being recorded be read; bytes appended after
    // Length is taken are not included.
    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
      bytes = new byte[fs.Length];
      fs.ReadExactly(bytes);
    }
    var s = new Recording { File = file, Identity = identity };
    Unit? cur = null;
    double curTod = 0;
    foreach (var f in WeldeRex.Connectors.Natsoft.Framing.NatsoftFramer.SplitFrames(bytes)) {
      // The first 10 bytes of every frame are skipped before reading the tag and hashing the body,
      // so two frames differing only there get the same Id.
      var head = f.Span[10..];
      // Attributes are looked for only in the first 200 bytes after that.
      var tag = head[..Math.Min(head.Length, 200)];
      var seq = Number(tag, " Seq=\""u8);
      var tod = TodAttribute(tag);
      // Only TODs above 1e6 move the current time and the file's range; smaller or missing values
      // leave the previous TOD in force.
      if (tod is { } ta && ta > 1e6) {
        curTod = ta;
        s.First = Math.Min(s.First ?? ta, ta);
        s.Last  = Math.Max(s.Last ?? ta, ta);
      }
      // A frame without a number is folded into the unit before it; only the very first frame of a
      // file starts an unnumbered unit.
      if (seq is not null || cur is null) {
        // A numbered record is keyed by the first 16 bytes of its body's digest, as a Guid;
        // a record without a number keeps no Id at all.
        bool passing = tag.StartsWith("<Passing"u8);
        // Only a numbered record gets an Id; the digest covers the whole frame after the first 10
        // bytes, not just the tag.
        var id = seq is null ? (Guid?)null : new Guid(SHA256.HashData(head).AsSpan(0, 16));
        cur = new Unit { Id = id, Passing = passing, Tod = curTod, Seq = seq, Kind = KindOf(tag) };
        s.Units.Add(cur);
        // A passing repeated within one file is counted once in Passings.
        if (passing && id is { } pid && s.PassingIds.Add(pid)) s.Passings++;
      }
      cur.Frames.Add(f);
    }
    s.Snapshot = SnapshotLength(s.Units);
    return s;
  }

  /// <summary>The length of this file's opening snapshot, or 0: a <c>New</c> record numbered
  /// above 1, followed by the <c>Counters</c>, <c>Status</c> and <c>Message</c> records at the
  /// same TOD.</summary>
  private static int SnapshotLength(List<Unit> units) {
    // A file opening with a New record numbered 1, or with no number, has no snapshot.
    bool opens = units.Count > 0 && units[0].Kind == "New" && units[0].Seq is not null and > 1;
    if (!opens) return 0;
    int end = 1;
    // Only records at exactly the opening TOD extend the snapshot; the first record of another
    // kind or time ends it.
    while (end < units.Count && units[end].Tod == units[0].Tod &&
           units[end].Kind is "Counters" or "Status" or "Message") end++;
    return end;
  }

  /// <summary>The message tag of a unit — <c>Counters</c>, <c>Passing</c>, <c>Message</c>, …;
  /// blank when the frame does not begin with a tag.</summary>
  private static string KindOf(ReadOnlySpan<byte> head) {
    int sp = head.IndexOfAny((byte)' ', (byte)'>', (byte)'/');
    return head.Length > 1 && head[0] == '<' && sp > 1
      ? System.Text.Encoding.ASCII.GetString(head[1..sp]) : "";
  }

  private static long? Number(ReadOnlySpan<byte> head, ReadOnlySpan<byte> name) {
    int i = head.IndexOf(name);
    if (i < 0) return null;
    var rest = head[(i + name.Length)..];
    int q = rest.IndexOf((byte)'"');
    // NumberStyles.None rejects signs, spaces and separators, so any such value reads as absent;
    // an empty value reads as absent too.
    return q > 0 && long.TryParse(System.Text.Encoding.ASCII.GetString(rest[..q]),
      System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
  }

  /// <summary>A double attribute value, or null when absent: the first " TOD=" attribute of a
  /// frame is its own message header's.</summary>
  private static double? TodAttribute(ReadOnlySpan<byte> head) {
    int i = head.IndexOf(" TOD=\""u8);
    if (i < 0) return null;
    // 6 is the length of the searched text " TOD=\"".
    var rest = head[(i + 6)..];
    int q = rest.IndexOf((byte)'"');
    return q > 0 && double.TryParse(System.Text.Encoding.ASCII.GetString(rest[..q]),
      System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
  }
}
