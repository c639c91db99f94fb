/*
 * Defines the small value types that TimingEngine passes around as results and settings: immutable
 * records and structs with value equality, one mutable class for shared state, and a tuning record
 * with default values. Every ToString override writes a short label followed by the members in
 * braces. CarStatus writes its own equality, hashing and deconstruction so that all seven of its
 * fields are compared.
 */
using System;
using System.Text;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>
    /// Being a readonly record struct, two probes are equal only when all nine positional values
    /// match.
    /// </summary>
    internal readonly record struct PaceProbe(
        string Number, int AnchorLoop, double AnchorTod,
        double AnchorMetres, double EndMetres, double SegS, int Class,
        bool Out, double MemS);

    /// <summary>
    /// A class rather than a struct, so every holder of the same instance sees the changes made
    /// through these settable properties.
    /// </summary>
    private sealed class HoldGroup
    {
        public int Members { get; set; }
        public int Back { get; set; }
        public bool Released { get; set; }
    }

    /// <summary>
    /// Without arguments this gives Proportional true, Weight 0.4, Min 0.8 and Max 1.5. A `with`
    /// expression can change one value and keep the others.
    /// </summary>
    internal sealed record CorrectionOptions(
        bool Proportional = true, double Weight = 0.4, double Min = 0.8, double Max = 1.5)
    {
        public override string ToString()
        {
            var builder = new StringBuilder("PaceTuning { ");
            // PrintMembers returns true only when it wrote at least one member, so the space goes
            // before the closing brace only then. The result looks like "PaceTuning { Proportional
            // = True, ... }".
            if (PrintMembers(builder))
                builder.Append(' ');
            return builder.Append('}').ToString();
        }
    }

    /// <summary>
    /// GapAhead and GapBehind are nullable, so a missing neighbour shows as null rather than as
    /// zero.
    /// </summary>
    private readonly record struct DriverSortKey(
        int Pos, int ClassPos, int? GapAhead, int? GapBehind)
    {
        public override string ToString()
        {
            var builder = new StringBuilder("Placed { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            return builder.Append('}').ToString();
        }
    }

    private readonly record struct GapResult(
        double? Time, int Laps, CrossingPoint? At)
    {
        public override string ToString()
        {
            var builder = new StringBuilder("Gap { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            return builder.Append('}').ToString();
        }
    }

    /// <summary>
    /// Metres can be null while Loop and Tod are always set.
    /// </summary>
    private readonly record struct RoadPosition(
        int Loop, double? Metres, double Tod)
    {
        public override string ToString()
        {
            var builder = new StringBuilder("RoadAt { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            return builder.Append('}').ToString();
        }
    }

    private readonly partial struct Runner : IEquatable<Runner>
    {
        private readonly int pos;
        private readonly double tod;
        private readonly string track;

        /// <summary>
        /// The constructor and the init accessors write the same private fields, so an object
        /// initializer can override what the constructor set.
        /// </summary>
        public Runner(int Pos, double Tod, string Track)
        {
            pos = Pos;
            tod = Tod;
            track = Track;
        }

        public int Pos { get => pos; init => pos = value; }
        public double Tod { get => tod; init => tod = value; }
        public string Track { get => track; init => track = value; }

        public override string ToString()
        {
            // Unlike the records, this uses AppendMembers, and the label differs from the type
            // name.
            var builder = new StringBuilder("SafetyCarCross { ");
            if (AppendMembers(builder))
                builder.Append(' ');
            return builder.Append('}').ToString();
        }
    }

    private readonly record struct FractionInfo(
        double? Fraction, bool Estimated, double? SpeedMps)
    {
        public override string ToString()
        {
            var builder = new StringBuilder("MapPlace { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            return builder.Append('}').ToString();
        }
    }

    private readonly partial struct CarStatus : IEquatable<CarStatus>
    {
        public static readonly CarStatus Default =
            new(null, 0d, false, false, false, false, true);

        /// <summary>
        /// Mixes the same seven fields, in the same order, that Equals compares, so values that are
        /// equal also hash equal.
        /// </summary>
        public override int GetHashCode()
        {
            const int multiplier = -1521134295;
            int hash = overdueS.GetHashCode();
            hash = hash * multiplier + threshold.GetHashCode();
            hash = hash * multiplier + late.GetHashCode();
            hash = hash * multiplier + outOfHold.GetHashCode();
            hash = hash * multiplier + excused.GetHashCode();
            hash = hash * multiplier + parked.GetHashCode();
            hash = hash * multiplier + beyond.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Boxed values and other types return false before any field is compared.
        /// </summary>
        public override bool Equals(object? obj)
            => obj is CarStatus other && Equals(other);

        public bool Equals(CarStatus other)
            => overdueS.Equals(other.overdueS)
               && threshold.Equals(other.threshold)
               && late == other.late
               && outOfHold == other.outOfHold
               && excused == other.excused
               && parked == other.parked
               && beyond == other.beyond;

        /// <summary>
        /// Makes positional patterns possible, for example `var (o, t, late, _, _, _, _) = status`,
        /// in the same order as the seven fields.
        /// </summary>
        public void Deconstruct(
            out double? OverdueS, out double Threshold, out bool Late,
            out bool OutOfHold, out bool Excused, out bool Parked,
            out bool Beyond)
            => (OverdueS, Threshold, Late, OutOfHold, Excused, Parked, Beyond) =
                (this.OverdueS, this.Threshold, this.Late, this.OutOfHold,
                 this.Excused, this.Parked, this.Beyond);
    }
}
