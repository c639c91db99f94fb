namespace WeldeRex.Connectors.Common.Feed;

/// <summary>One declared feed gap, as reported in the health snapshot.</summary>
public sealed record FeedGapEntry
{
    /// <summary><c>"sequence_gap"</c> or <c>"disconnected"</c>.</summary>
    public string Kind { get; init; } = "";

    /// <summary>UTC time of the gap (sequence gap) or disconnect.</summary>
    public DateTime AtUtc { get; init; }

    /// <summary>Connection downtime in seconds. Only set once the connection
    /// recovers.</summary>
    public double? DurationS { get; init; }

    /// <summary>Human-readable explanation, e.g. the source's own gap report.</summary>
    public string Note { get; init; } = "";
}

/// <summary>Point-in-time connector feed health snapshot.</summary>
public sealed record FeedHealthSnapshot
{
    /// <summary>Records decoded since the connector started.</summary>
    public long Records { get; init; }

    /// <summary>Payload bytes received since the connector started.</summary>
    public long Bytes { get; init; }

    /// <summary>Sequence (message-number) gaps declared by the source.</summary>
    public long SeqGaps { get; init; }

    /// <summary>Connections re-established after a drop.</summary>
    public long Reconnects { get; init; }

    /// <summary>When the last record arrived, or null.</summary>
    public DateTime? LastRecordUtc { get; init; }

    /// <summary>Recorded gaps, oldest first.</summary>
    public IReadOnlyList<FeedGapEntry> Gaps { get; init; } = Array.Empty<FeedGapEntry>();

    /// <summary>Detected breaks in the continuity of a packet chain the
    /// provider secures cryptographically: counted, never validated.
    /// Cumulative for the life of the connector, like <see cref="SeqGaps"/>.</summary>
    public long PacketChainBreaks { get; init; }

    /// <summary>Allavel-initiated recovery reconnects through the provider's
    /// resend service. Distinct from <see cref="Reconnects"/>. Cumulative for
    /// the life of the connector.</summary>
    public long ResendReconnects { get; init; }

    /// <summary>The most recent resend reconnect, or null.</summary>
    public FeedResendEntry? LastResendReconnect { get; init; }

    /// <summary>Non-null while a resend warning is outstanding (the provider's
    /// resend window is exhausted, or a resend was ignored). Cleared by the
    /// next successful resend request.</summary>
    public string? ResendPaused { get; init; }

    /// <summary>Resend requests that were ignored. Cumulative for the life of
    /// the connector.</summary>
    public long ResendIgnored { get; init; }
}

/// <summary>
/// Connector feed health accounting. Thread-safe counters plus a capped gap
/// history, so an operator can tell "connected and healthy" apart from
/// "silently lost the feed".
/// Every metric is derived from records and connection events the connector
/// actually observed.
/// </summary>
public sealed class FeedHealth
{
    /// <summary>Maximum number of gaps retained in the snapshot.</summary>
    public const int MaxGaps = 50;

    private readonly object _lock = new();
    private readonly List<FeedGapEntry> _gaps = new();
    private long _records, _bytes, _seqGaps, _reconnects;
    private long _packetChainBreaks, _resendReconnects;
    private FeedResendEntry? _lastResend;
    private string? _resendPaused;
    private long _resendIgnored;
    private DateTime? _lastRecordUtc;
    /// <summary>Index in <see cref="_gaps"/> of an outstanding disconnect
    /// whose duration is filled in on reconnect; -1 when none.</summary>
    private int _openDisconnect = -1;

    /// <summary>Count payload bytes.</summary>
    public void AddBytes(int count)
    {
        // The lock keeps the add atomic and consistent with Snapshot; a negative count would lower
        // the total.
        lock (_lock) _bytes += count;
    }

    /// <summary>Count one decoded record and note its arrival time.</summary>
    public void AddRecord(DateTime receivedUtc)
    {
        lock (_lock)
        {
            _records++;
            // Takes the caller's stamp as given, so an out-of-order stamp can move the time
            // backwards.
            _lastRecordUtc = receivedUtc;
        }
    }

    /// <summary>Observe emitted events; sequence gaps become history entries.</summary>
    public void Observe(IReadOnlyList<WeldeRex.Contracts.Events.TimingEvent> events)
    {
        // Only sequence-gap events are counted here; other events pass through untouched, and an
        // empty list changes nothing.
        foreach (var e in events)
        {
            if (e is WeldeRex.Contracts.Events.FeedGap
                {
                    Kind: WeldeRex.Contracts.Events.FeedGapKind.SequenceGap,
                } gap)
            {
                // The lock is taken per matching event rather than around the loop, so other
                // threads can update counters between gaps.
                lock (_lock)
                {
                    _seqGaps++;
                    AppendGap(new FeedGapEntry
                    {
                        Kind = "sequence_gap",
                        AtUtc = gap.ReceivedUtc,
                        Note = gap.Note,
                    });
                }
            }
        }
    }

    /// <summary>A private packet chain broke: counted for the snapshot,
    /// never validated.</summary>
    public void PacketChainBreak()
    {
        lock (_lock) _packetChainBreaks++;
    }

    /// <summary>A Allavel-initiated recovery reconnect through the provider's
    /// resend service occurred. Counted separately from <see cref="Reconnected"/>
    /// because "recovering the live feed" and "gap-filling a completed session"
    /// are different operator facts.</summary>
    public void ResendReconnect(FeedResendEntry entry)
    {
        lock (_lock)
        {
            _resendReconnects++;
            // Only the most recent entry is kept; earlier ones are reflected only in the count.
            _lastResend = entry;
        }
    }

    /// <summary>The provider's resend window is exhausted and records keep
    /// flowing behind the gap. A <see cref="ResendResumed"/> ends the
    /// diagnostic.</summary>
    public void ResendPaused(string warning)
    {
        // Only the latest warning is kept; this does not add to the ignored count.
        lock (_lock) _resendPaused = warning;
    }

    /// <summary>A resend was ignored. Counted separately and recorded as the
    /// current resend warning; a later <see cref="ResendResumed"/> clears the
    /// warning.</summary>
    public void ResendIgnored(string warning)
    {
        lock (_lock)
        {
            _resendIgnored++;
            // Overwrites any earlier warning, so the snapshot shows only the latest one while the
            // ignored count keeps the total.
            _resendPaused = warning;
        }
    }

    /// <summary>Clear a <see cref="ResendPaused"/> diagnostic once the feed
    /// successfully requests a resend again.</summary>
    public void ResendResumed()
    {
        lock (_lock) _resendPaused = null;
    }

    /// <summary>Note a disconnect; its duration is filled in on reconnect.</summary>
    public void Disconnected(DateTime atUtc, string note)
    {
        lock (_lock)
        {
            AppendGap(new FeedGapEntry { Kind = "disconnected", AtUtc = atUtc, Note = note });
            // The new entry is always last, even after AppendGap evicted the oldest, so Count - 1
            // is its index. A second disconnect before a reconnect moves the marker to the newer
            // entry, leaving the earlier one without a duration.
            _openDisconnect = _gaps.Count - 1;
        }
    }

    /// <summary>Note a successful reconnect and close the open disconnect's
    /// duration.</summary>
    public void Reconnected(double durationSeconds)
    {
        lock (_lock)
        {
            _reconnects++;
            // The range check guards an index restored from saved state or shifted below zero by
            // eviction; either way the reconnect is still counted.
            if (_openDisconnect >= 0 && _openDisconnect < _gaps.Count)
            {
                _gaps[_openDisconnect] = _gaps[_openDisconnect] with
                {
                    DurationS = Math.Round(durationSeconds, 1),
                };
            }
            // Cleared even when no entry was updated, so a later reconnect cannot write a duration
            // into an unrelated gap.
            _openDisconnect = -1;
        }
    }

    /// <summary>Point-in-time snapshot.</summary>
    public FeedHealthSnapshot Snapshot()
    {
        lock (_lock)
        {
            return new FeedHealthSnapshot
            {
                Records = _records,
                Bytes = _bytes,
                SeqGaps = _seqGaps,
                Reconnects = _reconnects,
                LastRecordUtc = _lastRecordUtc,
                Gaps = _gaps.ToArray(),
                PacketChainBreaks = _packetChainBreaks,
                ResendReconnects = _resendReconnects,
                LastResendReconnect = _lastResend,
                ResendPaused = _resendPaused,
                ResendIgnored = _resendIgnored,
            };
        }
    }

    /// <summary>Replay state: the cumulative counters, the gap history and the
    /// open disconnect, so a save/restore round-trip reproduces them.</summary>
    public WeldeRex.Connectors.Common.Replay.FeedHealthState CaptureState()
    {
        lock (_lock)
        {
            // The resend pause warning and ignored count are not part of this state, so a restore
            // leaves their current values in place.
            return new WeldeRex.Connectors.Common.Replay.FeedHealthState
            {
                Records = _records,
                Bytes = _bytes,
                SeqGaps = _seqGaps,
                Reconnects = _reconnects,
                LastRecordUtc = _lastRecordUtc,
                OpenDisconnect = _openDisconnect,
                Gaps = _gaps.ToArray(),
                PacketChainBreaks = _packetChainBreaks,
                ResendReconnects = _resendReconnects,
                LastResendReconnect = _lastResend,
            };
        }
    }

    /// <summary>Restore replay state by writing every counter and the gap
    /// history directly. `lastRecordUtc`, when supplied, replaces the saved
    /// last-record time (only if the state has one).</summary>
    public void RestoreState(WeldeRex.Connectors.Common.Replay.FeedHealthState state, DateTime? lastRecordUtc = null)
    {
        lock (_lock)
        {
            _records = state.Records;
            _bytes = state.Bytes;
            _seqGaps = state.SeqGaps;
            _reconnects = state.Reconnects;
            // A saved null last-record time stays null even when a stamp is supplied; otherwise
            // the supplied stamp wins over the saved one.
            _lastRecordUtc = state.LastRecordUtc is null ? null : (lastRecordUtc ?? state.LastRecordUtc);
            _openDisconnect = state.OpenDisconnect;
            _packetChainBreaks = state.PacketChainBreaks;
            _resendReconnects = state.ResendReconnects;
            _lastResend = state.LastResendReconnect;
            // The history is replaced rather than merged, so the restored OpenDisconnect index
            // refers to the same list it was captured against.
            _gaps.Clear();
            _gaps.AddRange(state.Gaps);
        }
    }

    /// <summary>
    /// Callers must hold _lock. Caps the history at MaxGaps by dropping the oldest entry first.
    /// </summary>
    private void AppendGap(FeedGapEntry entry)
    {
        _gaps.Add(entry);
        if (_gaps.Count > MaxGaps)
        {
            _gaps.RemoveAt(0);
            // When the oldest gap is evicted, every retained index shifts down by one, so the open
            // disconnect index follows it. If the evicted entry was the open disconnect itself,
            // the index drops to -1 or below and Reconnected's range check then skips the duration
            // update.
            _openDisconnect--;
        }
    }
}
