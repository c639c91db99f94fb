using System.Globalization;
using System.Text.RegularExpressions;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>
    /// Re-finalizes the current session when the engine has advanced since the last
    /// final snapshot: the final is taken again, the session is recorded again as an
    /// own qualifying source, its history entry gets the end time and the finalize
    /// handlers receive the snapshot as it now stands.
    /// No-op (false) when nothing changed since the final snapshot.
    /// </summary>
    public bool RefinalizeIfChanged()
    {
        if (!ChangedSinceFinal)
            return false;

        // The snapshot is taken as the session now stands and stays held as the current final,
        // so data that arrives after this update can refinalize it again.
        var previous = finalSnapshot!;
        finalSnapshot = previous;
        finalEventKey = currentEventKey;
        // A car's final lap count can exceed the live count when the final snapshot held more
        // laps, so the larger value is kept and later finalizations do not report fewer laps.
        maxLapCount = Math.Max(maxLapCount, previous.Counters.Laps);
        LastFinalWasUpdate = true;
        // Re-recording replaces the earlier own qualifying entry with the same key, meeting
        // description and date, so a refinalized session never appears twice as a source.
        ApplyQualifyingSnapshot(previous);
        // Only the latest matching history entry is stamped; earlier runs of the same session keep
        // their own end time.
        var hi = sessionHistory.FindLastIndex(IsMatchingSession);
        if (hi >= 0) sessionHistory[hi] = sessionHistory[hi] with { Ended = ProvisionalUpdates };

        sessionFinalizedHandlers?.Invoke(previous);
        return true;
    }

    /// <summary>
    /// True while the newest final snapshot was produced by <see cref="RefinalizeIfChanged"/>.
    /// </summary>
    public bool LastFinalWasUpdate
    {
        get => lastFinalUpdate;
        private set => lastFinalUpdate = value;
    }

    private string BuildSnapshotText()
    {
        var b = new System.Text.StringBuilder(4096);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var c in cars.Where(c => c.InSession).OrderBy(c => c.Number, StringComparer.Ordinal))
        {
            var d = c.Detail;
            // Fields are joined with '|' and cars with ';' in ordinal number order, formatted with
            // the invariant culture, so two identical states always give identical text whatever
            // the machine locale.
            b.Append(inv, $"{c.Number}|{c.Pos}|{c.PosStatus}|{c.LastLapNo}|{d.FastTime}|{d.GapLeadTime}|{d.GapLeadLaps}|{d.PitStops}|{d.PointsMeeting}|");
            foreach (var l in c.Laps)
                b.Append(inv, $"{l.Lap}:{l.Time}{(l.TimingInvalid ? "x" : "")}{(l.DeletedByTiming ? "d" : "")},");
            b.Append(';');
        }
        // A null points list adds nothing, so the text then ends after the last car.
        foreach (var p in LivePoints ?? [])
            b.Append(inv, $"{p.Code}|{p.Name}|{p.Total}|{p.ThisRound}|{p.Penalty};");
        return b.ToString();
    }

    /// <summary>
    /// A header whose <c>Event.Code</c> or <c>Event.Series</c> differs from the current
    /// event finalizes the current session and resets all per-session state before the
    /// header is applied as if first seen.
    /// </summary>
    private bool ApplySessionHeader(SessionHeader hdr)
    {
        var code = hdr.Event?.Code ?? "";
        var series = hdr.Event?.Series ?? "";
        // The header is compared against the event already applied; any change of code or series
        // is treated as a new session even when the rest of the header matches.
        if (isActive && (code != EventCode || series != EventSeries))
        {
            // If the session was already finalized, TryFinalize fails and the engine instead
            // refinalizes when state changed after the final snapshot, so late data is not lost at
            // the session switch.
            if (!TryFinalize())
                RefinalizeIfChanged();
            // The reset runs after finalization so that the finalize handlers still see the old
            // session's state.
            ResetState();
        }
        if (!isActive)
        {
            ResetState();
            isActive = true;
        }
        eventInfo = hdr.Event ?? eventInfo;
        // Meeting and track replace the cached copy as a whole when present.
        if (hdr.Meeting is not null) meetingInfo = hdr.Meeting;
        if (hdr.Track is not null)
        {
            trackInfo = hdr.Track;
            // Loops are sorted by id so that a header listing the same loops in another order
            // keeps the live loop flags and counters.
            var newLoops = trackInfo.Loops.OrderBy(l => l.Id).ToList();
            var sameLoops = newLoops.Select(l => l.Id).SequenceEqual(trackLoops.Select(l => l.Id));
            trackLoops = newLoops;
            // The count includes one segment past the last loop, so three loops give four
            // segments; best-time arrays are sized from this count.
            loopCount = trackLoops.Count + 1;
            // Live flags and counters survive only when the loop ids are unchanged; any other loop
            // set restarts them at zero.
            if (!sameLoops || liveLoopFlags.Length != trackLoops.Count)
            {
                liveLoopFlags = new bool[trackLoops.Count];
                loopCounters = new int[trackLoops.Count];
            }

            // Pass type "1" always maps to loop 0, and a loop with its own pass type may overwrite
            // that entry.
            passTypeLoops = new() { ["1"] = 0 };
            foreach (var l in trackLoops)
                if (!string.IsNullOrEmpty(l.PassType)) passTypeLoops[l.PassType] = l.Id;
            // A missing or non-positive intermediate position falls back to the last segment, so
            // with three loops both indices default to 4.
            int1SegIndex = hdr.Track.PosInt1 is { } pi1 && pi1 > 0 ? pi1 : loopCount;
            int2SegIndex = hdr.Track.PosInt2 is { } pi2 && pi2 > 0 ? pi2 : loopCount;
            if (loopBest.Length != loopCount) loopBest = new double[loopCount];
            // Each car's micro-sector bests are sized like the global ones; a resize drops that
            // car's previous values.
            foreach (var c in cars) if (c.MicroBest.Length != loopCount) c.MicroBest = new double[loopCount];
            RebuildCompletedLoops();
        }
        categories = hdr.Categories.ToList();
        foreach (var cat in hdr.Categories)
            foreach (var cls in cat.Classes) classDescriptions[cls.Id] = cls.Description;
        if (hdr.Competitors is not null)
        {
            foreach (var c in hdr.Competitors)
            {
                if (!entriesByCompId.TryGetValue(c.CompId, out var st))
                {
                    st = new CompetitorState(c, loopCount);
                    entriesByCompId[c.CompId] = st;
                    cars.Add(st);
                }
                else
                {
                    // A competitor already known keeps each field whose incoming value is empty,
                    // so a partial header never blanks an entry.
                    st.Number = Or(c.Number, st.Number);
                    st.Class = Or(c.Class, st.Class);
                    st.Sponsor = Or(c.Sponsor, st.Sponsor);
                    st.Vehicle = Or(c.Vehicle, st.Vehicle);
                    st.Team = Or(c.TeamName, st.Team);
                    st.Transmitter = Or(c.Transmitter, st.Transmitter);
                }
                st.ClassName = classDescriptions.GetValueOrDefault(st.Class, "");
                st.Category = Or(c.Category, st.Category);
                st.Drivers = c.Drivers.Select(d => new DriverView
                {
                    Id = d.Id, Name = d.Name, Abbrev = d.AbbrevName, Code = d.Code, State = d.State
                }).ToList();
                // Entries are keyed by number after the merge, so a renumbered car is also
                // reachable by its new number while the old key stays.
                carsByNumber[st.Number] = st;
                if (!string.IsNullOrEmpty(st.Transmitter)) entriesByTransmitter[st.Transmitter] = st;
            }
        }
        if (hdr.Grid is not null)
        {
            foreach (var slot in hdr.Grid)
                if (!string.IsNullOrEmpty(slot.CompId) && slot.CompId != "0") gridLines[slot.CompId] = slot.Line;
        }

        LoadPointsBaseline(hdr);
        ApplyPoleSides(hdr);
        LoadTeamPoints(hdr);
        return true;
    }

    /// <summary>An empty incoming value keeps the current one.</summary>
    private static string Or(string? incoming, string current) => string.IsNullOrEmpty(incoming) ? current : incoming;

    /// <summary>
    /// A flag change logs a history row (Tod + elapsed since green) whenever the status
    /// or sub-status changes. The first Green before the race clock started falls back
    /// to the record's own time when its Tod lies more than five seconds later.
    /// </summary>
    private bool ApplyFlagChanged(FlagChanged f)
    {
        var status = f.Status == "End" ? "Ended" : f.Status;
        var sub = f.SubStatus;
        double tod = f.Tod ?? 0;
        // This correction applies only to the first Green before the race clock starts, and only
        // when the record carries its own positive time.
        if (status == "Green" && LiveUpdates == 0
            && flagEntries.All(x => x.Status != "Green")
            && f.Time is double tf && tf > 0 && tod - tf > 5)
            tod = tf;
        // Repeating the same status and sub-status adds no row, so the caution stamp counts real
        // changes only.
        if (status != RaceStatus || sub != flagSubStatus)
        {
            flagEntries.Add(new FlagEntry { Tod = tod, Status = status, Sub = sub, Elapsed = ElapsedSinceGreen(tod) });
            cautionStamp++;
            RaceStatus = status;
            flagSubStatus = sub;
            ApplyFlagTransition(status, sub, tod);
        }

        return true;
    }

    /// <summary>
    /// Safety-car / red period transitions: a new period starts only if the last one is
    /// closed or absent; a running safety-car period is not closed by a Yellow.
    /// </summary>
    private void ApplyFlagTransition(string status, string sub, double tod)
    {
        UpdatePaceState(status, tod);
        if (status == "Green" && LiveUpdates == 0)
            LiveUpdates = tod;

        if (status == "Yellow" && sub == "SafetyCar")
        {
            // A new safety-car period is opened only when none exists or the last one has a
            // positive end, so repeated safety-car flags extend the open period.
            if (safetyCarPeriods.Count == 0 || safetyCarPeriods[^1].End is > 0)
                safetyCarPeriods.Add(new FlagSpan { Start = tod, StartElapsed = ElapsedSinceGreen(tod) });
        }
        else if (safetyCarPeriods.Count > 0 && safetyCarPeriods[^1].End is null or 0d && status != "Yellow")
        {
            safetyCarPeriods[^1].End = tod;
            safetyCarPeriods[^1].EndElapsed = ElapsedSinceGreen(tod);
        }

        if (status == "Red")
        {
            if (redFlagPeriods.Count == 0 || redFlagPeriods[^1].End is > 0)
                redFlagPeriods.Add(new FlagSpan { Start = tod, StartElapsed = ElapsedSinceGreen(tod) });
        }
        else if (redFlagPeriods.Count > 0 && redFlagPeriods[^1].End is null or 0d)
        {
            redFlagPeriods[^1].End = tod;
            redFlagPeriods[^1].EndElapsed = ElapsedSinceGreen(tod);
        }

        // The first Checkered or Ended time becomes the provisional end; later ones do not move
        // it.
        if (status == "Checkered" && ProvisionalUpdates == 0)
            ProvisionalUpdates = tod;
        if (status == "Ended")
        {
            if (ProvisionalUpdates == 0)
                ProvisionalUpdates = tod;
            TryFinalize();
        }
    }

    private double ElapsedSinceGreen(double tod)
    {
        // Before the race clock has started, or with no time of day, the elapsed value is 0
        // instead of a negative or meaningless number.
        if (LiveUpdates == 0 || tod == 0)
            return 0;
        // Rounded to one decimal, for example 3725.46 minus 3600 gives 125.5.
        return TimingMath.RoundToDecimals(tod - LiveUpdates, 1);
    }

    private bool ApplyHeartbeat(Heartbeat h)
    {
        // The heartbeat status is used only until the first flag change is logged; after that flag
        // records alone set the status.
        if (!string.IsNullOrEmpty(h.Status) && h.Status != RaceStatus && flagEntries.Count == 0)
            RaceStatus = h.Status;
        return false;
    }

    private bool ApplyClock(ClockUpdated c)
    {
        clock = new ClockInfo
        {
            Type = c.ClockType, Count = c.Count ?? 0, Elapsed = c.Elapsed ?? 0,
            Status = c.Status, Sub = c.SubStatus
        };
        return true;
    }

    /// <summary>A zero or missing lap time never displaces a real one.</summary>
    private bool ApplyFastest(FastestUpdated f)
    {
        if (f.LapTime is { } t && t > 0) { lastFastest = f; return true; }
        return false;
    }

    /// <summary>
    /// A race-control message: empty texts and repeats of the last text are dropped.
    /// The cited cars are the record's own plus those mined from the text; each known
    /// car gets the text as a note on its last lap, or pending until its first lap.
    /// </summary>
    private bool ApplyRaceControlMessage(RaceControlMessage m)
    {
        var text = (m.Text ?? "").Trim();
        // A text equal to the last logged message is dropped even if its cited cars differ.
        if (text.Length == 0 || messageEntries is [.., { Text: var text0 }] && text0 == text) return false;
        var tod = m.Tod ?? 0;
        var cars = m.CarNumbers.Distinct().ToList();
        // Numbers from the text are appended after the record's own numbers, skipping ones already
        // present, so the order stays record first.
        cars.AddRange(ExtractCarNumbers(text).Where(n => !cars.Contains(n)));
        messageEntries.Add(new MessageEntry { Tod = tod, Elapsed = ElapsedSinceGreen(tod), Text = text, Cars = cars });
        foreach (var n in cars)
            if (carsByNumber.TryGetValue(n, out var mc))
            {
                var note = new LapNote { Kind = "rc", Text = text };
                // A note for a car without laps waits in its pending list until the first lap
                // exists.
                if (mc.Laps.Count > 0) mc.Laps[^1].Notes.Add(note);
                else mc.PendingRcNotes.Add(note);
            }

        return true;
    }

    /// <summary>
    /// Car numbers cited in a message text: a singular "Car" with one number, or a plural
    /// "Cars" with numbers joined by <c>&amp;</c>, <c>,</c>, <c>-</c>, <c>/</c> or
    /// <c>and</c>. Results are deduped in encounter order.
    /// </summary>
    internal static List<string> ExtractCarNumbers(string text)
    {
        var nums = new List<string>();
        foreach (Match m in CarNumberPattern().Matches(text))
        {
            if (m.Groups["plural"].Success)
            {
                foreach (Match num in Regex.Matches(m.Value, @"\d+", RegexOptions.CultureInvariant))
                    if (!nums.Contains(num.Value)) nums.Add(num.Value);
            }
            else if (!nums.Contains(m.Groups["first"].Value))
                nums.Add(m.Groups["first"].Value);
        }
        return nums;
    }

    /// <summary>
    /// With the plural group matched, the conditional accepts further numbers joined by the listed
    /// separators; the singular form takes only the first number.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\bCar(?<plural>s)?\\s+(?<first>\\d+)(?(plural)(?:\\s*(?:&|,|-|/|\\band\\b)\\s*\\d+\\b)*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex CarNumberPattern();

    private bool MarkHandled()
    {
        feedGapCount++;
        return true;
    }

    private bool ApplyPoints(PointsUpdated points) => ApplyPointsUpdate(points);

    private bool MarkIgnored()
    {
        ignoredCount++;
        return false;
    }

    internal static string StripYearPrefix(string value) =>
        Regex.Replace(value ?? "", "^(20)?\\d\\d", "", RegexOptions.CultureInvariant);

    private bool InFormation =>
        IsRace && hasStartSignal && pitTime == 0
        && (RaceStatus == "Green" || RaceStatus == "Yellow" && flagSubStatus == "SafetyCar");

    private double RaceStartTod
    {
        get
        {
            if (!IsRace)
                return 0;
            if (pitTime > 0)
                return pitTime;
            return hasStartSignal ? 0 : LiveUpdates;
        }
    }

    private bool ApplyTransponderSeen(TransponderSeen t)
    {
        // A non-zero record time takes precedence over the time of day.
        var tod = t.Time is double time && time != 0 ? time : t.Tod ?? 0;
        var changed = ApplyRaceStatusCode(t.Active, tod, t.Id);
        // The competitor id is tried first, then the transmitter.
        if (entriesByCompId.TryGetValue(t.Id, out var car) || entriesByTransmitter.TryGetValue(t.Transmitter, out car))
            changed |= RecordPassing(car, t.PassType, tod);
        return changed;
    }

    /// <summary>
    /// Keeps a race passing that falls before the start (formation) or after the car's
    /// last lap once it has taken the chequered flag (cool-down), at most 200 per list.
    /// </summary>
    private bool RecordPassing(CompetitorState car, string passType, double tod)
    {
        if (!IsRace || tod <= 0 || passType is not ("1" or "2" or "3" or "4") && !passTypeLoops.ContainsKey(passType))
            return false;

        List<FlagEvent> target;
        // With a known start time, passings up to one second before it are formation passings;
        // without one, a car counts as pre-start until it has any lap.
        if (RaceStartTod > 0 ? tod < RaceStartTod - 1 : car.LastLapNo == 0 && car.Laps.Count == 0)
            target = car.PreStart;
        else if (HasTakenCheckeredFlag(car) && tod > car.Laps[^1].TodEnd + 1)
            target = car.AfterFlag;
        else
            return false;

        // A list is capped at 200 entries, and the same pass type within one second of the
        // previous entry is treated as a duplicate.
        if (target.Count >= 200 || target.Count > 0 && target[^1].Type == passType && Math.Abs(target[^1].Tod - tod) < 1)
            return false;
        target.Add(new FlagEvent { Tod = tod, Type = passType });
        return true;
    }

    private double? PitDistanceFor(string passType)
    {
        switch (passType)
        {
            case "1":
                return 0;
            case "2":
                return PitMainMetres;
            case "3":
                return PitEntryMetres;
            case "4":
                return PitExitMetres;
            default:
                // An unknown pass type yields null, meaning no pit distance.
                return passTypeLoops.TryGetValue(passType, out var loopId) ? SegmentStartMetres(loopId) : null;
        }
    }

    private List<ExtraLapView> BuildExtraLaps(CompetitorState car)
    {
        var laps = new List<ExtraLapView>();
        if (!IsRace)
            return laps;

        var formation = new ExtraLapBuilder(this, laps, "formation");
        foreach (var flag in car.PreStart)
            formation.HandleFlag(flag);
        // The formation segment is closed at the grid only once a start time is known.
        if (RaceStartTod > 0)
            formation.CloseSegment("grid", null, true);

        if (car.AfterFlag.Count > 0 && car.Laps.Count > 0)
        {
            var coolDown = new ExtraLapBuilder(this, laps, "cool_down");
            coolDown.OpenSegment("line", car.Laps[^1].TodEnd, 0, false);
            foreach (var flag in car.AfterFlag)
                coolDown.HandleFlag(flag);
            coolDown.CloseSegment("last_seen", null, true);
        }
        return laps;
    }

    private void ResetPitStateAfter(double start)
    {
        foreach (var car in cars)
        {
            // Only cars with no open pit stop and no completed lap are reset, and only pit events
            // that exited at or before the start are removed.
            if (car.PitOpen == null && car.LastLapNo <= 0)
            {
                car.PitEvents.RemoveAll(p => p.Exit is double exit && exit <= start);
                car.PendingOut = false;
                car.PendingIn = false;
                car.InLapUntil = null;
                car.LastPitExitTod = null;
            }
        }
    }

    /// <summary>
    /// Start signals after the green of a race: "S" marks the start signal once (before
    /// any car has a lap), "A" with a car id after that signal fixes the start time.
    /// </summary>
    private bool ApplyRaceStatusCode(string code, double tod, string id)
    {
        // Codes count only in a race after green, before the start time is fixed, at or after the
        // green time, and while Green or Yellow.
        if (!IsRace || LiveUpdates == 0 || pitTime > 0 || !(tod >= LiveUpdates) || RaceStatus is not ("Green" or "Yellow"))
            return false;

        if (code == "A" && entriesByCompId.ContainsKey(id))
            leaderSeen = true;

        if (code == "S")
        {
            // A start signal is refused once a leader was seen or any car has a lap, since the
            // start is then already under way.
            if (hasStartSignal || leaderSeen || cars.Any(c => c.LastLapNo > 0))
                return false;
            hasStartSignal = true;
            UpdatePaceState(RaceStatus, tod);
            foreach (var car in cars)
            {
                ResetProvisional(car);
                car.PaceOwn.Clear();
                car.PaceGreen.Clear();
                car.PaceRatio = 1;
            }
            return true;
        }

        // The start time is fixed only by "A" after the signal, from a car id other than "Safety".
        if (code != "A" || !hasStartSignal || id.Length == 0 || id == "Safety")
            return false;

        pitTime = tod;
        foreach (var car in cars)
            ResetProvisional(car);
        ResetPitStateAfter(tod);
        UpdatePaceState(RaceStatus, tod);
        return true;
    }

    private bool IsBeforeRaceStart(CompetitorState car)
    {
        if (!IsRace || car.LastLapNo != 0)
            return false;
        if (RaceStartTod > 0 && car.LastPitExitTod is double exit)
            return !(exit > RaceStartTod);
        return true;
    }

    private void ResetRaceStart()
    {
        hasStartSignal = false;
        pitTime = 0;
        leaderSeen = false;
        foreach (var car in cars)
        {
            car.PreStart.Clear();
            car.AfterFlag.Clear();
        }
    }

    public void SetQualifyingSources(IEnumerable<QualifyingSource> sources)
    {
        // A null sequence clears the sources, and null entries are dropped; the version is bumped
        // either way.
        liveSources = (sources ?? Array.Empty<QualifyingSource>()).Where(q => q is not null).ToList();
        FeedVersion++;
    }

    public IReadOnlyList<QualifyingSource> OwnQualifying => ownQualifying;

    private void ResetPoleSides()
    {
        trackPoleSide = "";
        categoryPoleSide = "";
        firstTod = 0;
    }

    private void ApplyPoleSides(SessionHeader hdr)
    {
        if (hdr.Track is not null)
            trackPoleSide = NormalizePoleSide(hdr.Track.PolePos);
        if (hdr.Categories.Count > 0)
        {
            // The current category's pole side takes precedence, else the first category that
            // states one.
            var category = hdr.Categories.FirstOrDefault(IsMatchingCategory)
                ?? hdr.Categories.FirstOrDefault(c => NormalizePoleSide(c.PolePos).Length > 0);
            categoryPoleSide = category is null ? "" : NormalizePoleSide(category.PolePos);
        }
    }

    private static string NormalizePoleSide(string raw)
    {
        switch ((raw ?? "").Trim().ToUpperInvariant())
        {
            case "L":
            case "LEFT":
                return "L";
            case "R":
            case "RIGHT":
                return "R";
            default:
                return "";
        }
    }

    private string? PoleSide
    {
        get
        {
            // A category pole side overrides the track's; null means neither gives one.
            if (categoryPoleSide.Length > 0)
                return categoryPoleSide;
            return trackPoleSide.Length > 0 ? trackPoleSide : null;
        }
    }

    private void ApplyQualifyingSnapshot(SessionSnapshot snapshot)
    {
        var q = QualifyingSource.FromSnapshot(snapshot, "this_run");
        if (q is not null)
        {
            ownQualifying.RemoveAll(x => x.Key == q.Key && x.MeetingDescription == q.MeetingDescription && x.MeetingDate == q.MeetingDate);
            ownQualifying.Add(q);
        }
    }

    private void RecordFirstTod(double? tod)
    {
        // Only the first positive time while active is kept, until the pole sides are reset.
        if (firstTod == 0 && isActive && tod is > 0)
            firstTod = tod.Value;
    }
}
