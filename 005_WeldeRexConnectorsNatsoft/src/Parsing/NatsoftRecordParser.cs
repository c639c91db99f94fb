/*
 * Turns each raw frame payload of a timing feed's XML-like record stream into canonical timing
 * events, using source-generated regexes and AttributeSet instead of an XML parser. Parse takes
 * the record type from the leading element name, reads the header attributes and runs GapCheck on
 * the feed's Seq, then builds that type's event. Leaderboard and Sectors records instead open a
 * PendingBlock that absorbs later Position or Detail frames until a close tag or another record
 * type arrives, and FlushBlockInto then emits one event for the whole block. Every event passes
 * through Stamp, which assigns the next envelope Seq from the shared counter. CaptureState works
 * only when no block is open, and callers call Flush at end of stream to release one.
 */
using System.Text.RegularExpressions;
using FrameBuffering;
using WeldeRex.Connectors.Common.Replay;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.Parsing;

public sealed partial class NatsoftRecordParser
{
    /// <summary>The number of per-loop CurbHop count slots (<c>CurbHopNumL1</c>–<c>L4</c>).</summary>
    public const int CurbHopLoopSlots = 4;

    /// <summary>The number of per-loop ShortCut count slots (<c>ShortCutNumL1</c>–<c>L3</c>).</summary>
    public const int ShortCutLoopSlots = 3;

    /// <summary>
    /// Copied onto the Source of every event Stamp produces.
    /// </summary>
    private readonly TimingSource            timingSource;
    /// <summary>
    /// Incremented only inside Stamp, so it always holds the Seq of the last event handed out and
    /// gaps in envelope Seq never occur.
    /// </summary>
    private long                             lastSeq;          // last assigned envelope Seq
    /// <summary>
    /// Null means there is no baseline yet, so the next feed Seq is accepted without any gap check
    /// and becomes the baseline.
    /// </summary>
    private long?                            lastNatsoftSeq;   // last Natsoft feed seq seen
    /// <summary>
    /// Non-null between a Leaderboard or Sectors header and its flush; while set, CaptureState
    /// throws because the rows gathered here are not part of ParserState.
    /// </summary>
    private PendingBlock?                    pending;          // an in-flight Leaderboard/Sectors assembly
    /// <summary>
    /// While true, GapCheck skips sequence checking until a full Sectors snapshot or the record cap
    /// ends the resync.
    /// </summary>
    private bool                             resyncing;        // resyncing after a session restart
    /// <summary>
    /// Counts the records GapCheck sees during one resync; it is zeroed when a resync starts and
    /// compared against MaxResyncRecords.
    /// </summary>
    private int                              resyncRecords;    // records seen while resyncing
    /// <summary>
    /// With a cap of 400, the 401st record counted during a resync leaves resync mode, and that
    /// record's Seq becomes the new baseline because lastNatsoftSeq was cleared.
    /// </summary>
    private const int                        MaxResyncRecords = 400;  // no-full cap -> plain reset

    /// <summary>
    /// Reads, from a raw frame payload, the per-competitor <c>CurbHopNum</c> and <c>ShortCutNum</c>
    /// counts of its Position/Detail pairs -one record per competitor that has any, in document order.
    /// A payload that carries neither word is not scanned at all.
    /// </summary>
    public static IReadOnlyList<NatsoftLoopCounts> ReadLoopCounts(string payload)
    {
        // An empty list is returned both for payloads without either word and for payloads where
        // no competitor carries a parsable count.
        List<NatsoftLoopCounts> result = [];
        if (!payload.Contains("CurbHopNum", StringComparison.Ordinal) &&
            !payload.Contains("ShortCutNum", StringComparison.Ordinal))
        {
            return result;           // the payload has neither word: no Regex run at all
        }
        // Only a Position immediately followed by a self-closing Detail matches, with nothing but
        // whitespace between them; a Position without such a Detail yields nothing.
        foreach (Match m in PositionRegex().Matches(payload)) {
            AttributeSet p      = AttributeSet.Parse(m.Groups[1].Value);
            AttributeSet counts = AttributeSet.Parse(m.Groups[2].Value);
            // These maps hold only the slots whose value parses as an int, keyed by 1-based slot
            // number, and they are empty rather than null when no slot is set.
            Dictionary<int, int> curbHops   = ReadLoopSlots(counts, "CurbHopNumL", CurbHopLoopSlots);
            Dictionary<int, int> shortCuts  = ReadLoopSlots(counts, "ShortCutNumL", ShortCutLoopSlots);
            int? curbHopCount = AttributeSet.ParseInt(counts.Raw("CurbHopNum"));
            int? shortCutCount = AttributeSet.ParseInt(counts.Raw("ShortCutNum"));
            // A competitor is reported when any of the four values is present; for example, only
            // CurbHopNumL2="3" gives a record with CurbHopsByLoop {2: 3} and a null CurbHopCount.
            if (curbHops.Count != 0 || shortCuts.Count != 0 ||
                curbHopCount is not null || shortCutCount is not null)
            {
                // CompId is taken from the Position attributes; the counts come from the Detail
                // child.
                result.Add(new NatsoftLoopCounts
                {
                    CompId           = p.Text("Comp"),
                    CurbHopCount     = curbHopCount,
                    ShortCutCount    = shortCutCount,
                    CurbHopsByLoop   = curbHops,
                    ShortCutsByLoop  = shortCuts,
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Unlike ReadLoopSlots, this returns null for an empty map, so a ClassificationRow carries
    /// null rather than an empty dictionary when no slot is set.
    /// </summary>
    private static Dictionary<int, int>? ReadLoopCounts(AttributeSet map, string prefix, int slots)
    {
        Dictionary<int, int> result = ReadLoopSlots(map, prefix, slots);
        return result is { Count: > 0 } ? result : null;
    }

    /// <summary>
    /// Builds each attribute name as prefix plus slot number, for example "CurbHopNumL" plus 1
    /// gives "CurbHopNumL1", and skips slots that are missing or do not parse.
    /// </summary>
    private static Dictionary<int, int> ReadLoopSlots(AttributeSet map, string prefix, int slots)
    {
        Dictionary<int, int> result = [];
        for (int i = 1; i <= slots; i++) {
            if (AttributeSet.ParseInt(map.Raw(prefix + i)) is { } count) {
                result[i] = count;
            }
        }
        return result;
    }

    /// <summary>The opening wrap of any Natsoft record element. Captures the record-type name.</summary>
    [GeneratedRegex(@"^\s*<([A-Za-z]+)\b", RegexOptions.CultureInvariant)]
    private static partial Regex RecordRegex();

    /// <summary>
    /// A <c>&lt;Position&gt;</c> and its <c>&lt;Detail&gt;</c> child: the competitor's running order
    /// plus every per-competitor counter.
    /// </summary>
    [GeneratedRegex(@"<Position\b([^>]*)>\s*<Detail\b([^>]*)/>", RegexOptions.CultureInvariant)]
    private static partial Regex PositionRegex();

    /// <summary>A self-closing <c>&lt;Detail&gt;</c> element -a <c>Sectors</c> line's own attributes.</summary>
    [GeneratedRegex(@"<Detail\b([^>]*)/>", RegexOptions.CultureInvariant)]
    private static partial Regex DetailRegex();

    /// <summary>
    /// Captures the attribute text of an Event opening tag; ReadSessionHeader uses only the first
    /// match in the payload.
    /// </summary>
    [GeneratedRegex(@"<Event\b([^>]*)>", RegexOptions.CultureInvariant)]
    private static partial Regex EventRegex();

    /// <summary>
    /// Captures the attribute text of a Meeting opening tag; only the first match is used.
    /// </summary>
    [GeneratedRegex(@"<Meeting\b([^>]*)>", RegexOptions.CultureInvariant)]
    private static partial Regex MeetingRegex();

    /// <summary>
    /// Captures the attribute text of a Track opening tag; its match index also anchors the search
    /// for the Track close tag.
    /// </summary>
    [GeneratedRegex(@"<Track\b([^>]*)>", RegexOptions.CultureInvariant)]
    private static partial Regex TrackRegex();

    /// <summary>One <c>&lt;PosLine&gt;</c> -a numbered loop on the track map.</summary>
    [GeneratedRegex(@"<PosLine\b([^>]*)/>", RegexOptions.CultureInvariant)]
    private static partial Regex PosLineRegex();

    /// <summary>The <c>&lt;PitMain&gt;</c>/<c>&lt;PitEntry&gt;</c>/<c>&lt;PitExit&gt;</c> lines of &lt;Track&gt;.</summary>
    [GeneratedRegex(@"<(PitMain|PitEntry|PitExit)\b([^>]*)/>", RegexOptions.CultureInvariant)]
    private static partial Regex PitRegex();

    /// <summary>One <c>&lt;CurbHop&gt;</c>/<c>&lt;ShortCut&gt;</c> line of &lt;Track&gt;.</summary>
    [GeneratedRegex(@"<(CurbHop|ShortCut)\b([^>]*)/>", RegexOptions.CultureInvariant)]
    private static partial Regex LimitLoopRegex();

    /// <summary>One <c>&lt;Category&gt;</c> and its &lt;Class&gt; children.</summary>
    [GeneratedRegex(@"<Category\b([^>]*)>(.*?)</Category>", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex CategoryRegex();

    /// <summary>One &lt;Class&gt; element.</summary>
    [GeneratedRegex(@"<Class\b([^>]*)/>", RegexOptions.CultureInvariant)]
    private static partial Regex ClassRegex();

    /// <summary>The <c>&lt;CompetitorList&gt;</c> block.</summary>
    [GeneratedRegex(@"<CompetitorList>(.*?)</CompetitorList>", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex CompetitorListRegex();

    /// <summary>One <c>&lt;Competitor&gt;</c> and its &lt;Driver&gt; children.</summary>
    [GeneratedRegex(@"<Competitor\b([^>]*)>(.*?)</Competitor>", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex CompetitorRegex();

    /// <summary>One &lt;Driver&gt; element.</summary>
    [GeneratedRegex(@"<Driver\b([^>]*)/>", RegexOptions.CultureInvariant)]
    private static partial Regex DriverRegex();

    /// <summary>The whole &lt;Grid&gt; block.</summary>
    [GeneratedRegex(@"<Grid>(.*?)</Grid>", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex GridRegex();

    /// <summary>The whole per-series &lt;PointsSeries&gt; block.</summary>
    [GeneratedRegex(@"<PointsSeries\b[^>]*>(.*?)</PointsSeries>", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex PointsSeriesRegex();

    /// <summary>The whole team-championship &lt;PointsTeam&gt; block.</summary>
    [GeneratedRegex(@"<PointsTeam\b[^>]*>(.*?)</PointsTeam>", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex PointsTeamRegex();

    /// <summary>One self-closing Position attribute group.</summary>
    [GeneratedRegex(@"<Position\b([^>]*)/>", RegexOptions.CultureInvariant)]
    private static partial Regex PositionAttrRegex();

    /// <summary>The race-control convention for naming cars, one or several, in message text.</summary>
    [GeneratedRegex(@"\bCar(?<plural>s)?\s+(?<first>\d+)(?(plural)(?:\s*(?:&|,|-|/|\band\b)\s*\d+\b)*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CarReferenceRegex();

    /// <summary>Every digit-run of one car-reference span.</summary>
    [GeneratedRegex(@"\d+", RegexOptions.CultureInvariant)]
    private static partial Regex DigitRunRegex();

    /// <summary>
    /// One Sectors line's per-loop attribute -its TOD timestamp, time, positions, move or flags -
    /// captured with its loop index.
    /// </summary>
    [GeneratedRegex("^(?:TOD|Time|FPos|TPos|Move|Yellow|Blue)(\\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex LoopIndexRegex();

    /// <summary>
    /// With the default firstSeq of 1, lastSeq starts at 0 and the first stamped event gets Seq 1;
    /// a larger firstSeq continues an earlier numbering.
    /// </summary>
    public NatsoftRecordParser(TimingSource source, long firstSeq = 1)
    {
        timingSource = source;
        lastSeq = firstSeq - 1;
    }

    /// <summary>The current session's key; every stamped event is tagged with it.</summary>
    public string SessionKey { get; private set; } = "";

    /// <summary>
    /// Counts every Parse call, including blank payloads and continuation frames that emit nothing.
    /// </summary>
    public long Records { get; private set; }
    /// <summary>
    /// Equals the Seq the next Stamp call will assign, because Stamp increments lastSeq before
    /// using it.
    /// </summary>
    public long NextSeq => lastSeq + 1; // the seq the next assigned event gets
    /// <summary>True while a Leaderboard/Sectors assembly is open (uncheckpointable).</summary>
    public bool BlockOpen => pending is not null;

    /// <summary>
    /// Only record-boundary state is captured, so this throws while a block is open; callers can
    /// test BlockOpen first.
    /// </summary>
    public ParserState CaptureState() => pending is null
        ? new ParserState
        {
            Seq = this.lastSeq,
            LastNatsoftSeq = this.lastNatsoftSeq,
            Resyncing = this.resyncing,
            ResyncRecords = this.resyncRecords,
            SessionKey = SessionKey,
            Records = Records,
        }
        : throw new InvalidOperationException(
            "a block is half-assembled: the parser's state is not at a record boundary");

    /// <summary>
    /// Any open block is dropped, and its gathered rows are discarded without an event; every other
    /// field is taken verbatim from the state.
    /// </summary>
    public void RestoreState(ParserState state)
    {
        lastSeq = state.Seq;
        lastNatsoftSeq = state.LastNatsoftSeq;
        pending = null;
        resyncing = state.Resyncing;
        resyncRecords = state.ResyncRecords;
        SessionKey = state.SessionKey;
        Records = state.Records;
    }

    /// <summary>Parse one frame payload, returning canonical events.</summary>
    public IReadOnlyList<TimingEvent> Parse(string payload, DateTime receivedUtc)
    {
        // Counted before anything else, so blank and unrecognised payloads increase Records too.
        Records++;
        List<TimingEvent> events = new(2);        // a record yields at most 2 canonical events
        // The pattern allows leading whitespace and then needs a letter after '<', so a close tag
        // or plain text fails to match.
        Match match = RecordRegex().Match(payload);
        if (!match.Success) {
            // No `<`-led element at all. A stray close tag flushes any open assembly, a blank
            // payload is ignored, and anything else is an unrecognized record.
            string stripped = payload.TrimStart();
            // Any close tag flushes the open block whatever its name; with no block open,
            // FlushBlockInto adds nothing and an empty list comes back.
            if (stripped.StartsWith("</", StringComparison.Ordinal)) {
                FlushBlockInto(events);
                return events;
            }
            if (stripped.Length == 0) {
                return events;
            }
            // Such records skip GapCheck and are stamped without TOD or feed Seq, with an empty
            // RecordType.
            events.Add(Stamp(new Unrecognised { RecordType = "", RawText = payload }, receivedUtc));
            return events;
        }
        // Only the leading ASCII letters form the type, which selects both the continuation
        // handling and the switch case below.
        string type = match.Groups[1].Value;

        // A Position (Leaderboard) or Detail (Sectors) record continues the open assembly, which
        // is flushed once its close tag arrives. Any other record closes the assembly first.
        if (pending is not null) {
            // Continuation frames skip header parsing and GapCheck, and they emit nothing unless
            // they also carry the block's close tag.
            if (pending.Tag == "Leaderboard" && type == "Position") {
                ContinueLeaderboard(pending, payload);
                FlushIfTerminatedHere(payload, events);
                return events;
            }
            if (pending.Tag == "Sectors" && type == "Detail") {
                ContinueSectors(pending, payload);
                FlushIfTerminatedHere(payload, events);
                return events;
            }
            // Flushing first gives the finished block's event a lower envelope Seq than any event
            // from the record that interrupted it.
            FlushBlockInto(events);
        }

        // Header attributes are read only up to the first '>' within the first 600 characters;
        // attributes beyond that window are not seen here.
        int scan = Math.Min(payload.Length, 600);
        AttributeSet attrs = AttributeSet.Parse(MainHeader(payload, scan));
        double? tod = attrs.Double("TOD");
        // A missing or unparsable Seq gives null, which GapCheck treats as no sequence information
        // at all.
        long? natsoftSeq = AttributeSet.ParseLong(attrs.Raw("Seq"));
        // GapCheck runs before the record's own event is built, so any FeedGap it adds gets a
        // lower envelope Seq than the record that revealed the gap.
        GapCheck(type, natsoftSeq, tod, receivedUtc, events);

        switch (type) {
            // ReadSessionHeader runs as an argument before Stamp, so when it updates SessionKey,
            // the header event already carries the new key.
            case "New" or "Change":
                events.Add(Stamp(ReadSessionHeader(payload, type == "New"
                    ? HeaderKind.New : HeaderKind.Change), receivedUtc, tod, natsoftSeq));
                break;

            // The block keeps the header's TOD, feed Seq and receive time, and the eventual event
            // is stamped with these rather than with any later frame's values.
            case "Leaderboard": {
                pending = new PendingBlock {
                    Tag = "Leaderboard",
                    Full = attrs.Text("Type") == "full",
                    Lines = attrs.Int("Lines"),
                    Tod = tod,
                    NatsoftSeq = natsoftSeq,
                    ReceivedUtc = receivedUtc,
                };
                // The header frame can already contain Position lines, so it is scanned like any
                // continuation.
                ContinueLeaderboard(pending, payload);
                // A header frame that also carries its close tag is emitted right away and leaves
                // no block open.
                FlushIfTerminatedHere(payload, events);     // a single-frame assembly is complete on the Begin
                break;
            }
            // The same pattern as Leaderboard, with rows collected into Crossings through
            // ContinueSectors.
            case "Sectors": {
                pending = new PendingBlock {
                    Tag = "Sectors",
                    Full = attrs.Text("Type") == "full",
                    Lines = attrs.Int("Lines"),
                    Tod = tod,
                    NatsoftSeq = natsoftSeq,
                    ReceivedUtc = receivedUtc,
                };
                // As with Leaderboard, the header frame may hold Detail lines of its own.
                ContinueSectors(pending, payload);
                FlushIfTerminatedHere(payload, events);
                break;
            }

            // Passing and Seen records read the same six attributes but produce different event
            // types.
            case "Passing":
                events.Add(Stamp(new Passing {
                    Id = attrs.Text("ID"),
                    Transmitter = attrs.Text("Transmitter"),
                    PassType = attrs.Text("Type"),
                    Time = attrs.Time("Time"),
                    Sector = attrs.Text("Sector"),
                    Active = attrs.Text("Active"),
                }, receivedUtc, tod, natsoftSeq));
                break;

            // Identical attribute mapping to Passing; only the event type differs.
            case "Seen":
                events.Add(Stamp(new TransponderSeen {
                    Id = attrs.Text("ID"),
                    Transmitter = attrs.Text("Transmitter"),
                    PassType = attrs.Text("Type"),
                    Time = attrs.Time("Time"),
                    Sector = attrs.Text("Sector"),
                    Active = attrs.Text("Active"),
                }, receivedUtc, tod, natsoftSeq));
                break;

            // A Flag record whose Status is "End" is reported as "Ended"; Status records and other
            // Flag values pass through unchanged.
            case "Status" or "Flag": {
                string status = attrs.Text("Status");
                if (type == "Flag" && status == "End") {
                    status = "Ended";
                }
                // Origin keeps apart the two record types that share this event.
                events.Add(Stamp(new FlagChanged {
                    Origin = type == "Flag" ? FlagOrigin.Flag : FlagOrigin.Status,
                    Status = status,
                    SubStatus = attrs.Text("SubStatus"),
                    Time = attrs.Time("Time"),
                    EventCode = attrs.Text("Event"),
                }, receivedUtc, tod, natsoftSeq));
                break;
            }

            // Count and Elapsed are null when the attribute is absent or does not parse.
            case "Counters":
                events.Add(Stamp(new ClockUpdated {
                    ClockType = attrs.Text("Type"),
                    Count = attrs.Int("Count"),
                    Elapsed = attrs.Int("Elapsed"),
                    Status = attrs.Text("Status"),
                    SubStatus = attrs.Text("SubStatus"),
                }, receivedUtc, tod, natsoftSeq));
                break;

            // Full is true only when Type is exactly "full"; any other value, including none, is
            // an update.
            case "Fastest":
                events.Add(Stamp(new FastestUpdated {
                    Full = attrs.Text("Type") == "full",
                    LapCompId = attrs.Text("LapComp"),
                    LapDriverId = attrs.Text("LapDriv"),
                    LapTime = attrs.Double("LapTime"),
                    Sec1CompId = attrs.Text("Sec1Comp"),
                    Sec1Time = attrs.Double("Sec1Time"),
                    Sec2CompId = attrs.Text("Sec2Comp"),
                    Sec2Time = attrs.Double("Sec2Time"),
                    Sec3CompId = attrs.Text("Sec3Comp"),
                    Sec3Time = attrs.Double("Sec3Time"),
                    Int1CompId = attrs.Text("Int1Comp"),
                    Int1Time = attrs.Double("Int1Time"),
                    Int2CompId = attrs.Text("Int2Comp"),
                    Int2Time = attrs.Double("Int2Time"),
                }, receivedUtc, tod, natsoftSeq));
                break;

            // The header is read again with a 4000-character window, so message attributes that
            // lie past the 600-character window used for attrs are still found.
            case "Message": {
                AttributeSet msg = AttributeSet.Parse(MainHeader(payload, Math.Min(payload.Length, 4000)));
                // Car numbers are extracted from the trimmed Control text.
                string control = msg.Text("Control").Trim();
                events.Add(Stamp(new RaceControlMessage {
                    Text = control,
                    Corporate = msg.Text("Corporate").Trim(),
                    CarNumbers = ReadCarNumbers(control),
                }, receivedUtc, tod, natsoftSeq));
                break;
            }

            case "Heartbeat":
                events.Add(Stamp(new Heartbeat {
                    Status = attrs.Text("Status"),
                    SubStatus = attrs.Text("SubStatus"),
                }, receivedUtc, tod, natsoftSeq));
                break;

            // ReadPointsLines scans the whole payload here, so every self-closing Position in the
            // frame becomes a points line.
            case "PointsSeries" or "PointsTeam":
                events.Add(Stamp(new PointsUpdated {
                    Kind = type == "PointsTeam" ? PointsKind.Team : PointsKind.Series,
                    Lines = ReadPointsLines(payload),
                }, receivedUtc, tod, natsoftSeq));
                break;

            // The record's own type name is kept, and it is still stamped with its TOD and feed
            // Seq after GapCheck.
            default:
                // Any other record type is carried verbatim as Unrecognised.
                events.Add(Stamp(new Unrecognised { RecordType = type, RawText = payload },
                    receivedUtc, tod, natsoftSeq));
                break;
        }
        return events;
    }

    /// <summary>Release an assembly still open at end of stream.</summary>
    public IReadOnlyList<TimingEvent> Flush()
    {
        // Returns an empty list when no block is open; otherwise it returns the one event of the
        // open block.
        List<TimingEvent> events = new(1);
        FlushBlockInto(events);
        return events;
    }

    /// <summary>Stamps the envelope fields the record does not carry itself, on a copy of the event.</summary>
    public T Stamp<T>(T e, DateTime receivedUtc, double? tod = null, long? natsoftSeq = null)
        where T : TimingEvent
    {
        // A with-expression on a record calls its virtual clone, so the copy keeps the runtime
        // type and the cast back to T holds; the caller's instance is left unmodified.
        T stamped = (T)((TimingEvent)e with { });
        // Each call uses up one envelope Seq, including FeedGap events and any outside call to
        // this public method.
        lastSeq = lastSeq + 1;
        stamped.Seq         = lastSeq;
        stamped.Source      = timingSource;
        stamped.ReceivedUtc = receivedUtc;
        stamped.Tod         = tod;
        stamped.NatsoftSeq  = natsoftSeq;
        // Events are tagged with the key in force at stamping time, which for a flushed block may
        // be later than when its header arrived.
        stamped.SessionKey  = this.SessionKey;
        return stamped;
    }

    /// <summary>Forget the Natsoft sequence position: after a source switch the new feed's counter restarts.</summary>
    public void ResetSequenceTracking()
    {
        // The pending block and resyncRecords are left as they are; the next feed Seq becomes a
        // fresh baseline, and no gap is reported against the old feed.
        lastNatsoftSeq = null;
        resyncing = false;
    }

    /// <summary>Flushes the open assembly when this payload carries its close tag.</summary>
    private void FlushIfTerminatedHere(string payload, List<TimingEvent> events)
    {
        // The close tag may sit anywhere in the frame; for example, a Sectors block is flushed by
        // any frame whose text contains "</Sectors>".
        if (pending is not null && payload.Contains("</" + pending.Tag + ">", StringComparison.Ordinal)) {
            FlushBlockInto(events);
        }
    }

    /// <summary>A completed Leaderboard/Sectors assembly becomes its canonical event.</summary>
    private void FlushBlockInto(List<TimingEvent> events)
    {
        // The block is detached before its event is built, so the parser is back at a record
        // boundary on every path through this method.
        PendingBlock? finished = pending;
        pending = null;
        if (finished is null) {
            return;
        }
        if (finished.Tag == "Leaderboard") {
            // Lines is the count declared in the header, and Rows holds what actually arrived; the
            // two are not checked against each other.
            events.Add(Stamp(new ClassificationUpdated {
                Full = finished.Full, Lines = finished.Lines, Rows = finished.Rows,
            }, finished.ReceivedUtc, finished.Tod, finished.NatsoftSeq));
        } else {    // "Sectors"
            // Any tag other than "Leaderboard" is treated as Sectors, which holds because only
            // those two tags are ever created.
            events.Add(Stamp(new LoopCrossingsUpdated {
                Full = finished.Full, Rows = finished.Crossings,
            }, finished.ReceivedUtc, finished.Tod, finished.NatsoftSeq));
            // Only a full Sectors snapshot ends a resync; a partial Sectors block or a full
            // Leaderboard does not.
            if (finished.Full && resyncing) {
                // A full Sectors snapshot ends the resync.
                ResetResyncState();
            }
        }
    }

    /// <summary>
    /// Extracts the car numbers a race-control message names by convention -`Car 59 ...` or
    /// `Cars 27, 60, 96 and 98 ...` -each number once, in order of appearance. A plural span
    /// yields every digit-run in it; a singular span yields its one number.
    /// </summary>
    private static IReadOnlyList<string> ReadCarNumbers(string text)
    {
        // Order of first appearance is kept, and repeats are dropped through the Contains check.
        List<string> numbers = [];
        // For "Cars 27, 60 and 98 ..." the plural group matches and the digit runs give 27, 60 and
        // 98; for "Car 59, 60" the singular form stops after 59. Matching ignores case.
        foreach (Match span in CarReferenceRegex().Matches(text)) {
            IEnumerable<string> properties = span.Groups["plural"].Success
                ? DigitRunRegex().Matches(span.Value).Select(digits => digits.Value)
                : [span.Groups["first"].Value];
            foreach (string car in properties) {
                if (!numbers.Contains(car)) {
                    numbers.Add(car);
                }
            }
        }
        return numbers;
    }

    /// <summary>Shared resync state: leave resync mode and forget the last Natsoft sequence.</summary>
    private void ResetResyncState()
    {
        // Clearing the baseline means the first Seq after the reset is accepted without a gap
        // check.
        resyncing = false;
        lastNatsoftSeq = null;
    }

    /// <summary>
    /// For example, with the last feed Seq at 10, a record with Seq 13 adds a FeedGap expecting 11
    /// and moves the baseline to 13; a repeated or lower Seq adds no gap and still becomes the
    /// baseline.
    /// </summary>
    private void GapCheck(
        string type, long? natsoftSeq, double? tod,
        DateTime receivedUtc, List<TimingEvent> events)
    {
        // New and Change records act as control signals and never cause a FeedGap themselves.
        bool controlSignal = type is "New" or "Change";

        // A New always starts a resync; a Change only when its Seq does not move past the last one seen.
        if (controlSignal && (type == "New" ||
            natsoftSeq is not null && lastNatsoftSeq is not null && natsoftSeq.Value <= lastNatsoftSeq.Value)) {
            // A New returns before recording its own Seq, so the baseline stays null until resync
            // ends.
            resyncing = true;
            resyncRecords = 0;
            lastNatsoftSeq = null;
            return;
        }

        // While resyncing, records are not sequence-checked until a full Sectors snapshot arrives
        // or the record cap is passed.
        if (resyncing) {
            // The counter is incremented before the comparison, so the cap counts this record too.
            if (++resyncRecords > MaxResyncRecords) {
                ResetResyncState();
            } else {
                return;
            }
        }

        // Records without a Seq are neither checked nor used as a baseline.
        if (natsoftSeq is null) {
            return;
        }
        if (lastNatsoftSeq is not null && natsoftSeq.Value > lastNatsoftSeq.Value + 1 && !controlSignal) {
            // The gap event carries the TOD but no feed Seq of its own; the numbers are in its
            // Expected and Received fields.
            events.Add(Stamp(new FeedGap {
                Kind = FeedGapKind.SequenceGap,
                ExpectedNatsoftSeq = lastNatsoftSeq + 1,
                ReceivedNatsoftSeq = natsoftSeq,
                Note = $"Natsoft sequence jumped from {lastNatsoftSeq} to {natsoftSeq}",
            }, receivedUtc, tod));
        }
        lastNatsoftSeq = natsoftSeq;
    }

    /// <summary>
    /// Adds one ClassificationRow per Position and Detail pair in document order, appending to rows
    /// from earlier frames of the same block.
    /// </summary>
    private static void ContinueLeaderboard(PendingBlock block, string payload)
    {
        foreach (Match m in PositionRegex().Matches(payload)) {
            AttributeSet p = AttributeSet.Parse(m.Groups[1].Value);   // Comp, Driv, Pos, Line...
            AttributeSet d = AttributeSet.Parse(m.Groups[2].Value);   // the Detail timing child
            // Collects the canonical names of Detail fields for which AttributeSet.IsNone holds;
            // Position fields, flags and raw text fields are never recorded here.
            List<string> unknown = [];
            // The two-argument Int gives null for a missing or empty attribute and does not touch
            // unknown.
            int? line = Int(p, "Line");
            int? liveLine = Int(p, "LiveLine");
            int? pos = Int(p, "Pos");
            // PosStatus is the trimmed Pos text only when it is non-blank and not an int; a
            // numeric Pos such as "12" gives PosStatus null.
            string? posStatus = string.IsNullOrWhiteSpace(p.Raw("Pos")) || AttributeSet.ParseInt(p.Raw("Pos")) is not null
                ? null
                : p.Raw("Pos")!.Trim();                    // Natsoft's own not-yet-classified token, verbatim
            int? livePos = Int(p, "LivePos");
            // In each Int and Double call, the first name is the feed attribute and the second is
            // the name recorded in unknown; they differ for GapLeadLap, GapNextLap, LapsDriverChg,
            // PenSecNotApp and the count fields.
            block.Rows.Add(new ClassificationRow {
                CompId       = p.Text("Comp"),
                DriverId     = p.Raw("Driv"),
                Line         = line,
                LiveLine     = liveLine,
                Pos          = pos,
                PosStatus    = posStatus,
                LivePos      = livePos,
                LastLap           = Int(d, "LastLap", "LastLap", unknown),
                LastTime          = Double(d, "LastTime", "LastTime", unknown),
                LastInvalid       = d.Flag("LastInvalid"),
                LastTod           = Double(d, "LastTOD", "LastTod", unknown),
                LastSec1Time      = Double(d, "LastSec1Time", "LastSec1Time", unknown),
                LastSec2Time      = Double(d, "LastSec2Time", "LastSec2Time", unknown),
                LastSec3Time      = Double(d, "LastSec3Time", "LastSec3Time", unknown),
                LastInt1Time      = Double(d, "LastInt1Time", "LastInt1Time", unknown),
                LastInt2Time      = Double(d, "LastInt2Time", "LastInt2Time", unknown),
                LastLine          = d.Raw("LastLine"),
                LastPit      = d.Flag("LastPit"),
                OutLap       = d.Flag("OutLap"),
                RaceTime     = Double(d, "RaceTime", "RaceTime", unknown),
                FastLap      = Int(d, "FastLap", "FastLap", unknown),
                FastTime     = Double(d, "FastTime", "FastTime", unknown),
                FastTod      = Double(d, "FastTOD", "FastTod", unknown),
                FastSec1Time = Double(d, "FastSec1Time", "FastSec1Time", unknown),
                FastSec2Time = Double(d, "FastSec2Time", "FastSec2Time", unknown),
                FastSec3Time = Double(d, "FastSec3Time", "FastSec3Time", unknown),
                GapLeadLaps  = Int(d, "GapLeadLap", "GapLeadLaps", unknown),
                GapLeadTime  = Double(d, "GapLeadTime", "GapLeadTime", unknown),
                GapNextLaps  = Int(d, "GapNextLap", "GapNextLaps", unknown),
                GapNextTime  = Double(d, "GapNextTime", "GapNextTime", unknown),
                PitStops     = Int(d, "PitStops", "PitStops", unknown),
                PitStopTime  = Double(d, "PitStopTime", "PitStopTime", unknown),
                PitLaneFlag  = d.Raw("PitLaneFlag"),
                PitLaneIn    = Double(d, "PitLaneIn", "PitLaneIn", unknown),
                PitLaneTime  = Double(d, "PitLaneTime", "PitLaneTime", unknown),
                LapsLastPit  = Int(d, "LapsLastPit", "LapsLastPit", unknown),
                LapsDriverChange = Int(d, "LapsDriverChg", "LapsDriverChange", unknown),
                LapsDriver   = Int(d, "LapsDriver", "LapsDriver", unknown),
                SpeedTrap    = Int(d, "SpeedTrap", "SpeedTrap", unknown),
                ShortCut     = d.Flag("ShortCut"),
                ShortCutCount   = Int(d, "ShortCutNum", "ShortCutCount", unknown),
                CurbHop      = d.Flag("CurbHop"),
                CurbHopCount    = Int(d, "CurbHopNum", "CurbHopCount", unknown),
                CurbHopsByLoop  = ReadLoopCounts(d, "CurbHopNumL", CurbHopLoopSlots),   // CurbHopNumL1-L4, null when none is set
                ShortCutsByLoop = ReadLoopCounts(d, "ShortCutNumL", ShortCutLoopSlots),  // ShortCutNumL1-L3, null when none is set
                LastPosLine   = d.Raw("LastPosLine"),
                Info            = d.Raw("Info"),
                InfoLaps        = Int(d, "InfoLaps", "InfoLaps", unknown),
                PenaltySecondsNotApplied = Double(d, "PenSecNotApp", "PenaltySecondsNotApplied", unknown),
                Tyre            = d.Raw("Tyre"),
                TyreType     = d.Raw("TyreType"),
                PointsMeeting = AttributeSet.ParseInt(d.Raw("PointsMeeting")),
                LivePointsMeeting = AttributeSet.ParseInt(d.Raw("LivePointsMeeting")),
                Unknown         = unknown,
            });
        }
    }

    /// <summary>
    /// The &lt;Detail ...&gt; lines of a Sectors assembly. Indexed attributes (TOD1, Time2, FPos3 ...)
    /// are grouped by their loop index: TODs into <c>Tods</c>, the rest into one segment per loop.
    /// </summary>
    private static void ContinueSectors(PendingBlock block, string payload)
    {
        // One LoopCrossingRow is added per self-closing Detail in the frame, in document order.
        foreach (Match m in DetailRegex().Matches(payload)) {
            AttributeSet p = AttributeSet.Parse(m.Groups[1].Value);
            // Indexed by loop number, with unfilled slots null; TOD1 and TOD3 give [null, t1,
            // null, t3].
            List<double?> tods = [];
            // A sorted map, so the segments list below is filled in ascending loop order; it is
            // created only when a non-TOD indexed attribute appears.
            SortedDictionary<int, Dictionary<string, string>>? perLoop = null;
            // Names that fail the pattern, such as Comp or Line, are skipped. The index must also
            // not exceed the character length of the whole matched Detail text, so in a
            // 200-character Detail an attribute named Time500 is ignored.
            foreach (string name in p.Names) {
                // A loop index is read only when it is a valid int no larger than its own line's length.
                if (LoopIndexRegex().Match(name) is { Success: true } known &&
                    int.TryParse(known.Groups[1].Value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int n) &&
                    n <= m.Length) {
                    // Strips the trailing digits: "FPos3" gives the root "FPos" with n 3.
                    string root = name[..^known.Groups[1].Length];
                    if (root == "TOD") {
                        // Grows the list with nulls until index n exists.
                        while (tods.Count <= n) {
                            tods.Add(null);
                        }
                        // An unparsable value gives a null entry, the same as an absent one.
                        tods[n] = p.Double(name);
                    } else {
                        perLoop ??= [];
                        if (!perLoop.TryGetValue(n, out Dictionary<string, string>? fields)) {
                            // Fields are keyed by root with ordinal comparison, and one dictionary
                            // is kept per loop index.
                            perLoop[n] = fields = new Dictionary<string, string>(StringComparer.Ordinal);
                        }
                        // Values are kept as text here and parsed per field when the segment is
                        // built.
                        fields[root] = p.Text(name);
                    }
                }
            }

            // Like tods, indexed by loop number with null for loops that have no attributes.
            List<SegmentCrossing?> segments = [];
            if (perLoop is not null) {
                foreach (KeyValuePair<int, Dictionary<string, string>> byLoop in perLoop) {
                    while (segments.Count <= byLoop.Key) {
                        segments.Add(null);
                    }
                    Dictionary<string, string> fields = byLoop.Value;
                    // Each field parses on its own, so a missing or unparsable one is null without
                    // affecting the rest.
                    segments[byLoop.Key] = new SegmentCrossing {
                        Time    = fields.TryGetValue("Time", out string? t) ? AttributeSet.ParseDouble(t) : null,
                        FromPos = fields.TryGetValue("FPos", out string? f) ? AttributeSet.ParseInt(f) : null,
                        ToPos   = fields.TryGetValue("TPos", out string? to) ? AttributeSet.ParseInt(to) : null,
                        Move    = fields.TryGetValue("Move", out string? mv) ? AttributeSet.ParseInt(mv) : null,
                        Yellow  = fields.TryGetValue("Yellow", out string? yl) ? AttributeSet.ParseInt(yl) : null,
                        Blue    = fields.TryGetValue("Blue", out string? bl) ? AttributeSet.ParseInt(bl) : null,
                    };
                }
            }

            // Line and Pos come from AttributeSet.Int, unlike the Leaderboard path, which checks
            // for empty values first.
            block.Crossings.Add(new LoopCrossingRow {
                CompId = p.Text("Comp"),
                Line   = p.Int("Line"),
                Pos    = p.Int("Pos"),
                PassType = p.Text("Type"),
                Tods = tods,
                Segments = segments,
            });
        }
    }

    /// <summary>
    /// Each section is optional and is searched across the whole payload; for single sections only
    /// the first match is used, and absent sections stay null.
    /// </summary>
    private SessionHeader ReadSessionHeader(string payload, HeaderKind kind)
    {
        EventInfo? evt = null;
        // A missing Event element leaves evt null and keeps the previous SessionKey.
        if (EventRegex().Match(payload) is { Success: true } em) {
            var a = AttributeSet.Parse(em.Groups[1].Value);
            // The raw date serial is kept next to its ISO form from NatsoftDate.ToIso.
            int? scheduleDate = a.Int("ScheduledDate");
            evt = new EventInfo {
                Code = a.Text("Code"),
                ReportCode = a.Text("ReportCode"),
                Series = a.Text("Series"),
                Description1 = a.Text("Description1"),
                Description2 = a.Text("Description2"),
                Type = a.Text("Type"),
                ScheduledDateSerial = scheduleDate,
                ScheduledDate = NatsoftDate.ToIso(scheduleDate),
                ScheduledStart = a.Text("ScheduledStart"),
                Laps = a.Int("Laps"),
                Seconds = a.Int("Seconds"),
                LapRecordTime = a.Double("LapRecTime"),
                LapRecordDriver = PersonName(a.Text("LapRecDriver")),
                LapRecordVehicle = a.Text("LapRecVehicle"),
                ShowCurbHops = a.Text("ShowCurbHops"),
                ShowShortCut = a.Text("ShowShortCut"),
            };
            // The session key joins Series and Code with a hyphen; Series "S1" and Code "R2" give
            // "S1-R2". Every event stamped afterwards carries it.
            SessionKey = $"{evt.Series}-{evt.Code}";
        }

        MeetingInfo? meeting = null;
        // As with Event, only the first Meeting element is read.
        if (MeetingRegex().Match(payload) is { Success: true } mm) {
            var a = AttributeSet.Parse(mm.Groups[1].Value);
            // Date is kept both as its serial and as ISO text.
            int? d = a.Int("Date");
            meeting = new MeetingInfo {
                Description = a.Text("Description"),
                DateSerial = d,
                Date = NatsoftDate.ToIso(d),
                TimingBy = a.Text("ReportBottom"),
                GmtHours = a.Int("GMTHours"),
                GmtMinutes = a.Int("GMTMinutes"),
            };
        }

        TrackInfo? track = null;
        // Loops, limit lines and pit lines are read only when a Track element exists; otherwise
        // track stays null.
        if (TrackRegex().Match(payload) is { Success: true } tm) {
            var a = AttributeSet.Parse(tm.Groups[1].Value);
            // Loops are ordered by Id, and a missing ID becomes 0 and sorts first.
            List<TrackLoop> loops = PosLineRegex().Matches(payload)
                .Select(m => AttributeSet.Parse(m.Groups[1].Value))
                .Select(l => new TrackLoop {
                    Id = l.Int("ID") ?? 0,
                    Type = l.Text("Type"),
                    PassType = l.Text("PassType"),
                    FromMainMetres = l.Int("FromMain"),
                    LimitType = l.Text("SCutCHopType"),
                    LimitDescription = l.Text("SCutCHopDesc"),
                })
                .OrderBy(l => l.Id).ToList();
            // CurbHop/ShortCut lines are read only between this <Track> and its close tag;
            // without a close tag there are none.
            int next = payload.IndexOf("</Track>", tm.Index, StringComparison.Ordinal);
            // The scope runs from the start of the Track tag to its close tag; without a close tag
            // it is empty and both limit lists stay empty.
            string pitScope = next >= 0 ? payload[tm.Index..next] : "";
            List<TrackLimitLoop> curbHops = [], shortCuts = [];
            // The captured element name decides which list gets the line, and IDs default to 0
            // when missing.
            foreach (Match limit in LimitLoopRegex().Matches(pitScope)) {
                var c = AttributeSet.Parse(limit.Groups[2].Value);
                (limit.Groups[1].Value == "CurbHop" ? curbHops : shortCuts).Add(new TrackLimitLoop {
                    Id = c.Int("ID") ?? 0,
                    Description = c.Text("Description").Trim(),
                });
            }
            // Pit lines are matched across the whole payload, not just the Track scope, and a
            // later match of the same name replaces an earlier one.
            PitLine? pitMain = null, pitEntry = null, pitExit = null;
            // Any name other than PitMain or PitEntry can only be PitExit, given what PitRegex
            // matches.
            foreach (Match pit in PitRegex().Matches(payload)) {
                var pl = AttributeSet.Parse(pit.Groups[2].Value);
                var line = new PitLine { PassType = pl.Text("PassType"), FromMainMetres = pl.Int("FromMain") };
                switch (pit.Groups[1].Value) {
                    case "PitMain": pitMain = line; break;
                    case "PitEntry": pitEntry = line; break;
                    default: pitExit = line; break;
                }
            }
            (pitMain, pitEntry, pitExit) = NatsoftPitReading.Read(
                pitMain, pitEntry, pitExit, a.Double("Length"), a.Int("PitLength"));
            // The pit lines stored here are those returned by NatsoftPitReading.Read, which
            // receives the track length and pit length along with them.
            track = new TrackInfo {
                Code = a.Text("Code"),
                Name = a.Text("Name"),
                LengthKm = a.Double("Length"),
                MinLapSecs = a.Int("MinLapSecs"),
                PitSpeed = a.Text("PitSpeed"),
                PitLengthMetres = a.Int("PitLength"),
                DriveThruSecs = a.Int("DriveThruSecs"),
                PosInt1 = a.Int("PosInt1"),
                PosInt2 = a.Int("PosInt2"),
                SafetyCarPitExitLoop = a.Int("SCarPitExit"),
                SafetyCarPitEntryLoop = a.Int("SCarPitEntry"),
                PolePos = a.Text("PolePos").Trim(),
                Loops = loops,
                CurbHops = [.. curbHops.OrderBy(l => l.Id)],
                ShortCuts = [.. shortCuts.OrderBy(l => l.Id)],
                PitMain = pitMain, PitEntry = pitEntry, PitExit = pitExit,
            };
        }

        // Categories is never null, though it can be empty. Each Category body ends at its first
        // close tag, and Class lines are read only within that body.
        var categories = CategoryRegex().Matches(payload).Select(cm => {
            AttributeSet a = AttributeSet.Parse(cm.Groups[1].Value);
            // CurbHopLimit is kept only for a positive CurbHopNum, so "0" or a missing value gives
            // null and "5" gives 5.
            return new CategoryInfo {
                Id = a.Text("ID"),
                Code = a.Text("Code"),
                Series = a.Text("Series"),
                Description = a.Text("Description"),
                PolePos = a.Text("PolePos").Trim(),
                PointsPerClass = a.Text("PointsPerClass").Trim(),
                ShortCut = a.Text("ShortCut").Trim(),
                CurbHop = a.Text("CurbHop").Trim(),
                CurbHopLimit = a.Int("CurbHopNum") is > 0 and var n ? n : null,
                Classes = ClassRegex().Matches(cm.Groups[2].Value)
                    .Select(m => AttributeSet.Parse(m.Groups[1].Value))
                    .Select(c => new ClassInfo { Id = c.Text("ID"), Description = c.Text("Description") })
                    .ToList(),
            };
        }).ToList();

        // Null means the header had no CompetitorList, while an empty list means the list was
        // present with no competitors.
        List<CompetitorInfo>? competitors = null;
        if (CompetitorListRegex().Match(payload) is { Success: true } cl) {
            // Drivers are read only within each Competitor body, so each driver belongs to the
            // competitor that encloses it.
            competitors = CompetitorRegex().Matches(cl.Groups[1].Value).Select(cm => {
                AttributeSet a = AttributeSet.Parse(cm.Groups[1].Value);
                return new CompetitorInfo {
                    CompId = a.Text("ID"),
                    Number = a.Text("Number"),
                    Category = a.Text("Category"),
                    Class = a.Text("Class"),
                    Transmitter = a.Text("Transmitter"),
                    Sponsor = a.Text("Sponsor"),
                    Vehicle = a.Text("Vehicle"),
                    TeamCode = a.Text("TeamCode"),
                    TeamName = a.Text("TeamName"),
                    Drivers = DriverRegex().Matches(cm.Groups[2].Value)
                        .Select(m => AttributeSet.Parse(m.Groups[1].Value))
                        .Select(dr => new DriverInfo {
                            Id = dr.Text("ID"),
                            Number = dr.Text("Number"),
                            Code = dr.Text("Code"),
                            AbbrevName = PersonName(dr.Text("AbbrevName")),
                            Name = PersonName(dr.Text("Name")),
                            State = dr.Text("State"),
                            Transmitter = dr.Text("Transmitter"),
                            Active = dr.Flag("Active"),
                        }).ToList(),
                };
            }).ToList();
        }

        // Grid slots without a Comp, or with Comp "0", are dropped, and a missing Line becomes 0.
        List<GridSlot>? grid = null;
        if (GridRegex().Match(payload) is { Success: true } gm) {
            grid = PositionAttrRegex().Matches(gm.Groups[1].Value)
                .Select(m => AttributeSet.Parse(m.Groups[1].Value))
                .Where(a => !string.IsNullOrEmpty(a.Raw("Comp")) && a.Raw("Comp") != "0")
                .Select(a => new GridSlot {
                    CompId = a.Text("Comp"),
                    Line = a.Int("Line") ?? 0,
                })
                .ToList();
        }

        // Points are read only inside the first PointsSeries block, unlike a standalone points
        // record, which scans the whole payload.
        List<PointsLine>? points = null;
        if (PointsSeriesRegex().Match(payload) is { Success: true } ps) {
            points = ReadPointsLines(ps.Groups[1].Value);
        }
        // Team points work the same way as series points, taken from the first PointsTeam block.
        List<PointsLine>? teamPoints = null;
        if (PointsTeamRegex().Match(payload) is { Success: true } pt) {
            teamPoints = ReadPointsLines(pt.Groups[1].Value);
        }

        // Kind comes from the record type, New or Change, and every section is passed through as
        // built, null where absent.
        return new SessionHeader {
            Kind = kind,
            Meeting = meeting,
            Track = track,
            Event = evt,
            Categories = categories,
            Competitors = competitors,
            Grid = grid,
            Points = points,
            TeamPoints = teamPoints,
        };
    }

    /// <summary>The <c>&lt;Position .../&gt;</c> lines of a points block.</summary>
    private static List<PointsLine> ReadPointsLines(string block) =>
        PositionAttrRegex().Matches(block)
            .Select(m => AttributeSet.Parse(m.Groups[1].Value))
            .Select(a => new PointsLine {
                Line = a.Int("Line"),
                Category = a.Text("Category"),
                Code = a.Text("Code"),
                Class = a.Text("Class"),
                Name = PersonName(a.Text("Name")),
                Penalty = a.Int("Penalty"),
                OtherRounds = a.Int("OtherRounds"),
                ThisRound = a.Int("ThisRound"),
                Total = a.Int("Total"),
            }).ToList();

    /// <summary>
    /// Convert a Natsoft person name's underscore joiner (given name_family name) to a space;
    /// a name with no underscore is unchanged.
    /// </summary>
    public static string PersonName(string name) => name.Replace('_', ' ');

    /// <summary>Takes everything before the record's first '>' within the first N characters.</summary>
    private static string MainHeader(string payload, int n)
    {
        // The requested length is clamped to the payload, so short payloads never read past their
        // end.
        int scan = Math.Min(payload.Length, n);
        // Finds the first '>' inside the clamped window; for a frame of "<Status Seq=\"5\">..."
        // the header is everything before that '>'.
        int end = payload.IndexOf('>', 0, scan);
        // When there is no '>' in the window, the whole scanned prefix is returned, so attributes
        // cut off at the window edge may be partial.
        return end >= 0 ? payload[..end] : payload[..scan];
    }

    /// <summary>
    /// A value for which IsNone holds is recorded in unknown under its canonical name and gives
    /// null; a value that is present but unparsable also gives null without being recorded.
    /// </summary>
    private static double? Double(AttributeSet detail, string name, string field, List<string> unknown)
    {
        string? raw = detail.Raw(name);
        if (AttributeSet.IsNone(raw)) {
            unknown.Add(field);
            return null;
        }
        return AttributeSet.ParseDouble(raw);
    }

    /// <summary>
    /// Same contract as Double: only IsNone values are recorded as unknown, and parse failures give
    /// null silently.
    /// </summary>
    private static int? Int(AttributeSet detail, string name, string field, List<string> unknown)
    {
        string? raw = detail.Raw(name);
        if (AttributeSet.IsNone(raw)) {
            unknown.Add(field);
            return null;
        }
        return AttributeSet.ParseInt(raw);
    }

    /// <summary>
    /// Blank or missing attributes give null before AttributeSet.Int is tried; nothing is recorded
    /// as unknown.
    /// </summary>
    private static int? Int(AttributeSet map, string name)
        => !string.IsNullOrEmpty(map.Raw(name)) ? map.Int(name) : null;

    /// <summary>An assembly still open: its Begin arrived, its terminating record not yet.</summary>
    private sealed class PendingBlock
    {
        /// <summary>
        /// Either "Leaderboard" or "Sectors"; it selects the continuation record type, the close
        /// tag to watch for and the event built on flush.
        /// </summary>
        public required string Tag { get; init; }
        /// <summary>
        /// Taken from the header's Type attribute, and for Sectors it also decides whether the
        /// flush ends a resync.
        /// </summary>
        public required bool Full { get; init; }
        /// <summary>
        /// The header's declared line count, carried into ClassificationUpdated unchecked.
        /// </summary>
        public int? Lines { get; init; }
        /// <summary>
        /// The header's TOD, stamped onto the flushed event.
        /// </summary>
        public double? Tod { get; init; }
        /// <summary>
        /// The header's feed Seq, stamped onto the flushed event.
        /// </summary>
        public long? NatsoftSeq { get; init; }
        /// <summary>
        /// The header frame's receive time, not that of the frame that closed the block.
        /// </summary>
        public DateTime ReceivedUtc { get; init; }
        /// <summary>
        /// Filled only for Leaderboard blocks.
        /// </summary>
        public List<ClassificationRow> Rows { get; } = [];
        /// <summary>
        /// Filled only for Sectors blocks.
        /// </summary>
        public List<LoopCrossingRow> Crossings { get; } = [];
    }
}
