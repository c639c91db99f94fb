/*
 * Immutable view records for grid rows, categories, meetings, clock and track data. Every property
 * is init-only, so values are fixed when an object initializer builds the record, and most string
 * properties default to an empty string rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State
{
    public sealed record GridRowView
    {
        public int Pos { get; init; }
        public string Car { get; init; } = "";
        /// <summary>
        /// Nullable numbers keep a missing value apart from zero: a null Gap is not the same as
        /// 0.0.
        /// </summary>
        public double? Time { get; init; }
        public int? Lap { get; init; }
        public double? Gap { get; init; }
        public double? Interval { get; init; }
        public double? GapToP1 { get; init; }
        public string Note { get; init; } = "";
        public bool Partial { get; init; }
    }

    public sealed record CategoryView
    {
        public string File { get; init; } = "";
        public string Series { get; init; } = "";
        public string Name { get; init; } = "";
        public string MatchedBy { get; init; } = "";
    }

    public sealed record MeetingView
    {
        public string Description { get; init; } = "";
        public string Date { get; init; } = "";
        public string TimingBy { get; init; } = "";
    }

    public sealed record ClockInfo
    {
        public string Type { get; init; } = "";
        public int Count { get; init; }
        public int Elapsed { get; init; }
        public string Status { get; init; } = "";
        public string Sub { get; init; } = "";
    }

    /// <summary>
    /// Record equality compares Loops and SessionFigures by list reference, so two TrackViews with
    /// equal contents in different list instances are unequal.
    /// </summary>
    public sealed record TrackView
    {
        public string Name { get; init; } = "";
        public string Code { get; init; } = "";
        public double LengthKm { get; init; }
        /// <summary>
        /// Defaults to an empty array, so callers can enumerate Loops without a null check.
        /// </summary>
        public IReadOnlyList<LoopView> Loops { get; init; } = System.Array.Empty<LoopView>();
        public int Nseg { get; init; }
        public int Int1Seg { get; init; }
        public int Int2Seg { get; init; }

        public string PitSpeed { get; init; } = "";
        public int? PitLengthMetres { get; init; }
        public int? DriveThruS { get; init; }
        public bool? PaceMemory { get; init; }
        public int? PitEntryFromMain { get; init; }
        public int? PitExitFromMain { get; init; }

        public LapRecordView LapRecord { get; init; } = new();

        /// <summary>
        /// null! only silences the compiler; a TrackView built without Map or SessionFigures holds
        /// null there.
        /// </summary>
        public TrackMapView Map { get; init; } = null!;
        public string MapVersion { get; init; } = "";
        public IReadOnlyList<CircuitFigure> SessionFigures { get; init; } = null!;
    }
}
