/*
 * Decodes an ordered stream of simulator capture records into timing-feed events: SDK headers,
 * YAML SessionInfo and binary telemetry frames. Push routes each record by type. A header loads
 * the telemetry variable layout. SessionInfo refreshes the driver rosters and seeds classification
 * rows from the YAML results. Each telemetry frame derives a non-decreasing time of day, starts a
 * new session when the session number or unique id changes, and runs a per-car pass. That pass
 * detects loop crossings, pit edges, lap-counter advances and flag changes, and it parks each line
 * crossing as a pending lap until the lap counter, the official lap time or a deadline settles it.
 * All outbound events pass through Stamp, which shares one incrementing sequence counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Parsing;
using WeldeRex.Connectors.IRacing.Sdk;
using WeldeRex.Connectors.IRacing.Session;
using WeldeRex.Contracts;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.IRacing.Decoding;

/// <summary>
/// Turns a capture record stream into timing-feed events. One instance per connection; Push is order-sensitive.
/// </summary>
public sealed class IRacingDecoder
{
    /// <summary>
    /// Variable layout from the last SDK header; while it is null every telemetry frame is dropped.
    /// </summary>
    private TelemetryLayout? layout;
    /// <summary>
    /// Handles of the telemetry variables this decoder reads, resolved against the current layout
    /// and rebuilt with it on each header.
    /// </summary>
    private TelemetryVars? tele;

    /// <summary>
    /// Last parsed SessionInfo; telemetry is ignored until the first one arrives, and driver
    /// lookups go through it.
    /// </summary>
    private SimSessionInfo? info;
    /// <summary>
    /// Open session state; it is created by StartSession on the first usable telemetry frame and
    /// replaced on every session switch.
    /// </summary>
    private CompetitorState? cur;
    /// <summary>
    /// Incremented by Stamp for every outbound event and never reset here, so numbers keep rising
    /// across sessions and connections.
    /// </summary>
    private long seq;
    /// <summary>
    /// Receive time of the record being handled; Push and Gap set it and Stamp copies it into each
    /// event produced meanwhile.
    /// </summary>
    private DateTime receivedUtc;

    // Per-car state by CarIdx.
    private readonly Dictionary<int, CarTimingState> cars = [];
    /// <summary>
    /// Roster per CarIdx of (user key, name) pairs, where the key is the UserId or, when that is
    /// empty, the UserName; list positions give the 1-based driver ids.
    /// </summary>
    private readonly Dictionary<int, List<(string UserId, string UserName)>> driversByCar = [];

    // Change-detection signature of the competitor list from SessionInfo.
    private string classificationSig = "";

    // Local session stamp (yyyyMMddHHmmss) taken from the SDK header clock.
    private string localSessionStamp = "";

    /// <summary>
    /// Seconds after a counted crossing to wait for the official lap time before the own measured
    /// time is reported instead.
    /// </summary>
    public const double OfficialWaitS = 6d;
    /// <summary>
    /// Window in which a line crossing and a lap-counter advance are paired, and the deadline for a
    /// crossing that the counter has not confirmed.
    /// </summary>
    public const double LapCountWaitS = 1d;
    public const string Series = "iRacing";

    /// <summary>
    /// Largest plausible lap-fraction advance per session second; for a 0.1 s frame gap the limit
    /// is 0.15*0.1+0.01 = 0.025 of a lap.
    /// </summary>
    private const double PctDeltaMaxFrac = 0.15;
    /// <summary>
    /// Backward tod steps of up to this many seconds are accepted as they come; larger ones shift
    /// the session base so that tod never goes back further.
    /// </summary>
    private const double TodRewindS = 1d;

    /// <summary>Stream source stamped on every outbound event.</summary>
    private readonly TimingSource source;
    public TimingSource Source => source;
    public IRacingDecoder(TimingSource source = TimingSource.IRacing) => this.source = source;

    /// <summary>Sequence number of the last stamped event.</summary>
    public long Seq => seq;

    /// <summary>Current session key for outbound envelopes; empty outside a session.</summary>
    public string SessionKey => cur?.Key ?? "";
    /// <summary>Last parsed SessionInfo; null before the first SessionInfo record.</summary>
    public SimSessionInfo? Info => info;
    /// <summary>Car number of the connected driver; null before the driver record is decoded.</summary>
    public string? PlayerCarNumber => info is { } i ? i.Drivers.FirstOrDefault(IsPlayer)?.CarNumber : null;
    /// <summary>Current session's virtual loops; null outside a session.</summary>
    public VirtualLoops? Loops => cur?.Loops;
    /// <summary>tod of the last accepted telemetry frame; null outside a session.</summary>
    public double? LastTod => cur?.LastTod;

    /// <summary>Feeds one capture record (order-sensitive); returns the messages it produced, in order.</summary>
    public IReadOnlyList<TimingEvent> Push(CaptureRecord record, DateTime receivedUtc)
    {
        // The receive time is stored before dispatch because every event stamped during this call
        // copies it.
        ArgumentNullException.ThrowIfNull(record);
        this.receivedUtc = receivedUtc;
        var output = new List<TimingEvent>();
        switch (record.Type)
        {
            case RecordType.Header:
                OnSdkHeader(record, output); break;
            case RecordType.SessionInfo:
                OnSessionInfo(record, output); break;
            case RecordType.Telemetry:
                OnTelemetry(record, output); break;
        }
        return output; // Other record types produce nothing.
    }

    /// <summary>Connection dropped: emit the pending laps that may still be reported and take every car out of the world.</summary>
    public IReadOnlyList<TimingEvent> EndConnection()
    {
        // Pending laps are flushed in CarIdx order. In a race only counted laps carry a lap
        // number, so uncounted ones would be ignored by Emit anyway; outside a race every crossing
        // is already numbered.
        var output = new List<TimingEvent>();
        if (cur is not null)
            foreach (var c in cars.Values.OrderBy(c => c.Idx))
            {
                if (c.Pending is { } p && (p.Counted || !cur.IsRace))
                    Emit(c, p, p.OwnTime, output);
                // Pending state and world membership are cleared for every car, so the next frame
                // treats each car as entering the world fresh.
                c.Pending = null;
                c.InWorld = false;
            }
        return output;
    }

    /// <summary>Builds a <see cref="FeedGap"/> for <paramref name="kind"/> stamped with the current session tod (none outside a session).</summary>
    public FeedGap Gap(FeedGapKind kind, DateTime receivedUtc, string? note, double? durationSeconds = null)
    {
        this.receivedUtc = receivedUtc;
        // Outside a session cur is null, so the gap carries no tod and an empty session key.
        return Stamp(new FeedGap { Kind = kind, DurationSeconds = durationSeconds, Note = note }, cur?.LastTod);
    }

    /// <summary>SDK header = new connection: load the variable layout, take the local stamp and close the open session.</summary>
    private void OnSdkHeader(CaptureRecord rec, List<TimingEvent> output)
    {
        // A new header may bring a different variable set, so the layout and the resolved handles
        // are both replaced before any further telemetry is read.
        layout = TelemetryLayout.FromHeaderJson(rec.Payload);
        tele = new TelemetryVars(layout);
        // Telemetry time is session-local, so the local stamp is the capture UTC plus the layout's UTC offset.
        var localTime = rec.Utc.AddMinutes(layout.UtcOffsetMinutes ?? 0);
        // The stamp feeds the fallback session key in StartSession when SessionInfo has no usable
        // subsession id.
        localSessionStamp = localTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // Pending laps are flushed while cur still holds the old session, so those events keep its
        // session key.
        output.AddRange(EndConnection());
        // Besides leaving the world, each car loses its last loop and line continuity, so no
        // segment or lap time spans the connection gap.
        foreach (var c in cars.Values)
        {
            c.InWorld = false;
            c.LastBoundary = -1;
            c.LineContinuous = false;
        }
    }

    /// <summary>YAML SessionInfo (UTF-8 after a 4-byte prefix) → parse; competitor signature changed → new header; then rebuild rows.</summary>
    private void OnSessionInfo(CaptureRecord rec, List<TimingEvent> output)
    {
        // A payload no longer than the 4-byte prefix cannot hold YAML and is ignored, leaving the
        // previous info in place.
        if (rec.Payload.Length < 4)
            return;
        var yaml = Encoding.UTF8.GetString(rec.Payload.AsSpan()[4..]);
        info = SimSessionInfo.Parse(yaml);
        // Accumulate every driver seen per car (first wins) so the mapping never disappears.
        foreach (var drv in info.Drivers.Where(d => d.IsCompetitor))
        {
            if (!driversByCar.TryGetValue(drv.CarIdx, out var map))
                driversByCar[drv.CarIdx] = map = [];
            // Drivers without a UserId are keyed by name; the same rule is used in DriverId and
            // BuildCompetitor, so all three lookups agree.
            var userKey = drv.UserId.Length > 0 ? drv.UserId : drv.UserName;
            // A known driver keeps his roster position and only his name is refreshed, so his
            // DriverId stays stable; unknown drivers are appended.
            var i = map.FindIndex(x => x.UserId == userKey);
            if (i < 0)
                map.Add((userKey, drv.UserName));
            else if (map[i].UserName != drv.UserName)
                map[i] = (userKey, drv.UserName);
        }

        if (cur is not null)
        {
            // The session definition, including its results, is refreshed from the new YAML; if
            // the session number is no longer listed, the old definition stays.
            cur.Def = info.Session(cur.Num) ?? cur.Def;
            // A changed signature means a competitor, car, team, name or roster size changed, so a
            // Meeting header is re-sent before any rows.
            var sig = ClassificationSignature();
            if (sig != classificationSig)
            {
                classificationSig = sig;
                output.Add(Stamp(BuildHeader(HeaderKind.Meeting), cur.LastTod));
            }
            // RebuildResults runs first because it marks cars in JoinDecided, and RebuildCurrent
            // only handles cars marked there.
            RebuildResults(output);
            RebuildCurrent(output);
        }
    }

    /// <summary>First sight of a car in the session results: seed lap count and fastest lap from the YAML
    /// if the telemetry path has not advanced the car yet.</summary>
    private void RebuildResults(List<TimingEvent> output)
    {
        // Called only with an open session. JoinDecided makes each car's YAML result count exactly
        // once per session, at its first sighting.
        var r = cur!;
        var rows = new List<ClassificationRow>();
        foreach (var res in r.Def.Results)
        {
            var d = Competitors().FirstOrDefault(x => x.CarIdx == res.CarIdx);
            if (d is null || r.JoinDecided.Contains(res.CarIdx))
                continue;
            r.JoinDecided.Add(res.CarIdx);
            if (!cars.TryGetValue(d.CarIdx, out var c))
                cars[d.CarIdx] = c = new CarTimingState(d.CarIdx);
            // A result with no completed laps, or a car that telemetry has already counted, pended
            // or timed, is left to the telemetry path.
            if (res.LapsComplete <= 0 || c.Count > 0 || c.LapsDone > 0 || c.Pending is not null || c.LastLineTod.HasValue)
                continue;
            c.DriverId = DriverId(d);
            // Race results count completed laps; outside a race the car is already on the next lap.
            var pre = r.IsRace ? res.LapsComplete : res.LapsComplete + 1;
            c.Count = r.IsRace ? 0 : pre;
            c.LapsDone = pre;
            c.IrLapsSeen = res.LapsComplete;
            if (res.FastestTime > 0)
            {
                c.Best = Round4(res.FastestTime);
                // The fastest lap number is kept between 1 and the last completed lap; with pre 4,
                // a reported fastest lap 7 becomes 3.
                c.BestLap = Math.Clamp(res.FastestLap, 1, Math.Max(1, pre - 1));
            }

            rows.Add(new ClassificationRow
            {
                CompId = c.CompId, DriverId = c.DriverId, LastLap = pre,
                LastTime = res.LastTime > 0 ? Round4(res.LastTime) : 0d,
                FastLap = c.BestLap > 0 ? c.BestLap : null,
                FastTime = c.Best > 0 ? c.Best : null,
            });
        }
        if (rows.Count > 0)
        {
            output.Add(Stamp(new ClassificationUpdated { Full = false, Rows = rows }, r.LastTod));
            // The session best becomes the smallest known best across all cars, or 0 when no car
            // has one yet.
            r.SessionBest = cars.Values.Where(c => c.Best > 0).Select(c => c.Best).DefaultIfEmpty().Min();
        }
    }

    /// <summary>Cars out of the world whose YAML lap count advanced: take over the new laps and fastest time.</summary>
    private void RebuildCurrent(List<TimingEvent> output)
    {
        var r = cur!;
        var rows = new List<ClassificationRow>();
        foreach (var res in r.Def.Results)
        {
            // Only cars that are out of the world, already seeded, not waiting on a pending lap
            // and whose YAML lap count moved past what was last seen take laps from the YAML.
            if (!cars.TryGetValue(res.CarIdx, out var c) || c.InWorld || res.LapsComplete <= c.IrLapsSeen ||
                !r.JoinDecided.Contains(res.CarIdx) || c.Pending is not null)
                continue;
            var d = Competitors().FirstOrDefault(x => x.CarIdx == res.CarIdx);
            if (d is null)
                continue;
            // The YAML advance is added to the telemetry count; with LapsDone 10, IrLapsSeen 8 and
            // LapsComplete 11, the total becomes 11.
            var total = c.LapsDone + (res.LapsComplete - c.IrLapsSeen);
            c.IrLapsSeen = res.LapsComplete;
            c.LapsDone = total;
            // In a race Count stays untouched because race lap numbers come from the lap counter,
            // not from Count.
            if (!r.IsRace)
                c.Count = total;
            c.DriverId = DriverId(d);
            if (res.FastestTime > 0)
            {
                // The YAML best replaces the stored one only when no best exists yet or it is
                // faster by more than half the 4-decimal rounding step.
                if (c.Best == 0 || res.FastestTime < c.Best - 5e-05)
                {
                    c.Best = Round4(res.FastestTime);
                    // Fastest equals last → the lap just completed; otherwise an earlier one.
                    c.BestLap = Math.Abs(res.LastTime - res.FastestTime) < 5e-05 ? total : Math.Max(1, total - 1);
                }
            }
            rows.Add(new ClassificationRow
            {
                CompId = c.CompId, DriverId = c.DriverId, LastLap = total,
                LastTime = res.LastTime > 0 ? Round4(res.LastTime) : 0d,
                LastSec1Time = 0d, LastSec2Time = 0d, LastSec3Time = 0d,
                FastLap = c.BestLap > 0 ? c.BestLap : null, FastTime = c.Best > 0 ? c.Best : null,
                RaceTime = r.IsRace && r.GreenTod is { } gt && r.LastTod > gt ? Round4(r.LastTod - gt) : null,
            });
        }
        if (rows.Count > 0)
            output.Add(Stamp(new ClassificationUpdated { Full = false, Rows = rows }, r.LastTod));
    }

    /// <summary>Telemetry frame: session switch detection, session tod (with rewind clamp), then the per-car pass.</summary>
    private void OnTelemetry(CaptureRecord rec, List<TimingEvent> output)
    {
        // Telemetry needs a header for the layout and SessionInfo for the drivers; the first 4
        // payload bytes are skipped before variables are read.
        if (tele is null || layout is null || info is null || rec.Payload.Length < 4)
            return;
        ReadOnlySpan<byte> p = rec.Payload.AsSpan(4);
        // Without a finite session time the frame has no position in time, so it is dropped before
        // it can touch any session state.
        if (layout.Read(p, tele.SessionTimeVar, 0) is not { } sessionTime || !double.IsFinite(sessionTime))
            return;
        var num = (int)layout.Read(p, tele.SessionNumVar, 0).GetValueOrDefault();
        var uid = (int)layout.Read(p, tele.SessionUniqueIdVar, 0).GetValueOrDefault();
        // A change of either the session number or the unique id closes the open session and opens
        // a new one before this frame is processed.
        if (cur is null || cur.Num != num || cur.Uid != uid)
            StartSession(rec, sessionTime, num, uid, output);
        var r = cur!;
        // tod is local seconds since the Unix epoch, built as the session base plus the session
        // time.
        var tod = Round4(r.Base + sessionTime);
        // With LastTod 1000.0 and a new tod of 998.5, the base grows by 1.5 and tod stays 1000.0;
        // a step back to 999.2 is within the second allowed and is kept.
        if (tod < r.LastTod - TodRewindS)
        {
            r.Base += r.LastTod - tod;
            tod = r.LastTod;
        }
        r.LastTod = tod;
        // The per-car pass gets the raw session time for pairing and deadlines, and tod for the
        // outbound stamps.
        Span(p, sessionTime, tod, output);
    }

    /// <summary>Closes the open session and opens a new one: key, tod base, loops, header and YAML-seeded rows.</summary>
    private void StartSession(CaptureRecord rec, double sessionTime, int num, int uid, List<TimingEvent> output)
    {
        // Flushing happens before cur is replaced, so laps left over from the old session go out
        // under the old session key.
        output.AddRange(EndConnection());
        var si = info!;
        // A session number missing from the YAML becomes an empty practice definition so that
        // headers and the clock still work.
        var def = si.Session(num) ?? new SimSessionDef { Num = num, Type = "Practice", Name = "SESSION" };
        var utcSeconds = (rec.Utc - DateTime.UnixEpoch).TotalSeconds;
        // The capture UTC moved by the layout's offset gives local seconds since the Unix epoch; a
        // missing offset counts as zero.
        var localSeconds = utcSeconds + (layout?.UtcOffsetMinutes).GetValueOrDefault() * 60d;
        var sub = si.SubSessionId;
        // A non-empty subsession id other than "0" keys the session as id-num. Otherwise the key
        // is T, the local header stamp, the session number and the unique id.
        var key = sub is { Length: > 0 } && sub != "0"
            ? sub + "-" + num.ToString(CultureInfo.InvariantCulture)
            : $"T{localSessionStamp}-{num.ToString(CultureInfo.InvariantCulture)}-{uid.ToString(CultureInfo.InvariantCulture)}";
        cur = new CompetitorState
        {
            Num = num, Uid = uid, Def = def, Code = key,
            Base = Math.Round(localSeconds - sessionTime, 3),
            Loops = VirtualLoops.Build(si.SectorStarts, si.TrackLengthKm),
            JoinedAt = sessionTime,
        };
        cur.LastTod = Round4(cur.Base + sessionTime);
        // Per-car timing never carries across sessions; cars are recreated as they are met in this
        // session.
        cars.Clear();
        // The signature is taken now so that the next SessionInfo re-sends the Meeting header only
        // if competitors actually changed.
        classificationSig = ClassificationSignature();
        // The Full header is stamped before any seeded rows so consumers know every competitor
        // before the rows arrive.
        output.Add(Stamp(BuildHeader(HeaderKind.Full), cur.LastTod));
        RebuildResults(output);
    }

    private string ClassificationSignature()
    {
        // The roster size is part of the signature, so a new driver joining a car also triggers a
        // new header.
        var sb = new StringBuilder();
        foreach (var d in Competitors())
            sb.Append(d.CarIdx).Append('|').Append(d.CarNumber).Append('|').Append(d.CarClassId).Append('|')
              .Append(d.CarScreenName).Append('|').Append(d.TeamName).Append('|').Append(d.UserName).Append('|')
              .Append(driversByCar.TryGetValue(d.CarIdx, out var map) ? map.Count : 0).Append(';');
        return sb.ToString();
    }

    /// <summary>
    /// Non-competitor entries are filtered out, and CarIdx ordering keeps the header, signature and
    /// row order stable from frame to frame.
    /// </summary>
    private IEnumerable<SimDriver> Competitors() =>
        (info?.Drivers ?? Array.Empty<SimDriver>()).Where(d => d.IsCompetitor).OrderBy(d => d.CarIdx);

    private SessionHeader BuildHeader(HeaderKind kind)
    {
        var si = info!;
        var r = cur!;
        var offset = (layout?.UtcOffsetMinutes).GetValueOrDefault();
        // Base plus JoinedAt is the local time of the first frame of the session, read as Unix
        // seconds to give the meeting date.
        var date = DateTime.UnixEpoch.AddSeconds(r.Base + r.JoinedAt);
        // Class ids are published only when more than one class is present; otherwise classes and
        // competitor classes are left empty.
        var multiClass = Competitors().Select(d => d.CarClassId).Distinct().Count() > 1;
        var classes = Competitors().GroupBy(d => d.CarClassId)
            .Select(g => new ClassInfo { Id = g.Key, Description = g.First().CarClassShortName })
            .OrderBy(c => c.Id, StringComparer.Ordinal)
            .ToList();
        // When every car shares one model, its name leads the event description and names the
        // category.
        var vehicles = Competitors().Select(d => d.CarScreenName).Where(n => n.Length > 0).Distinct().ToList();
        var sessionName = TitleCase(r.Def.Name.Length > 0 ? r.Def.Name : r.Def.Type);
        return new SessionHeader
        {
            Kind = kind,
            Meeting = new MeetingInfo
            {
                Description = si.EventType.Length > 0 ? "iRacing " + si.EventType : Series,
                Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                TimingBy = "Timing data from iRacing",
                GmtHours = offset / 60,
                GmtMinutes = Math.Abs(offset % 60),
            },
            Track = new TrackInfo
            {
                Code = "IR" + si.TrackId.ToString(CultureInfo.InvariantCulture),
                Name = si.TrackLabel,
                LengthKm = si.TrackLengthKm > 0 ? si.TrackLengthKm : null,
                PitSpeed = si.PitSpeedKph is { } kph ? Math.Round(kph).ToString(CultureInfo.InvariantCulture) : "",
                PosInt1 = r.Loops.Int1Id > 0 ? r.Loops.Int1Id : null,
                PosInt2 = r.Loops.Int2Id > 0 ? r.Loops.Int2Id : null,
                Loops = r.Loops.AsTrackLoops(),
            },
            Event = new EventInfo
            {
                Code = r.Code, ReportCode = r.Code, Series = Series,
                Description1 = (vehicles.Count == 1 ? vehicles[0] + " " : "") + sessionName,
                Description2 = si.TrackLabel,
                Type = r.Def.EngineType,
                ScheduledDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Laps = r.Def.Laps,
                Seconds = r.Def.Seconds is { } secs && secs < 604800d ? (int)Math.Round(secs) : null,
            },
            Categories =
            [
                new CategoryInfo
                {
                    Id = "IR", Code = "IR", Series = Series,
                    Description = vehicles.Count == 1 ? vehicles[0] : Series,
                    Classes = multiClass ? classes : [],
                },
            ],
            Competitors = [.. Competitors().Select(d => BuildCompetitor(d, multiClass))],
            Grid = [],
        };
    }

    private CompetitorInfo BuildCompetitor(SimDriver d, bool multiClass)
    {
        // A car without a roster entry gets a one-driver roster built from its current record.
        List<(string UserId, string UserName)> roster = driversByCar.TryGetValue(d.CarIdx, out var map) ? map : [(d.UserId, d.UserName)];
        var team = info!.TeamRacing ? d.TeamName : "";
        return new CompetitorInfo
        {
            CompId = (d.CarIdx + 1).ToString(CultureInfo.InvariantCulture),
            Number = d.CarNumber,
            Category = "IR",
            Class = multiClass ? d.CarClassId : "",
            Vehicle = d.CarScreenName,
            TeamName = team,
            Drivers =
            [
                .. roster.Select((x, i) => new DriverInfo
                {
                    Id = (i + 1).ToString(CultureInfo.InvariantCulture),
                    Name = SimNames.Long(x.UserName),
                    AbbrevName = SimNames.Short(x.UserName),
                    Active = x.UserId == (d.UserId.Length > 0 ? d.UserId : d.UserName),
                }),
            ],
        };
    }

    /// <summary>1-based index of the driver in the car's roster ("1" when unknown).</summary>
    private string DriverId(SimDriver d)
    {
        // Without a roster the car is reported as driver "1".
        if (!driversByCar.TryGetValue(d.CarIdx, out var map))
            return "1";
        var userKey = d.UserId.Length > 0 ? d.UserId : d.UserName;
        var i = map.FindIndex(x => x.UserId == userKey);
        // A driver missing from the roster also falls back to "1"; otherwise his position plus one
        // is used, so the second entry gives "2".
        return (i < 0 ? 1 : i + 1).ToString(CultureInfo.InvariantCulture);
    }

    private static string TitleCase(string s)
    {
        // Empty entries are removed by the split, so every word has a first character; "LONE
        // QUALIFY" becomes "Lone Qualify".
        var words = (s ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words.Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
    }

    /// <summary>Copies the event and stamps sequence, source, receive time, tod and session key.</summary>
    private T Stamp<T>(T ev, double? tod) where T : TimingEvent
    {
        // The empty with-expression clones the record through the base type and keeps its runtime
        // type, so the stamp fields are set on a copy.
        var e = (T)((TimingEvent)ev with { });
        // Pre-increment, so the first event of a decoder carries sequence 1.
        e.Seq = ++seq;
        e.Source = Source;
        e.ReceivedUtc = receivedUtc;
        e.Tod = tod;
        e.SessionKey = SessionKey;
        return e;
    }

    /// <summary>
    /// All times are rounded to 4 decimals with midpoints away from zero, which the 5e-05
    /// tolerances elsewhere are sized to match.
    /// </summary>
    internal static double Round4(double value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>Per-frame pass over all competitors: world state, loop crossings, pit edges, lap counting,
    /// pending-lap resolution and race-control messages; then session flags, clock and classification.</summary>
    private void Span(ReadOnlySpan<byte> p, double sessionTime, double tod, List<TimingEvent> output)
    {
        var r = cur!;
        var tl = layout!;
        var v = tele!;
        // Loop crossings of all cars are gathered and sent as one event per frame.
        var loopRows = new List<LoopCrossingRow>();
        foreach (var drv in Competitors())
        {
            var idx = drv.CarIdx;
            if (!cars.TryGetValue(idx, out var c))
                cars[idx] = c = new CarTimingState(idx);
            c.DriverId = DriverId(drv);

            // A missing value defaults to -1, which counts as not in the world.
            var pct = tl.Read(p, v.CarLapDistPctVar, idx).GetValueOrDefault(-1d);
            var lc = (int)tl.Read(p, v.CarLapCompletedVar, idx).GetValueOrDefault(-1d);
            var onPit = tl.Read(p, v.CarOnPitRoadVar, idx).GetValueOrDefault() != 0d;
            var lapHost = tl.Read(p, v.CarLastLapTimeVar, idx).GetValueOrDefault(-1d); // -1 = none yet
            var carFlags = (uint)tl.Read(p, v.CarSessionFlagsVar, idx).GetValueOrDefault();

            if (pct < 0)
            {
                // Only the transition out of the world acts; a car that stays absent changes
                // nothing here.
                if (c.InWorld)
                {
                    // Leaving the world off pit road counts as a pit entry.
                    c.InWorld = false;
                    c.LastBoundary = -1;
                    c.LineContinuous = false;
                    // A car that vanishes while not on pit road gets a pit entry edge, with its
                    // passing and pit-lane row.
                    if (!c.OnPit)
                        ApplyPitBit(c, true, tod, output);
                }
            }
            else
            {
                // The first frame in the world only sets the baseline, so a car that has just
                // appeared cannot produce a crossing.
                if (!c.InWorld)
                    EnterWorld(c, pct, sessionTime);
                else
                    DetectCrossings(c, pct, sessionTime, loopRows, output);
                ApplyPitBit(c, onPit, tod, output);
            }
            // A car outside the world loses its counter baseline, so the first counter value after
            // re-entry is not taken as an advance.
            if (c.InWorld) TrackLapCount(c, lc, sessionTime);
            else c.LastLc = int.MinValue;
            // LastOfficial is updated after Resolve has copied the previous value into the new
            // pending lap, so Correct can spot the change the official time makes.
            c.LastOfficial = lapHost;
            // Pit edges and crossings run before lap counting, and lap counting before Correct, so
            // a crossing and a counter advance in the same frame are paired at once.
            Correct(c, sessionTime, lapHost, output);
            RaceControl(c, drv, carFlags, tod, output);
        }

        if (loopRows.Count > 0)
        {
            output.Add(Stamp(new LoopCrossingsUpdated { Full = false, Rows = loopRows }, tod));
        }
        SessionFlagEdges(p, sessionTime, tod, output);
        // Classification refresh at most once per session second (immediately after a time rewind).
        if (sessionTime - r.LastClassificationT >= 1d || sessionTime < r.LastClassificationT)
        {
            r.LastClassificationT = sessionTime;
            ClassificationOnChange(p, tod, output);
        }
    }

    private static void EnterWorld(CarTimingState c, double pct, double t)
    {
        // Setting the previous fraction and time here gives DetectCrossings its starting point on
        // the next frame.
        c.InWorld = true;
        c.PrevPct = pct;
        c.PrevT = t;
        c.LastBoundary = -1;
        c.LineContinuous = false;
    }

    /// <summary>Finds the virtual loops crossed between the previous and this frame's lap fraction and emits them
    /// in travel order with interpolated crossing times. Implausible advances break continuity.</summary>
    private void DetectCrossings(CarTimingState c, double pct, double t,
        List<LoopCrossingRow> loopRows, List<TimingEvent> output)
    {
        // Frames with the same session time are skipped and keep the old baseline.
        var delta = t - c.PrevT;
        if (delta <= 0)
        {
            if (delta < 0)
            {
                // Time rewind: adopt as new base and break continuity.
                c.PrevT = t;
                c.PrevPct = pct;
                c.LastBoundary = -1;
                c.LineContinuous = false;
            }
            return;
        }
        var startPct = c.PrevPct;
        var deltaPct = pct - startPct;
        // A drop of more than half a lap is taken as a wrap past the line; going from 0.98 to 0.02
        // gives +0.04.
        if (deltaPct < -0.5)
            deltaPct += 1.0;
        c.PrevPct = pct;
        var statePrevT = c.PrevT;
        c.PrevT = t;

        // An advance too large for the elapsed time, or a backward step beyond 0.05 of a lap,
        // breaks continuity so no segment or lap time spans the jump.
        if (deltaPct > PctDeltaMaxFrac * delta + 0.01 || deltaPct < -0.05)
        {
            c.LastBoundary = -1;
            c.LineContinuous = false;
            return;
        }

        // A small backward step or no movement updates the baseline but crosses nothing.
        if (deltaPct <= 0)
            return;

        // After a wrap the end fraction goes past 1.0, so each loop is also tested one lap later
        // at its fraction plus 1.
        var endPct = startPct + deltaPct;
        var crossings = new List<(double Pct, int Id)>();
        foreach (var lp in cur!.Loops.Loops)
        {
            if (lp.Pct > startPct && lp.Pct <= endPct) { crossings.Add((lp.Pct, lp.Id)); }
            else if (lp.Pct + 1.0 > startPct && lp.Pct + 1.0 <= endPct) { crossings.Add((lp.Pct + 1.0, lp.Id)); }
        }
        // The start/finish line is loop id 0 at fraction 1.0.
        if (endPct >= 1.0 && startPct < 1.0) // forward wrap across the start/finish line
            crossings.Add((1.0, 0));
        // Sorting puts the crossings in travel order, so loops before the line are handled before
        // the line resolves the lap.
        crossings.Sort((a, b) => a.Pct.CompareTo(b.Pct));
        foreach (var (pNext, lpId) in crossings)
        {
            // Linear interpolation: prev time 100.0, now 100.5, start 0.98, advance 0.04, line at
            // 1.0 gives 100 + 0.02/0.04*0.5 = 100.25.
            var crossT = statePrevT + (pNext - startPct) / deltaPct * delta;
            EmitLineCrossing(c, lpId, Round4(cur.Base + crossT), crossT, loopRows, output);
        }
    }

    /// <summary>One detected loop crossing: loop row with segment time, intermediate marks, and lap resolution at the line.</summary>
    private void EmitLineCrossing(CarTimingState c, int loopId, double tod, double crossT,
        List<LoopCrossingRow> loopRows, List<TimingEvent> output)
    {
        var r = cur!;
        var loops = r.Loops.Loops;
        var n = loops.Count;
        // The loop before the line is the last loop, n; before loop k comes k-1, which is the line
        // for k = 1.
        var prevId = loopId == 0 ? n : loopId - 1;
        // A segment time is given only when the car's last boundary was exactly the preceding
        // loop; after a gap or a skipped loop it is 0.
        var dt = c.LastBoundary == prevId && c.LastBoundaryTod > 0d && tod > c.LastBoundaryTod
            ? Round4(tod - c.LastBoundaryTod)
            : 0d;
        // The line uses cell 0 and loop k uses cell 3+k, so the 4+n cells cover loops 1 to n.
        var pos = loopId == 0 ? 0 : 3 + loopId;
        var cells = new double?[4 + n];
        cells[pos] = tod;
        var segs = new SegmentCrossing[n + 1];
        // The segment ending at loop k sits at index k-1; the one ending at the line sits at index
        // n.
        segs[loopId == 0 ? n : loopId - 1] = new SegmentCrossing { Time = dt };
        loopRows.Add(new LoopCrossingRow
        {
            CompId = c.CompId, Pos = pos,
            PassType = loopId == 0 ? "1" : loops[loopId - 1].PassType,
            Tods = cells, Segments = segs,
        });
        c.LastBoundary = loopId; c.LastBoundaryTod = tod;
        // Intermediate loop times are kept for the sector split done when the next line crossing
        // resolves the lap.
        if (loopId == r.Loops.Int1Id)
            c.Int1Tod = tod;
        else if (loopId == r.Loops.Int2Id)
            c.Int2Tod = tod;
        if (loopId == 0)
            Resolve(c, tod, crossT, output);
    }

    /// <summary>Line crossing: own lap and sector times, flush of an older pending lap, then park the new pending lap
    /// until the lap counter or the official time arrives.</summary>
    private void Resolve(CarTimingState c, double crossTod, double crossClock, List<TimingEvent> output)
    {
        var r = cur!;
        double ownTime = 0, sec1 = 0, sec2 = 0, sec3 = 0;
        // The own lap time exists only if the car has passed the line before without a break in
        // continuity.
        if (c.LineContinuous && c.LastLineTod is { } prev && crossTod > prev)
        {
            ownTime = Round4(crossTod - prev);
            // Sectors are set only when both intermediates were passed in order after the previous
            // line; otherwise they stay 0.
            if (c.Int1Tod is { } i1 && i1 > prev)
            {
                sec1 = Round4(i1 - prev);
                if (c.Int2Tod is { } i2 && i2 > i1)
                {
                    sec2 = Round4(i2 - i1);
                    sec3 = Round4(crossTod - i2);
                }
            }
        }

        // A pending lap still open at the next crossing is flushed first, counted or not in a race
        // and always outside one, so it is never lost silently.
        if (c.Pending is { } orphan)
        {
            c.Pending = null;
            if (orphan.Counted || !r.IsRace)
                Emit(c, orphan, orphan.OwnTime, output);
        }

        var pend = new LapSplitState
        {
            CrossTod = crossTod, CrossT = crossClock,
            OwnTime = ownTime, S1 = sec1, S2 = sec2, S3 = sec3,
            InPitLane = c.OnPit,
            OfficialBefore = c.LastOfficial, Deadline = crossClock + LapCountWaitS,
        };
        // Outside a race, laps are numbered by the decoder's own count at each line crossing.
        if (!r.IsRace)
        {
            c.Count++;
            pend.LapNo = c.Count;
        }
        else
            r.RaceCrossings.Add((c.LoneLcT is { } l0 && crossClock - l0 <= LapCountWaitS ? c.LoneLc : Math.Max(c.LastLc, 0) + 1, crossTod));

        // Lap counter already advanced shortly before the crossing: count immediately and wait for the official time.
        if (c.LoneLcT is { } lt && crossClock - lt <= LapCountWaitS)
        {
            pend.Counted = true;
            pend.Deadline = crossClock + OfficialWaitS;
            if (r.IsRace)
                pend.LapNo = c.LoneLc;
            c.LoneLcT = null;
        }
        c.Pending = pend;

        // This crossing becomes the start of the next lap, with continuity restored and the
        // intermediates cleared.
        c.LastLineTod = crossTod;
        c.LineContinuous = true;
        c.Int1Tod = c.Int2Tod = null;
    }

    /// <summary>Lap counter advance: confirms a recent pending crossing, otherwise is remembered as a lone advance.</summary>
    private void TrackLapCount(CarTimingState c, int lc, double t)
    {
        // An advance needs a known previous value and a positive counter; the first reading after
        // entering the world only sets the baseline.
        if (c.LastLc != int.MinValue && lc > c.LastLc && lc > 0)
        {
            // A crossing up to 1.5 s earlier is confirmed and given OfficialWaitS from the
            // crossing to receive the official time.
            if (c.Pending is { } p && !p.Counted && t - p.CrossT <= 1.5)
            {
                p.Counted = true;
                p.Deadline = p.CrossT + OfficialWaitS;
                if (cur!.IsRace)
                    p.LapNo = lc;
            }
            else
            {
                // Without a recent crossing, the advance is kept so that a crossing within
                // LapCountWaitS can use it.
                c.LoneLcT = t;
                c.LoneLc = lc;
            }
        }
        c.LastLc = lc;
    }

    /// <summary>Pending lap: emit with the official time once it changes, or with the own time at the deadline.</summary>
    private void Correct(CarTimingState c, double t, double official, List<TimingEvent> output)
    {
        if (c.Pending is not { } p)
            return;
        // Any change of the official value after the crossing counts as the new lap's time; a
        // non-positive value falls back to the own time.
        if (p.Counted && official != p.OfficialBefore)
        {
            c.Pending = null;
            Emit(c, p, official > 0 ? Round4(official) : p.OwnTime, output);
            return;
        }
        // The deadline has passed, or time went back before the crossing. Counted laps and
        // non-race laps go out with the own time; uncounted race laps are dropped.
        if (t >= p.Deadline || t < p.CrossT)
        {
            c.Pending = null;
            if (p.Counted || !cur!.IsRace)
                Emit(c, p, p.OwnTime, output);
        }
    }

    /// <summary>Reports a completed lap: classification row (with race gaps) and, on a new session best, the fastest lap.</summary>
    private void Emit(CarTimingState c, LapSplitState p, double lapTime, List<TimingEvent> output)
    {
        var r = cur!;
        // Laps without a number, or not beyond the laps already reported, are ignored, so a lap is
        // never reported twice.
        if (p.LapNo is not { } lap || lap <= c.LapsDone)
            return;
        var s1 = p.S1;
        var s2 = p.S2;
        var s3 = p.S3;
        // Official time differs from the own time: the last sector takes the difference.
        if (lapTime > 0 && s1 > 0 && s2 > 0 && Math.Abs(lapTime - p.OwnTime) > 0.0005)
        {
            s3 = Round4(lapTime - s1 - s2);
            if (s3 <= 0)
            {
                s1 = 0;
                s2 = 0;
                s3 = 0;
            }
        }
        c.LapsDone = lap;
        if (p.Counted)
            c.IrLapsSeen = Math.Max(c.IrLapsSeen, c.LastLc);
        // Laps started on pit road or without a time never become a personal best.
        var personalBest = lapTime > 0 && !p.InPitLane && (c.Best == 0 || lapTime < c.Best);
        if (personalBest)
        {
            c.Best = lapTime;
            c.BestLap = lap;
        }
        var row = new ClassificationRow
        {
            CompId = c.CompId, DriverId = c.DriverId, LastLap = lap,
            LastTime = lapTime > 0 ? lapTime : 0d,
            LastTod = p.CrossTod,
            LastSec1Time = s1, LastSec2Time = s2, LastSec3Time = s3,
            FastLap = c.BestLap > 0 ? c.BestLap : null,
            FastTime = c.Best > 0 ? c.Best : null,
            RaceTime = r.IsRace && r.GreenTod is { } gt && p.CrossTod > gt ? Round4(p.CrossTod - gt) : null,
            PitStops = c.PitStops,
        };
        if (r.IsRace)
        {
            // Race gaps come from the crossings recorded up to this one.
            var (gapLead, lapsLead, gapNext, lapsNext) = RaceGaps(lap, p.CrossTod);
            row = row with { GapLeadTime = gapLead, GapLeadLaps = lapsLead, GapNextTime = gapNext, GapNextLaps = lapsNext };
        }
        output.Add(Stamp(new ClassificationUpdated { Full = false, Rows = [row] }, p.CrossTod));
        // Only a personal best can become the session best, which then also sends the fastest-lap
        // event.
        if (personalBest && (r.SessionBest == 0 || lapTime < r.SessionBest))
        {
            r.SessionBest = lapTime;
            output.Add(Stamp(new FastestUpdated { Full = false, LapCompId = c.CompId, LapDriverId = c.DriverId, LapTime = lapTime }, p.CrossTod));
        }
    }

    /// <summary>Gaps to the leader and to the car ahead from the recorded race line crossings.</summary>
    private (double? LeadTime, int? LeadLaps, double? NextTime, int? NextLaps) RaceGaps(int lap, double tod)
    {
        var maxLap = 0;
        double? firstOnLap = null;
        double? prevOnLap = null;
        foreach (var (lapNo, crossTod) in cur!.RaceCrossings)
        {
            // Crossings after this one, beyond the 5e-05 tolerance, are not yet known at this
            // point and are skipped.
            if (crossTod > tod + 5e-05)
                continue;
            maxLap = Math.Max(maxLap, lapNo);
            if (lapNo == lap)
            {
                // The first recorded crossing on the same lap is the leader's; the last one before
                // this car is the car ahead.
                firstOnLap ??= crossTod;
                if (crossTod < tod - 5e-05)
                    prevOnLap = crossTod;
            }
        }
        double? nextTime = prevOnLap is { } pv ? Round4(tod - pv) : null;
        // A crossing on a higher lap means the car is lapped: the lead gap is given in laps, and
        // the gap to the next car is one lap only when no car crossed this lap before it.
        if (maxLap > lap)
        {
            // Lapped example: a car on lap 5 while lap 7 has been logged gets LeadLaps 2.
            int? nextLaps = prevOnLap.HasValue ? null : 1;
            return (null, maxLap - lap, nextTime, nextLaps);
        }
        // No earlier car on this lap means this car leads, so both gaps are zero.
        if (firstOnLap is not { } first || first >= tod - 5e-05)
            return (0d, null, 0d, null);
        // Example: lap 5 crossings at 1000.0 and 1001.5, this car at 1003.0, give a lead gap of
        // 3.0 and a gap to the car ahead of 1.5.
        return (Round4(tod - first), null, nextTime, null);
    }

    /// <summary>Pit road entry/exit edges: passing plus pit-lane classification update.</summary>
    private void ApplyPitBit(CarTimingState c, bool onPit, double tod, List<TimingEvent> output)
    {
        // Only edges act: entry counts a pit stop and records its tod; exit reports the time spent
        // in the pit lane.
        if (onPit && !c.OnPit)
        {
            c.OnPit = true;
            c.PitInTod = tod;
            c.PitStops++;
            // Pit entry goes out as passing type "3" and pit exit as "4".
            output.Add(Stamp(new Passing { Id = c.CompId, PassType = "3", Time = tod, Active = "A", Transmitter = "", Sector = "" }, tod));
            output.Add(Stamp(new ClassificationUpdated { Rows = new[] { new ClassificationRow { CompId = c.CompId, DriverId = c.DriverId, PitLaneFlag = "P", PitLaneIn = tod, PitStops = c.PitStops } } }, tod));
        }
        else if (!onPit && c.OnPit)
        {
            c.OnPit = false;
            // The pit-lane time is left out if the entry tod is unknown or not before the exit.
            double? pit = c.PitInTod is { } t0 && tod > t0 ? Round4(tod - t0) : null;
            c.PitInTod = null;
            output.Add(Stamp(new Passing { Id = c.CompId, PassType = "4", Time = tod, Active = "A", Transmitter = "", Sector = "" }, tod));
            output.Add(Stamp(new ClassificationUpdated { Rows = new[] { new ClassificationRow { CompId = c.CompId, DriverId = c.DriverId, PitLaneFlag = "", PitLaneTime = pit, PitStops = c.PitStops } } }, tod));
        }
    }

    /// <summary>Session status/flag changes (first green sets the green tod) and the once-per-second clock.</summary>
    private void SessionFlagEdges(ReadOnlySpan<byte> p, double sessionTime, double tod, List<TimingEvent> output)
    {
        var r = cur!;
        var tl = layout!;
        var v = tele!;
        var state = (int)tl.Read(p, v.SessionStateVar, 0).GetValueOrDefault();
        var flags = (uint)tl.Read(p, v.SessionFlagsVar, 0).GetValueOrDefault();
        // The session state and flag bits are turned into the status and sub-status pair that is
        // compared each frame.
        var (status, sub) = SimFlags.Status(state, flags);
        if (status != r.Status || sub != r.Sub)
        {
            double? flagTime = tod;
            // The first green fixes GreenTod, which race times, elapsed clock time and seeded rows
            // all measure from.
            if (status == "Green" && r.GreenTod is null)
            {
                // Non-race session already green when first seen: the green dates from the session start.
                if (!r.IsRace && r.Status is "" or "WaitStart")
                    flagTime = Round4(r.Base);
                r.GreenTod = flagTime;
            }
            r.Status = status;
            r.Sub = sub;
            output.Add(Stamp(new FlagChanged { Origin = FlagOrigin.Session, Status = status, SubStatus = sub, Time = flagTime, EventCode = r.Code }, tod));
        }

        // The clock goes out once per whole session second, and again at once when time moves back
        // into an earlier second.
        var second = (long)Math.Floor(sessionTime);
        if (second != r.LastClockSecond)
        {
            r.LastClockSecond = second;
            var def = r.Def;
            var timed = def.Seconds is { } secs && secs < 604800d;
            // Races with a lap limit and untimed sessions with one count laps; other timed
            // sessions count time; anything else is Blank.
            var clockType = def.Laps.HasValue && (r.IsRace || !timed) ? "Laps" : timed ? "Time" : "Blank";
            int? count = clockType switch
            {
                "Time" => (int)Math.Ceiling(Math.Max(0d, tl.Read(p, v.SessionTimeRemainVar, 0).GetValueOrDefault())),
                "Laps" => tl.Read(p, v.SessionLapsRemainExVar, 0) is { } left && left >= 0d && left < 32767d ? (int)left : null,
                _ => null,
            };
            // Elapsed counts whole seconds since green and is 0 before green.
            var elapsed = r.GreenTod is { } green && tod > green ? (int)Math.Floor(tod - green) : 0;
            output.Add(Stamp(new ClockUpdated { ClockType = clockType, Count = count, Elapsed = elapsed, Status = status, SubStatus = sub }, tod));
        }
    }

    /// <summary>Race-control message for every car flag bit raised since the last frame.</summary>
    private void RaceControl(CarTimingState c, SimDriver d, uint carFlags, double tod, List<TimingEvent> output)
    {
        // Only bits that were off last frame raise messages; with 0101 before and 0110 now, just
        // 0010 is reported.
        var raised = carFlags & ~c.CarFlags;
        c.CarFlags = carFlags;
        foreach (var (bit, text) in SimFlags.CarMessages)
        {
            if ((raised & bit) != 0u)
                output.Add(Stamp(new RaceControlMessage { Text = FormatCarMessage(d, text), CarNumbers = [d.CarNumber] }, tod));
        }
    }

    internal static string FormatCarMessage(SimDriver d, string text)
    {
        var name = SimNames.Long(d.UserName);
        // Without a usable name the message shows only the car number.
        if (name.Length <= 0)
            return "Car " + d.CarNumber + " " + text;
        return $"Car {d.CarNumber} ({name}) {text}";
    }

    /// <summary>Position, tyre, DNF state and practice gaps per car; a row goes out only when its signature changed.</summary>
    private void ClassificationOnChange(ReadOnlySpan<byte> p, double tod, List<TimingEvent> output)
    {
        var r = cur!;
        var tl = layout!;
        var v = tele!;
        var results = r.Def.Results.ToDictionary(x => x.CarIdx);
        // Practice ranking sorts by best time, and ties go to the car that set it on an earlier
        // lap.
        var ranked = cars.Values.Where(x => x.Best > 0).OrderBy(x => x.Best).ThenBy(x => x.BestLap).ToList();
        var rows = new List<ClassificationRow>();
        foreach (var d in Competitors())
        {
            if (!cars.TryGetValue(d.CarIdx, out var c))
                cars[d.CarIdx] = c = new CarTimingState(d.CarIdx);
            // A position of zero or less counts as unknown and is sent as null.
            var pos = (int)tl.Read(p, v.CarPositionVar, d.CarIdx).GetValueOrDefault();
            var compound = (int)tl.Read(p, v.CarTireCompoundVar, d.CarIdx).GetValueOrDefault(-1d);
            var tyre = info!.Tyres.TryGetValue(compound, out var tyreName) && tyreName.Length > 0 ? tyreName : null;
            // DNF applies only in a race, to a car out of the world whose YAML result has a
            // non-zero out reason.
            var posStatus = r.IsRace && results.TryGetValue(d.CarIdx, out var res) && res.ReasonOutId != 0 && !c.InWorld ? "DNF" : null;
            double? gapLead = null;
            double? gapNext = null;
            // Practice gaps: with bests 80.0, 80.5 and 81.2, the third car gets 1.2 to the leader
            // and 0.7 to the car ahead; the leader gets zero for both.
            if (!r.IsRace && c.Best > 0)
            {
                var rank = ranked.IndexOf(c);
                gapLead = rank > 0 ? Round4(c.Best - ranked[0].Best) : 0d;
                gapNext = rank > 0 ? Round4(c.Best - ranked[rank - 1].Best) : 0d;
            }
            // The row is sent only when this change key differs from the last one sent for the
            // car, which keeps each refresh small.
            var key = string.Join('|', pos, c.DriverId, tyre, posStatus, c.Best, gapLead, gapNext);
            if (key != c.SentKey)
            {
                c.SentKey = key;
                rows.Add(new ClassificationRow
                {
                    CompId = c.CompId, DriverId = c.DriverId,
                    Pos = posStatus != null || pos <= 0 ? null : pos,
                    LivePos = posStatus != null || pos <= 0 ? null : pos,
                    Line = pos <= 0 ? null : pos,
                    PosStatus = posStatus,
                    FastLap = c.BestLap > 0 ? c.BestLap : null,
                    FastTime = c.Best > 0 ? c.Best : null,
                    GapLeadTime = gapLead,
                    GapNextTime = gapNext,
                    Tyre = tyre,
                });
            }
        }
        if (rows.Count > 0)
            output.Add(Stamp(new ClassificationUpdated { Full = false, Rows = rows }, tod));
    }

    /// <summary>
    /// The connected driver is the competitor entry whose CarIdx matches the one SessionInfo names
    /// as the driver's car.
    /// </summary>
    private bool IsPlayer(SimDriver d) => d.CarIdx == info!.DriverCarIdx && d.IsCompetitor;

    /// <summary>
    /// Telemetry variable handles resolved once per layout by name, so each frame reads values
    /// without looking names up again.
    /// </summary>
    private sealed class TelemetryVars
    {
        public readonly IrsdkVar SessionTimeVar;
        public readonly IrsdkVar SessionNumVar;
        public readonly IrsdkVar SessionUniqueIdVar;
        public readonly IrsdkVar SessionStateVar;
        public readonly IrsdkVar SessionFlagsVar;
        public readonly IrsdkVar SessionTimeRemainVar;
        public readonly IrsdkVar SessionLapsRemainExVar;
        public readonly IrsdkVar CarLapDistPctVar;
        public readonly IrsdkVar CarLapCompletedVar;
        public readonly IrsdkVar CarOnPitRoadVar;
        public readonly IrsdkVar CarTrackSurfaceVar;
        public readonly IrsdkVar CarPositionVar;
        public readonly IrsdkVar CarLastLapTimeVar;
        public readonly IrsdkVar CarTireCompoundVar;
        public readonly IrsdkVar CarSessionFlagsVar;

        public TelemetryVars(TelemetryLayout layout)
        {
            SessionTimeVar = layout.Var("SessionTime");
            SessionNumVar = layout.Var("SessionNum");
            SessionUniqueIdVar = layout.Var("SessionUniqueID");
            SessionStateVar = layout.Var("SessionState");
            SessionFlagsVar = layout.Var("SessionFlags");
            SessionTimeRemainVar = layout.Var("SessionTimeRemain");
            SessionLapsRemainExVar = layout.Var("SessionLapsRemainEx");
            CarLapDistPctVar = layout.Var("CarIdxLapDistPct");
            CarLapCompletedVar = layout.Var("CarIdxLapCompleted");
            CarOnPitRoadVar = layout.Var("CarIdxOnPitRoad");
            CarTrackSurfaceVar = layout.Var("CarIdxTrackSurface");
            CarPositionVar = layout.Var("CarIdxPosition");
            CarLastLapTimeVar = layout.Var("CarIdxLastLapTime");
            CarTireCompoundVar = layout.Var("CarIdxTireCompound");
            CarSessionFlagsVar = layout.Var("CarIdxSessionFlags");
        }
    }
}
