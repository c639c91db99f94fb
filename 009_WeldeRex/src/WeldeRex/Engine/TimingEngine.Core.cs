using System.Collections.ObjectModel;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using WeldeRex.Engine.State;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>A car's provisional (loop-timed) sectors and mini-sectors of the lap in progress,
    /// and its recent loop crossings.</summary>
    private sealed class ProvisionalLap
    {
        public double?[]? ProvMicro { get; set; }
        public double?[] ProvSect { get; set; } = new double?[2];
        public double ProvStart { get; set; }
        public bool ProvRaceLap1 { get; set; }
        public bool ProvMicroExcluded { get; set; }
        public List<CrossingPoint> History { get; set; } = new();
    }

    /// <summary>One loop crossing: the loop id and its time of day.</summary>
    private readonly record struct CrossingPoint(double TimeOfDay, int Loop);

    /// <summary>A car's row in the running order built from loop crossings.</summary>
    private sealed class StandingRow
    {
        public int? Pos { get; set; }
        public double? Gap { get; set; }
        public int? GapLaps { get; set; }
        public double? IntervalSeconds { get; set; }
        public int? IntLaps { get; set; }
        public int LapsDown { get; set; }
        public bool Official { get; set; }
        public string? Tag { get; set; }
        public int? RoadRank { get; set; }
        public RoadNeighbourView? RoadAhead { get; set; }
        public RoadNeighbourView? RoadBehind { get; set; }
        public RoadNeighbourView? RoadAheadOnTrack { get; set; }
        public RoadNeighbourView? RoadBehindOnTrack { get; set; }
    }

    private sealed class StandingsSnapshot
    {
        public Dictionary<CompetitorState, StandingRow> Rows { get; } = new();
    }

    private struct ScanState
    {
        public TimingEngine engine;
        public double now;
        public int classIndex;
        public List<LapRecord> list;
    }

    private struct Extent
    {
        public double len;
    }

    /// <summary>The track-limit hit being placed and the position its search starts from.</summary>
    private sealed class ResolveContext
    {
        public TimingRow entry = null!;
        public TimingEngine engine = null!;
        public double from;
        public int? sector;

        public bool MatchesKind(DetectionLoop loop) => loop.Kind == LimitKindKey(entry.Kind);

        public int? ResolveSector(DetectionLoop loop) =>
            loop.D is double metres ? engine.GetSectorAtDistance(metres) : null;

        public string ResolveLabel(DetectionLoop loop) => engine.GetTurnName(entry.Kind, loop);

        public bool MatchesSector(DetectionLoop loop) => ResolveSector(loop) == sector;

        public string ResolveTag(DetectionLoop loop) => engine.GetTurnName(entry.Kind, loop);
    }

    /// <summary>The span from the hit's anchor loop to the next loop on the track (metres).</summary>
    private sealed class BetweenLoopsContext
    {
        public ResolveContext startContext = null!;
        public double toSeconds;

        public bool IsWithinRange(DetectionLoop loop) =>
            loop.D is double metres && metres >= startContext.from && metres <= toSeconds;
    }

    private sealed class LapFilter
    {
        public RecordKind kind;
        public int? only;
        public List<TimingRow> gone = null!;
    }

    private sealed class LapMatcher
    {
        public LapFilter filter = null!;
        public int lapId;

        /// <summary>A hit of the filter's kind on this loop (an unlocated hit counts for the only
        /// loop of its kind) that is not already chosen for removal.</summary>
        public bool MatchesLap(TimingRow row) =>
            row.Kind == filter.kind && !filter.gone.Contains(row)
            && (row.LoopId == lapId || row.LoopId is null && filter.only == lapId);
    }
}

/// <summary>A read-only list over a list the engine built and no longer changes.</summary>
public sealed class ListSnapshot<T> : ReadOnlyCollection<T>
{
    public ListSnapshot(List<T> list) : base(list) { }
}

/// <summary>A read-only list over an array the engine built and no longer changes.</summary>
public sealed class ArrayReadOnlyList<T> : ReadOnlyCollection<T>
{
    public ArrayReadOnlyList(T[] array) : base(array) { }
}
