/*
 * Groups the value types that TimingEngine keeps alongside its estimates. CarSignature compares
 * one car's pit and lap values field by field and can hand them back through out parameters.
 * SharedSignal and CachedPitState hold the shared values of the field in a form that can be
 * compared. Countdown turns a recorded expiry into a remaining time. EstimateInputs bundles each
 * estimate value with a source label. The two records replace their default type name in ToString
 * with a shorter label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WeldeRex.Contracts;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>
    /// Per-car pit and lap state, compared between passes.</summary>
    private readonly partial struct CarSignature : IEquatable<CarSignature>
    {
        /// <summary>
        /// Nullable doubles are compared through EqualityComparer&lt;double?&gt;.Default and
        /// lapStart through double.Equals. So null equals only null, and two NaN values count as
        /// equal, which plain == would reject.
        /// </summary>
        public bool Equals(CarSignature other)
            => EqualityComparer<double?>.Default.Equals(anchorTod, other.anchorTod)
               && anchorLoop == other.anchorLoop
               && laps == other.laps
               && lapCount == other.lapCount
               && inPit == other.inPit
               && pendingIn == other.pendingIn
               && pendingOut == other.pendingOut
               && pos == other.pos
               && EqualityComparer<double?>.Default.Equals(pitMain, other.pitMain)
               && EqualityComparer<double?>.Default.Equals(pitExit, other.pitExit)
               && lapStart.Equals(other.lapStart);

        /// <summary>
        /// Returns the eleven values in the same order that Equals compares them, read from the
        /// AnchorTod through LapStart properties, so a caller can take all of them in one call.
        /// </summary>
        public void Unpack(out double? anchorTod, out int anchorLoop,
            out int laps, out int lapCount, out bool inPit, out bool pendingIn,
            out bool pendingOut, out int pos, out double? pitMain,
            out double? pitExit, out double lapStart)
        {
            anchorTod = AnchorTod; anchorLoop = AnchorLoop;
            laps = Laps; lapCount = LapCount; inPit = InPit;
            pendingIn = PendingIn; pendingOut = PendingOut; pos = Pos;
            pitMain = PitMain; pitExit = PitExit; lapStart = LapStart;
        }
    }

    /// <summary>
    /// Signature over the shared inputs of the time-to-go estimate.</summary>
    private readonly record struct SharedSignal(string Status, string Sub, int Flags,
        double ClockTod, int Count, string ClockStatus,
        (long T, long L, int I) Stats, long Overrides, string Leader,
        double Ended, bool Active, double Started)
    {
        public override string ToString()
        {
            // Writes "SharedSig" in place of the record's type name. PrintMembers returns true
            // only when it wrote at least one member, so the space before the closing brace
            // appears only then, giving "SharedSig { Status = ..., Started = ... }".
            var builder = new StringBuilder("SharedSig { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            return builder.Append('}').ToString();
        }
    }

    /// <summary>
    /// Countdown to the recorded expiry; without an expiry the standing value is used.
    /// Once over, the remainder is never positive.
    /// </summary>
    private readonly record struct Countdown(double? Expiry, double? Standing, bool Over)
    {
        /// <summary>
        /// Has neither an expiry nor a standing value, so RemainingAt returns null for any time.
        /// </summary>
        public static readonly Countdown Empty = new(null, null, false);

        /// <summary>
        /// With Expiry 100 and now 90, the result is 10 while running and 0 once Over is set. At
        /// now 110 it is -10 in both cases. Without an expiry, Standing is returned unchanged, even
        /// when it is null.
        /// </summary>
        public double? RemainingAt(double now)
            => Expiry is not { } expiry
                ? Standing
                : Over ? Math.Min(0, expiry - now) : expiry - now;
    }

    /// <summary>
    /// Inputs of a lap and pit estimate, each with its source.
    /// </summary>
    private sealed record EstimateInputs(
        double? L, string LSource, bool LEstimated,
        double? Out, string OutSource, bool OutEstimated,
        double? Pit, string PitSource, double? PitLeft,
        double Sigma, string SigmaSource, bool Sc,
        ToGoOverridesView Overrides,
        double? PitSetTod = null, double? LIfSc = null)
    {
        public override string ToString()
        {
            // Uses the same labelled format as SharedSignal. PitSetTod and LIfSc are printed as
            // well, showing null when they were left out.
            var builder = new StringBuilder("Inputs { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            return builder.Append('}').ToString();
        }
    }

    /// <summary>
    /// Cached pit-lane state of the field.
    /// </summary>
    private readonly partial struct CachedPitState : IEquatable<CachedPitState>
    {
        private readonly (long T, long L, int I) stats;
        private readonly long overrides;
        private readonly bool safetyCar;
        private readonly int scPeriods;
        private readonly double paceFactor;
        private readonly int laps;
        private readonly double started;
        private readonly TrackInfo track;
        private readonly int fieldLanes;
        private readonly int pits;

        /// <summary>
        /// Takes all ten values by position. FieldLanes and Pits are stored here but have no
        /// property in this part.
        /// </summary>
        public CachedPitState(
            (long T, long L, int I) Stats,
            long Overrides,
            bool Sc,
            int ScPeriods,
            double PaceFactor,
            int Laps,
            double Started,
            TrackInfo Track,
            int FieldLanes,
            int Pits)
        {
            stats = Stats;
            overrides = Overrides;
            safetyCar = Sc;
            scPeriods = ScPeriods;
            paceFactor = PaceFactor;
            laps = Laps;
            started = Started;
            track = Track;
            fieldLanes = FieldLanes;
            pits = Pits;
        }

        /// <summary>
        /// Each init accessor writes a readonly backing field, so an object initializer or a
        /// with-expression can replace a single value, and the struct is fixed after construction.
        /// </summary>
        public (long T, long L, int I) Stats { get => stats; init => stats = value; }
        public long Overrides { get => overrides; init => overrides = value; }
        public bool Sc { get => safetyCar; init => safetyCar = value; }
        public int ScPeriods { get => scPeriods; init => scPeriods = value; }
        public double PaceFactor { get => paceFactor; init => paceFactor = value; }
        public int Laps { get => laps; init => laps = value; }
        public double Started { get => started; init => started = value; }
        public TrackInfo Track { get => track; init => track = value; }
    }
}
