/*
 * Checks that contract events survive a JSON round trip through the shared ContractInfo.Json
 * options, with property and enum names written in snake_case and enums and NaN also readable from
 * other forms. It also checks that the embedded version table answers floor and carry queries.
 * Last, it checks that FeedHealth counts sequence gaps, disconnects, reconnects and resend events,
 * keeps a capped gap history, and can hand an open disconnect to a new instance through
 * CaptureState and RestoreState.
 */
using System.Text.Json;
using WeldeRex.Connectors.Common.Feed;
using WeldeRex.Contracts;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Tests.Contracts;

public class ContractJsonTests
{
    [Fact]
    public void Events_travel_in_snake_case_with_enums_by_name()
    {
        var e = new FlagChanged { Origin = FlagOrigin.Status, Status = "Green", SubStatus = "SafetyCar", Source = TimingSource.NatsoftDisplay, NatsoftSeq = 42 };
        var json = JsonSerializer.Serialize(e, ContractInfo.Json);
        // The property SubStatus is written as sub_status, while the string value it holds keeps
        // its own casing.
        Assert.Contains("\"sub_status\":\"SafetyCar\"", json);
        // Enum values are written by name in snake_case, so FlagOrigin.Status becomes "status" and
        // TimingSource.NatsoftDisplay becomes "natsoft_display".
        Assert.Contains("\"origin\":\"status\"", json);
        Assert.Contains("\"source\":\"natsoft_display\"", json);
        Assert.Contains("\"natsoft_seq\":42", json);

        // Reading back must map the snake_case enum names onto the same members, or the round trip
        // would lose the origin and the source.
        var back = JsonSerializer.Deserialize<FlagChanged>(json, ContractInfo.Json)!;
        Assert.Equal(FlagOrigin.Status, back.Origin);
        Assert.Equal(TimingSource.NatsoftDisplay, back.Source);
    }

    [Fact]
    public void Enums_are_read_from_integers_too_and_NaN_is_allowed()
    {
        // The number 4 must come back as FeedGapKind.NotLive, so integer enum values are accepted
        // next to names. The quoted "NaN" must parse to double.NaN, so the options accept named
        // floating-point literals.
        var back = JsonSerializer.Deserialize<FeedGap>("{\"kind\":4,\"durationSeconds\":\"NaN\"}", ContractInfo.Json)!;
        Assert.Equal(FeedGapKind.NotLive, back.Kind);
        Assert.True(double.IsNaN(back.DurationSeconds!.Value));
    }

    [Fact]
    public void Contract_versions_come_from_the_embedded_table()
    {
        Assert.NotNull(ContractVersions.FloorOf(ContractInfo.Version));
        Assert.Null(ContractVersions.FloorOf("0.1"));
        // Versions compare part by part as numbers. "1.19" carries "1.9" because 19 > 9, although
        // "1.19" sorts before "1.9" as a string.
        Assert.True(ContractVersions.Carries("1.19", "1.9"));
        Assert.False(ContractVersions.Carries("1.9", "1.19"));
    }
}

public class FeedHealthTests
{
    private static readonly DateTime T0 = new(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Sequence_gaps_and_disconnects_are_counted_and_the_reconnect_closes_its_disconnect()
    {
        var h = new FeedHealth();
        h.Observe(new TimingEvent[]
        {
            new FeedGap { Kind = FeedGapKind.SequenceGap, ReceivedUtc = T0, Note = "7 -> 9" },
            new FeedGap { Kind = FeedGapKind.Disconnected, ReceivedUtc = T0 },
            new Heartbeat(),
        });
        // The history still holds two entries after this call, so no third gap is added for it.
        h.Disconnected(T0.AddSeconds(5), "socket closed");
        h.Reconnected(3.04);

        var s = h.Snapshot();
        Assert.Equal(1, s.SeqGaps);
        Assert.Equal(1, s.Reconnects);
        Assert.Equal(new[] { "sequence_gap", "disconnected" }, s.Gaps.Select(g => g.Kind));
        Assert.Null(s.Gaps[0].DurationS);
        // Reconnected was given 3.04 s and the closed disconnect reports 3.0, so the duration is
        // cut to one decimal.
        Assert.Equal(3.0, s.Gaps[1].DurationS);
    }

    [Fact]
    public void An_evicted_open_disconnect_gets_no_duration_and_history_is_capped()
    {
        var h = new FeedHealth();
        h.Disconnected(T0, "first");
        // MaxGaps sequence gaps after the opening disconnect push that disconnect out of the
        // capped history.
        for (int i = 0; i < FeedHealth.MaxGaps; i++)
            h.Observe(new TimingEvent[] { new FeedGap { Kind = FeedGapKind.SequenceGap, ReceivedUtc = T0 } });
        // The reconnect finds no open disconnect left in the history, so no entry gets a duration
        // and the count stays at MaxGaps.
        h.Reconnected(10);

        var s = h.Snapshot();
        Assert.Equal(FeedHealth.MaxGaps, s.Gaps.Count);
        Assert.All(s.Gaps, g => Assert.Null(g.DurationS));
    }

    [Fact]
    public void Resend_accounting_keeps_the_last_entry_and_the_warning_until_resumed()
    {
        var h = new FeedHealth();
        h.ResendReconnect(new FeedResendEntry { AtUtc = T0, Note = "one" });
        h.ResendReconnect(new FeedResendEntry { AtUtc = T0.AddSeconds(1), Note = "two" });
        h.ResendIgnored("ignored");
        // ResendPaused holds the ignore note until ResendResumed clears it.
        Assert.Equal("ignored", h.Snapshot().ResendPaused);
        h.ResendResumed();

        var s = h.Snapshot();
        Assert.Equal(2, s.ResendReconnects);
        // Of the two reconnect entries only the later one, noted "two", is kept as
        // LastResendReconnect, while the count still shows both.
        Assert.Equal("two", s.LastResendReconnect!.Note);
        Assert.Equal(1, s.ResendIgnored);
        Assert.Null(s.ResendPaused);
    }

    [Fact]
    public void Capture_and_restore_reproduce_the_open_disconnect()
    {
        var h = new FeedHealth();
        h.Disconnected(T0, "down");
        // The captured state has to include the disconnect that is still open. Otherwise the
        // restored instance would have nothing to close.
        var state = h.CaptureState();

        var r = new FeedHealth();
        r.RestoreState(state);
        r.Reconnected(2);
        // The 2 s given to the restored instance closes the only gap, the disconnect taken over
        // from the first instance.
        Assert.Equal(2.0, r.Snapshot().Gaps.Single().DurationS);
    }
}
