/*
 * Defines the value types the timing engine uses to hold inputs and results of its pit, lap,
 * segment and clock estimates. CachedPitState is a comparable key of ten inputs, so a cached pit
 * estimate can be reused when a new set of inputs compares equal to the stored one. The record
 * types carry lap estimates, segment lookup keys with their computed segment times, and the race
 * clock context. Each type writes its own label at the start of ToString.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>Inputs a cached pit estimate was computed from.</summary>
    private readonly partial struct CachedPitState : IEquatable<CachedPitState>
    {
        public int FieldLanes
        {
            get => fieldLanes;
            init => fieldLanes = value;
        }

        public int Pits
        {
            get => pits;
            init => pits = value;
        }

        /// <summary>
        /// AppendFields always returns true, so a space always comes before the closing brace,
        /// giving text like "InputsKey { Stats = (1, 2, 3), ..., Pits = 4 }".
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder("InputsKey { ");
            if (AppendFields(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendFields(StringBuilder builder)
        {
            // Stats is a three-element tuple, so it prints in the tuple's own parenthesised form.
            builder.Append("Stats = ").Append(Stats.ToString())
                .Append(", Overrides = ").Append(Overrides)
                .Append(", Sc = ").Append(Sc)
                .Append(", ScPeriods = ").Append(ScPeriods)
                .Append(", PaceFactor = ").Append(PaceFactor)
                .Append(", Laps = ").Append(Laps)
                .Append(", Started = ").Append(Started)
                .Append(", Track = ").Append(Track)
                .Append(", FieldLanes = ").Append(FieldLanes)
                .Append(", Pits = ").Append(Pits);
            return true;
        }

        public static bool operator ==(CachedPitState left, CachedPitState right) => left.Equals(right);

        public static bool operator !=(CachedPitState left, CachedPitState right) => !(left == right);

        /// <summary>
        /// Adds the same ten fields that Equals compares, so keys that compare equal always produce
        /// the same hash and dictionary lookups stay consistent.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(stats);
            hash.Add(overrides);
            hash.Add(safetyCar);
            hash.Add(scPeriods);
            hash.Add(paceFactor);
            hash.Add(laps);
            hash.Add(started);
            hash.Add(track);
            hash.Add(fieldLanes);
            hash.Add(pits);
            return hash.ToHashCode();
        }

        public override bool Equals(object obj) => obj is CachedPitState other && Equals(other);

        /// <summary>
        /// Uses Equals on each field rather than ==, so a NaN paceFactor or started value still
        /// matches another NaN. The default comparer for track treats two null tracks as equal
        /// instead of throwing.
        /// </summary>
        public bool Equals(CachedPitState other) =>
            stats.Equals(other.stats)
            && overrides.Equals(other.overrides)
            && safetyCar.Equals(other.safetyCar)
            && scPeriods.Equals(other.scPeriods)
            && paceFactor.Equals(other.paceFactor)
            && laps.Equals(other.laps)
            && started.Equals(other.started)
            && EqualityComparer<TrackInfo>.Default.Equals(track, other.track)
            && fieldLanes.Equals(other.fieldLanes)
            && pits.Equals(other.pits);

        /// <summary>
        /// Outputs follow the same field order as Equals, so positional deconstruction assigns the
        /// values to matching variables.
        /// </summary>
        public void Deconstruct(
            out (long, long, int) Stats,
            out long Overrides,
            out bool Sc,
            out int ScPeriods,
            out double PaceFactor,
            out int Laps,
            out double Started,
            out TrackInfo Track,
            out int FieldLanes,
            out int Pits)
        {
            Stats = this.Stats;
            Overrides = this.Overrides;
            Sc = this.Sc;
            ScPeriods = this.ScPeriods;
            PaceFactor = this.PaceFactor;
            Laps = this.Laps;
            Started = this.Started;
            Track = this.Track;
            FieldLanes = this.FieldLanes;
            Pits = this.Pits;
        }
    }

    /// <summary>
    /// OutNextS and SendNow are optional, defaulting to null and false when a caller leaves them
    /// out.
    /// </summary>
    private sealed record LapEstimate(
        double TLine,
        bool CurOut,
        bool CurIn,
        bool OutNext,
        bool Estimated,
        double? OutNextS = null,
        bool SendNow = false)
    {
        /// <summary>
        /// The record's PrintMembers writes each member as a "Name = Value" pair after the
        /// "Position" label.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder("Position { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
    }

    /// <summary>
    /// Record-struct equality compares Live by reference, so two keys holding separate arrays with
    /// the same contents are not equal.
    /// </summary>
    private readonly record struct SegmentKey(
        double Tod,
        int Loop,
        double? Pace,
        int[] Live,
        int Laps,
        double Fastest,
        double Length)
    {
        public override string ToString()
        {
            var builder = new StringBuilder("SegKey { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
    }

    /// <summary>
    /// Equality includes Key, so two bases are equal only if their keys are equal, and that in turn
    /// needs the same Live array instance.
    /// </summary>
    private sealed record SegmentBasis(
        SegmentKey Key,
        double? SegT,
        double? Rest,
        double? Whole,
        bool NextIsLine,
        bool Estimated)
    {
        public override string ToString()
        {
            var builder = new StringBuilder("SegBasis { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
    }

    private sealed partial record ClockState(
        string Mode,
        double? Remaining,
        CompetitorState Leader,
        ToGoView LeaderView,
        double? FinishTod,
        double? FinishedAt,
        int LeaderLaps)
    {
        /// <summary>
        /// Clock is not a positional parameter, so it stays Countdown.Empty unless set in an
        /// initializer or a with-expression. It still takes part in equality and printing.
        /// </summary>
        public Countdown Clock { get; init; } = Countdown.Empty;

        public override string ToString()
        {
            var builder = new StringBuilder("RaceContext { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
    }
}
