/*
 * Defines small immutable value and record types nested in TimingEngine, whose value equality and
 * matching hashes let them serve as keys and values in hashed lookups. Each type compares its
 * members one by one in declaration order. Each builds its hash by folding every member into a
 * running value with the multiplier -1521134295, and prints itself as "Name { A = 1, B = 2 }".
 * Equal values must give equal hashes, so a member added to one of these types has to be added to
 * its Equals, GetHashCode and AppendMembers together. Otherwise two values that differ only in
 * that member count as the same entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WeldeRex.Contracts;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>
    /// Immutable five-part key: two keys are equal only when Laps, Corrections, Flags, Pits and
    /// LaneTimes all match. default(CarLapsKey) equals a key built from five zeros.
    /// </summary>
    private readonly struct CarLapsKey : IEquatable<TimingEngine.CarLapsKey>
    {
        private readonly int laps;

        /// <summary>
        /// The only 64-bit member of this key. Its hash folds the upper and lower 32 bits together
        /// with xor, so 0 and 4294967297 hash alike, though Equals still tells them apart.
        /// </summary>
        private readonly long corrections;

        private readonly int flags;

        private readonly int pits;

        private readonly int laneTimes;

        /// <summary>
        /// Each init accessor writes a readonly backing field, so a value can be set only while the
        /// key is being created, as in an object initializer, and not changed afterwards.
        /// </summary>
        public int Laps
        {
            get
            {
                return this.laps;
            }
            init
            {
                this.laps = value;
            }
        }

        public long Corrections
        {
            get
            {
                return this.corrections;
            }
            init
            {
                this.corrections = value;
            }
        }

        public int Flags
        {
            get
            {
                return this.flags;
            }
            init
            {
                this.flags = value;
            }
        }

        public int Pits
        {
            get
            {
                return this.pits;
            }
            init
            {
                this.pits = value;
            }
        }

        public int LaneTimes
        {
            get
            {
                return this.laneTimes;
            }
            init
            {
                this.laneTimes = value;
            }
        }

		/// <summary>
		/// Positional constructor whose parameter order matches Deconstruct and the ToString order.
		/// Swapping two int arguments here still compiles but yields a different key.
		/// </summary>
		public CarLapsKey(global::System.Int32 Laps, global::System.Int64 Corrections, global::System.Int32 Flags, global::System.Int32 Pits, global::System.Int32 LaneTimes)
		{
			this.laps = Laps;
			this.corrections = Corrections;
			this.flags = Flags;
			this.pits = Pits;
			this.laneTimes = LaneTimes;
		}

		/// <summary>
		/// Produces text such as "CarLapsKey { Laps = 3, Corrections = 0, Flags = 1, Pits = 0,
		/// LaneTimes = 2 }". AppendMembers returns true, so the space before the closing brace is
		/// always added.
		/// </summary>
		public override global::System.String ToString()
		{
			global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
			builder.Append("CarLapsKey");
			builder.Append(" { ");
			if (this.AppendMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		private readonly global::System.Boolean AppendMembers(global::System.Text.StringBuilder builder)
		{
			builder.Append("Laps = ");
			builder.Append(this.Laps.ToString());
			builder.Append(", Corrections = ");
			builder.Append(this.Corrections.ToString());
			builder.Append(", Flags = ");
			builder.Append(this.Flags.ToString());
			builder.Append(", Pits = ");
			builder.Append(this.Pits.ToString());
			builder.Append(", LaneTimes = ");
			builder.Append(this.LaneTimes.ToString());
			return true;
		}

		/// <summary>
		/// Defined through ==, so the two operators can never disagree.
		/// </summary>
		public static global::System.Boolean operator !=(TimingEngine.CarLapsKey l, TimingEngine.CarLapsKey r)
		{
			return !(l == r);
		}

		public static global::System.Boolean operator ==(TimingEngine.CarLapsKey l, TimingEngine.CarLapsKey r)
		{
			// Calls the typed Equals, so neither operand is boxed.
			return l.Equals(r);
		}

		public override global::System.Int32 GetHashCode()
		{
			// Computes h = h * -1521134295 + next for each field in declaration order, and an
			// Int32 hashes to its own value. With Pits = 1 and all else zero, the fold stays 0
			// until Pits gives 1, and the LaneTimes step gives 1 * -1521134295 + 0 = -1521134295.
			// The same number placed in a different field lands at another step of the fold and
			// gives a different hash.
			return (((global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.laps) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int64>.Default.GetHashCode(this.corrections)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.flags)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.pits)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.laneTimes);
		}

		public override global::System.Boolean Equals(global::System.Object obj)
		{
			// Returns false for null and for any other type, including a boxed FieldKey with the
			// same numbers. Otherwise it unboxes and uses the typed comparison.
			return obj is TimingEngine.CarLapsKey && this.Equals((TimingEngine.CarLapsKey)obj);
		}

		public global::System.Boolean Equals(TimingEngine.CarLapsKey other)
		{
			// Checks the fields in declaration order and stops at the first mismatch. All five
			// must match.
			return global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.Equals(this.laps, other.laps) && global::System.Collections.Generic.EqualityComparer<global::System.Int64>.Default.Equals(this.corrections, other.corrections) && global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.Equals(this.flags, other.flags) && global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.Equals(this.pits, other.pits) && global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.Equals(this.laneTimes, other.laneTimes);
		}

		/// <summary>
		/// Allows var (laps, corrections, flags, pits, laneTimes) = key. The out order has to stay
		/// aligned with the constructor.
		/// </summary>
		public void Deconstruct(out global::System.Int32 Laps, out global::System.Int64 Corrections, out global::System.Int32 Flags, out global::System.Int32 Pits, out global::System.Int32 LaneTimes)
		{
			Laps = this.Laps;
			Corrections = this.Corrections;
			Flags = this.Flags;
			Pits = this.Pits;
			LaneTimes = this.LaneTimes;
		}
	}

    /// <summary>
    /// Six-part key whose Laps and Corrections are both 64-bit and which adds ScPeriods and the Sc
    /// flag. All six members must match, so identical counts with Sc true and with Sc false are two
    /// distinct keys.
    /// </summary>
    private readonly struct FieldKey : IEquatable<TimingEngine.FieldKey>
    {
        private readonly long laps;

        private readonly long corrections;

        private readonly int flags;

        private readonly int laneTimes;

        private readonly int scPeriods;

        /// <summary>
        /// Hashes as 1 for true and 0 for false, and it is the last step of the fold, so flipping
        /// it moves the final hash by exactly one.
        /// </summary>
        private readonly bool sc;

        public long Laps
        {
            get
            {
                return this.laps;
            }
            init
            {
                this.laps = value;
            }
        }

        public long Corrections
        {
            get
            {
                return this.corrections;
            }
            init
            {
                this.corrections = value;
            }
        }

        public int Flags
        {
            get
            {
                return this.flags;
            }
            init
            {
                this.flags = value;
            }
        }

        public int LaneTimes
        {
            get
            {
                return this.laneTimes;
            }
            init
            {
                this.laneTimes = value;
            }
        }

        public int ScPeriods
        {
            get
            {
                return this.scPeriods;
            }
            init
            {
                this.scPeriods = value;
            }
        }

        public bool Sc
        {
            get
            {
                return this.sc;
            }
            init
            {
                this.sc = value;
            }
        }

		/// <summary>
		/// Arguments are stored in declaration order. LaneTimes and ScPeriods are both int and sit
		/// side by side, so transposing them compiles but builds another key.
		/// </summary>
		public FieldKey(global::System.Int64 Laps, global::System.Int64 Corrections, global::System.Int32 Flags, global::System.Int32 LaneTimes, global::System.Int32 ScPeriods, global::System.Boolean Sc)
		{
			this.laps = Laps;
			this.corrections = Corrections;
			this.flags = Flags;
			this.laneTimes = LaneTimes;
			this.scPeriods = ScPeriods;
			this.sc = Sc;
		}

		/// <summary>
		/// Booleans print as True or False, giving text such as "FieldKey { Laps = 10, Corrections
		/// = 0, Flags = 0, LaneTimes = 1, ScPeriods = 2, Sc = True }".
		/// </summary>
		public override global::System.String ToString()
		{
			global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
			builder.Append("FieldKey");
			builder.Append(" { ");
			if (this.AppendMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		private readonly global::System.Boolean AppendMembers(global::System.Text.StringBuilder builder)
		{
			builder.Append("Laps = ");
			builder.Append(this.Laps.ToString());
			builder.Append(", Corrections = ");
			builder.Append(this.Corrections.ToString());
			builder.Append(", Flags = ");
			builder.Append(this.Flags.ToString());
			builder.Append(", LaneTimes = ");
			builder.Append(this.LaneTimes.ToString());
			builder.Append(", ScPeriods = ");
			builder.Append(this.ScPeriods.ToString());
			builder.Append(", Sc = ");
			builder.Append(this.Sc.ToString());
			return true;
		}

		public static global::System.Boolean operator !=(TimingEngine.FieldKey l, TimingEngine.FieldKey r)
		{
			return !(l == r);
		}

		public static global::System.Boolean operator ==(TimingEngine.FieldKey l, TimingEngine.FieldKey r)
		{
			// Typed comparison without boxing. The != operator above is its exact negation.
			return l.Equals(r);
		}

		public override global::System.Int32 GetHashCode()
		{
			// Uses the same fold as CarLapsKey over six fields. Here Laps is a long, so its hash
			// is the xor of its two 32-bit halves; small non-negative lap counts still hash to
			// their own value.
			return ((((global::System.Collections.Generic.EqualityComparer<global::System.Int64>.Default.GetHashCode(this.laps) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int64>.Default.GetHashCode(this.corrections)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.flags)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.laneTimes)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.scPeriods)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Boolean>.Default.GetHashCode(this.sc);
		}

		public override global::System.Boolean Equals(global::System.Object obj)
		{
			// Null or any type other than FieldKey yields false before any field is read.
			return obj is TimingEngine.FieldKey && this.Equals((TimingEngine.FieldKey)obj);
		}

		public global::System.Boolean Equals(TimingEngine.FieldKey other)
		{
			// All six members must match, checked in declaration order and stopping at the first
			// difference.
			return global::System.Collections.Generic.EqualityComparer<global::System.Int64>.Default.Equals(this.laps, other.laps) && global::System.Collections.Generic.EqualityComparer<global::System.Int64>.Default.Equals(this.corrections, other.corrections) && global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.Equals(this.flags, other.flags) && global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.Equals(this.laneTimes, other.laneTimes) && global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.Equals(this.scPeriods, other.scPeriods) && global::System.Collections.Generic.EqualityComparer<global::System.Boolean>.Default.Equals(this.sc, other.sc);
		}

		/// <summary>
		/// Hands back the six members in constructor order for positional deconstruction.
		/// </summary>
		public void Deconstruct(out global::System.Int64 Laps, out global::System.Int64 Corrections, out global::System.Int32 Flags, out global::System.Int32 LaneTimes, out global::System.Int32 ScPeriods, out global::System.Boolean Sc)
		{
			Laps = this.Laps;
			Corrections = this.Corrections;
			Flags = this.Flags;
			LaneTimes = this.LaneTimes;
			ScPeriods = this.ScPeriods;
			Sc = this.Sc;
		}
	}

    private readonly partial struct CarSignature : IEquatable<TimingEngine.CarSignature>
    {
        /// <summary>
        /// Nullable, so an absent anchor is null. Equality treats null as different from every
        /// number, including 0.
        /// </summary>
        private readonly double? anchorTod;

        private readonly int anchorLoop;

        private readonly int laps;

        private readonly int lapCount;

        /// <summary>
        /// InPit, PendingIn and PendingOut are three independent flags. Equality needs all three to
        /// match, so any change in one of them gives a different signature.
        /// </summary>
        private readonly bool inPit;

        private readonly bool pendingIn;

        private readonly bool pendingOut;

        private readonly int pos;

        private readonly double? pitMain;

        private readonly double? pitExit;

        /// <summary>
        /// Unlike the pit times, this value cannot be null. It is compared with double.Equals, so
        /// NaN matches NaN here, unlike with the == operator on doubles.
        /// </summary>
        private readonly double lapStart;

        public double? AnchorTod
        {
            get
            {
                return this.anchorTod;
            }
            init
            {
                this.anchorTod = value;
            }
        }

        public int AnchorLoop
        {
            get
            {
                return this.anchorLoop;
            }
            init
            {
                this.anchorLoop = value;
            }
        }

        public int Laps
        {
            get
            {
                return this.laps;
            }
            init
            {
                this.laps = value;
            }
        }

        public int LapCount
        {
            get
            {
                return this.lapCount;
            }
            init
            {
                this.lapCount = value;
            }
        }

        public bool InPit
        {
            get
            {
                return this.inPit;
            }
            init
            {
                this.inPit = value;
            }
        }

        public bool PendingIn
        {
            get
            {
                return this.pendingIn;
            }
            init
            {
                this.pendingIn = value;
            }
        }

        public bool PendingOut
        {
            get
            {
                return this.pendingOut;
            }
            init
            {
                this.pendingOut = value;
            }
        }

        public int Pos
        {
            get
            {
                return this.pos;
            }
            init
            {
                this.pos = value;
            }
        }

        public double? PitMain
        {
            get
            {
                return this.pitMain;
            }
            init
            {
                this.pitMain = value;
            }
        }

        public double? PitExit
        {
            get
            {
                return this.pitExit;
            }
            init
            {
                this.pitExit = value;
            }
        }

        public double LapStart
        {
            get
            {
                return this.lapStart;
            }
            init
            {
                this.lapStart = value;
            }
        }

		/// <summary>
		/// Takes eleven values in declaration order. Laps, LapCount and Pos are all int and PitMain
		/// and PitExit are both double?, so transposing any of them compiles but records a
		/// different state.
		/// </summary>
		public CarSignature(global::System.Double? AnchorTod, global::System.Int32 AnchorLoop, global::System.Int32 Laps, global::System.Int32 LapCount, global::System.Boolean InPit, global::System.Boolean PendingIn, global::System.Boolean PendingOut, global::System.Int32 Pos, global::System.Double? PitMain, global::System.Double? PitExit, global::System.Double LapStart)
		{
			this.anchorTod = AnchorTod;
			this.anchorLoop = AnchorLoop;
			this.laps = Laps;
			this.lapCount = LapCount;
			this.inPit = InPit;
			this.pendingIn = PendingIn;
			this.pendingOut = PendingOut;
			this.pos = Pos;
			this.pitMain = PitMain;
			this.pitExit = PitExit;
			this.lapStart = LapStart;
		}

		/// <summary>
		/// The printed name is "CarSig", not the type name. A null AnchorTod prints as "CarSig {
		/// AnchorTod = , AnchorLoop = 0, ... }".
		/// </summary>
		public override global::System.String ToString()
		{
			global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
			builder.Append("CarSig");
			builder.Append(" { ");
			if (this.AppendMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		private readonly global::System.Boolean AppendMembers(global::System.Text.StringBuilder builder)
		{
			builder.Append("AnchorTod = ");
			// A nullable with no value prints as an empty string, so a missing value shows nothing
			// after the equals sign.
			builder.Append(this.AnchorTod.ToString());
			builder.Append(", AnchorLoop = ");
			builder.Append(this.AnchorLoop.ToString());
			builder.Append(", Laps = ");
			builder.Append(this.Laps.ToString());
			builder.Append(", LapCount = ");
			builder.Append(this.LapCount.ToString());
			builder.Append(", InPit = ");
			builder.Append(this.InPit.ToString());
			builder.Append(", PendingIn = ");
			builder.Append(this.PendingIn.ToString());
			builder.Append(", PendingOut = ");
			builder.Append(this.PendingOut.ToString());
			builder.Append(", Pos = ");
			builder.Append(this.Pos.ToString());
			builder.Append(", PitMain = ");
			builder.Append(this.PitMain.ToString());
			builder.Append(", PitExit = ");
			builder.Append(this.PitExit.ToString());
			builder.Append(", LapStart = ");
			// Doubles format with the current thread culture, so the same signature can print 1.5
			// on one machine and 1,5 on another.
			builder.Append(this.LapStart.ToString());
			return true;
		}

		public static global::System.Boolean operator !=(TimingEngine.CarSignature l, TimingEngine.CarSignature r)
		{
			return !(l == r);
		}

		public static global::System.Boolean operator ==(TimingEngine.CarSignature l, TimingEngine.CarSignature r)
		{
			return l.Equals(r);
		}

		public override global::System.Int32 GetHashCode()
		{
			// Folds all eleven fields in declaration order. A null nullable hashes to 0, the same
			// as a stored 0.0, so those two share a hash while Equals still keeps them apart.
			return (((((((((global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.GetHashCode(this.anchorTod) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.anchorLoop)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.laps)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.lapCount)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Boolean>.Default.GetHashCode(this.inPit)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Boolean>.Default.GetHashCode(this.pendingIn)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Boolean>.Default.GetHashCode(this.pendingOut)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.pos)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.GetHashCode(this.pitMain)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.GetHashCode(this.pitExit)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Double>.Default.GetHashCode(this.lapStart);
		}

		public override global::System.Boolean Equals(global::System.Object obj)
		{
			// Unboxes and defers to the typed Equals that IEquatable requires. Null or a different
			// type returns false.
			return obj is TimingEngine.CarSignature && this.Equals((TimingEngine.CarSignature)obj);
		}
	}

    private readonly partial struct Runner : IEquatable<TimingEngine.Runner>
    {
		/// <summary>
		/// Track is appended as the string itself, so a null Track adds nothing after "Track = ",
		/// while Pos and Tod go through ToString.
		/// </summary>
		private readonly global::System.Boolean AppendMembers(global::System.Text.StringBuilder builder)
		{
			builder.Append("Pos = ");
			builder.Append(this.Pos.ToString());
			builder.Append(", Tod = ");
			builder.Append(this.Tod.ToString());
			builder.Append(", Track = ");
			builder.Append(this.Track);
			return true;
		}

		/// <summary>
		/// Built on ==, so equality and inequality always agree.
		/// </summary>
		public static global::System.Boolean operator !=(TimingEngine.Runner l, TimingEngine.Runner r)
		{
			return !(l == r);
		}

		public static global::System.Boolean operator ==(TimingEngine.Runner l, TimingEngine.Runner r)
		{
			return l.Equals(r);
		}

		public override global::System.Int32 GetHashCode()
		{
			// String hashes are randomized per process on .NET, so this hash differs between runs
			// and cannot be stored or compared across processes. Within one process, equal runners
			// always hash alike.
			return (global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.pos) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Double>.Default.GetHashCode(this.tod)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.String>.Default.GetHashCode(this.track);
		}

		public override global::System.Boolean Equals(global::System.Object obj)
		{
			return obj is TimingEngine.Runner && this.Equals((TimingEngine.Runner)obj);
		}

		public global::System.Boolean Equals(TimingEngine.Runner other)
		{
			// Track is compared with the default string comparer, which is ordinal and
			// case-sensitive, so "A" and "a" differ and two null tracks match.
			return global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.Equals(this.pos, other.pos) && global::System.Collections.Generic.EqualityComparer<global::System.Double>.Default.Equals(this.tod, other.tod) && global::System.Collections.Generic.EqualityComparer<global::System.String>.Default.Equals(this.track, other.track);
		}

		/// <summary>
		/// Returns Pos, Tod and Track in that order for positional deconstruction.
		/// </summary>
		public void Deconstruct(out global::System.Int32 Pos, out global::System.Double Tod, out global::System.String Track)
		{
			Pos = this.Pos;
			Tod = this.Tod;
			Track = this.Track;
		}
	}

    /// <summary>
    /// Sealed reference record of per-car lap figures, with equality by value over all seven
    /// members plus the runtime type. Two separate instances with the same numbers compare ==, and
    /// Clone returns such an equal copy.
    /// </summary>
    private sealed class LapStats : IEquatable<TimingEngine.LapStats>
    {
        /// <summary>
        /// Each nullable figure may be null, and in comparisons null equals only null, never 0.
        /// </summary>
        private readonly double? median3;

        private readonly double? best;

        private readonly double? sigmaRaw;

        /// <summary>
        /// The one figure here that cannot be null. Zero is its default.
        /// </summary>
        private readonly int flying;

        private readonly double? lastOut;

        private readonly double? lastPit;

        private readonly double? trimmed;

        public double? Median3
        {
            get
            {
                return this.median3;
            }
            init
            {
                this.median3 = value;
            }
        }

        public double? Best
        {
            get
            {
                return this.best;
            }
            init
            {
                this.best = value;
            }
        }

        public double? SigmaRaw
        {
            get
            {
                return this.sigmaRaw;
            }
            init
            {
                this.sigmaRaw = value;
            }
        }

        public int Flying
        {
            get
            {
                return this.flying;
            }
            init
            {
                this.flying = value;
            }
        }

        public double? LastOut
        {
            get
            {
                return this.lastOut;
            }
            init
            {
                this.lastOut = value;
            }
        }

        public double? LastPit
        {
            get
            {
                return this.lastPit;
            }
            init
            {
                this.lastPit = value;
            }
        }

        public double? Trimmed
        {
            get
            {
                return this.trimmed;
            }
            init
            {
                this.trimmed = value;
            }
        }

		/// <summary>
		/// Trimmed is optional and defaults to null, so a caller passing six arguments gets a
		/// LapStats whose Trimmed is null.
		/// </summary>
		public LapStats(global::System.Double? Median3, global::System.Double? Best, global::System.Double? SigmaRaw, global::System.Int32 Flying, global::System.Double? LastOut, global::System.Double? LastPit, global::System.Double? Trimmed = default(global::System.Double?))
		{
			this.median3 = Median3;
			this.best = Best;
			this.sigmaRaw = SigmaRaw;
			this.flying = Flying;
			this.lastOut = LastOut;
			this.lastPit = LastPit;
			this.trimmed = Trimmed;
		}

		/// <summary>
		/// Always this sealed type. It is mixed into the hash first and checked in Equals before
		/// any field.
		/// </summary>
		private global::System.Type EqualityContract
		{
			get
			{
				return typeof(TimingEngine.LapStats);
			}
		}

		/// <summary>
		/// Null figures print empty, giving text such as "LapStats { Median3 = 61.2, Best = ,
		/// SigmaRaw = , Flying = 0, ... }". Numbers follow the current culture.
		/// </summary>
		public override global::System.String ToString()
		{
			global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
			builder.Append("LapStats");
			builder.Append(" { ");
			if (this.AppendMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		private global::System.Boolean AppendMembers(global::System.Text.StringBuilder builder)
		{
			// Throws InsufficientExecutionStackException instead of overflowing when printing runs
			// deep on the stack, as it can when this record is printed inside CarLaps.
			global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Median3 = ");
			builder.Append(this.Median3.ToString());
			builder.Append(", Best = ");
			builder.Append(this.Best.ToString());
			builder.Append(", SigmaRaw = ");
			builder.Append(this.SigmaRaw.ToString());
			builder.Append(", Flying = ");
			builder.Append(this.Flying.ToString());
			builder.Append(", LastOut = ");
			builder.Append(this.LastOut.ToString());
			builder.Append(", LastPit = ");
			builder.Append(this.LastPit.ToString());
			builder.Append(", Trimmed = ");
			builder.Append(this.Trimmed.ToString());
			return true;
		}

		public static global::System.Boolean operator !=(TimingEngine.LapStats l, TimingEngine.LapStats r)
		{
			return !(l == r);
		}

		public static global::System.Boolean operator ==(TimingEngine.LapStats l, TimingEngine.LapStats r)
		{
			// The reference check first covers both-null and same-instance. A null left side with
			// a non-null right returns false without calling Equals, and a null right side is
			// rejected inside Equals.
			return (object)l == r || (object)l != null && l.Equals(r);
		}

		public override global::System.Int32 GetHashCode()
		{
			// Starts the fold from the hash of EqualityContract and then folds the seven members.
			// Null figures contribute 0, like a stored 0.0.
			return ((((((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.GetHashCode(this.median3)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.GetHashCode(this.best)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.GetHashCode(this.sigmaRaw)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.GetHashCode(this.flying)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.GetHashCode(this.lastOut)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.GetHashCode(this.lastPit)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.GetHashCode(this.trimmed);
		}

		public override global::System.Boolean Equals(global::System.Object obj)
		{
			// The as cast yields null for any other type, and the typed Equals then returns false.
			return this.Equals(obj as TimingEngine.LapStats);
		}

		public global::System.Boolean Equals(TimingEngine.LapStats other)
		{
			// Checks same reference, then non-null, then same runtime type, then each member in
			// declaration order, stopping at the first mismatch.
			return (object)this == other || ((object)other != null && this.EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.Equals(this.median3, other.median3) && global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.Equals(this.best, other.best) && global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.Equals(this.sigmaRaw, other.sigmaRaw) && global::System.Collections.Generic.EqualityComparer<global::System.Int32>.Default.Equals(this.flying, other.flying) && global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.Equals(this.lastOut, other.lastOut) && global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.Equals(this.lastPit, other.lastPit) && global::System.Collections.Generic.EqualityComparer<global::System.Double?>.Default.Equals(this.trimmed, other.trimmed));
		}

		/// <summary>
		/// Builds a new instance through the private copy constructor. Every member is a value or a
		/// nullable value, so the copy shares no state and compares equal to this one.
		/// </summary>
		public TimingEngine.LapStats Clone()
		{
			return new TimingEngine.LapStats(this);
		}

		/// <summary>
		/// Copies every field one to one. It is private, so outside this type copies come only from
		/// Clone.
		/// </summary>
		private LapStats(TimingEngine.LapStats original)
		{
			this.median3 = original.median3;
			this.best = original.best;
			this.sigmaRaw = original.sigmaRaw;
			this.flying = original.flying;
			this.lastOut = original.lastOut;
			this.lastPit = original.lastPit;
			this.trimmed = original.trimmed;
		}

		/// <summary>
		/// Hands out the seven members in constructor order, Trimmed last.
		/// </summary>
		public void Deconstruct(out global::System.Double? Median3, out global::System.Double? Best, out global::System.Double? SigmaRaw, out global::System.Int32 Flying, out global::System.Double? LastOut, out global::System.Double? LastPit, out global::System.Double? Trimmed)
		{
			Median3 = this.Median3;
			Best = this.Best;
			SigmaRaw = this.SigmaRaw;
			Flying = this.Flying;
			LastOut = this.LastOut;
			LastPit = this.LastPit;
			Trimmed = this.Trimmed;
		}
	}

    /// <summary>
    /// Sealed record pairing two mutable lists of lap values with a LapStats. Equality compares the
    /// list references, not their contents, while Stats is compared by value.
    /// </summary>
    private sealed class CarLaps : IEquatable<TimingEngine.CarLaps>
    {
        /// <summary>
        /// The reference is fixed by readonly, but items can still be added or removed through it
        /// by any holder of the same list.
        /// </summary>
        private readonly List<double> flying;

        private readonly List<double> exitOuts;

        private readonly TimingEngine.LapStats stats;

        public List<double> Flying
        {
            get
            {
                return this.flying;
            }
            init
            {
                this.flying = value;
            }
        }

        public List<double> ExitOuts
        {
            get
            {
                return this.exitOuts;
            }
            init
            {
                this.exitOuts = value;
            }
        }

        public TimingEngine.LapStats Stats
        {
            get
            {
                return this.stats;
            }
            init
            {
                this.stats = value;
            }
        }

		/// <summary>
		/// Stores the given lists directly without copying, so later changes the caller makes to
		/// them show through this record.
		/// </summary>
		public CarLaps(global::System.Collections.Generic.List<global::System.Double> Flying, global::System.Collections.Generic.List<global::System.Double> ExitOuts, TimingEngine.LapStats Stats)
		{
			this.flying = Flying;
			this.exitOuts = ExitOuts;
			this.stats = Stats;
		}

		private global::System.Type EqualityContract
		{
			get
			{
				return typeof(TimingEngine.CarLaps);
			}
		}

		/// <summary>
		/// Prints "CarLaps { Flying = ..., ExitOuts = ..., Stats = LapStats { ... } }", so the
		/// nested Stats text appears inside the braces.
		/// </summary>
		public override global::System.String ToString()
		{
			global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
			builder.Append("CarLaps");
			builder.Append(" { ");
			if (this.AppendMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		private global::System.Boolean AppendMembers(global::System.Text.StringBuilder builder)
		{
			// Lists print through their default ToString, which gives the list type name rather
			// than the lap values. Stats prints as a nested LapStats block, and the stack check
			// here guards that nesting.
			global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Flying = ");
			builder.Append(this.Flying);
			builder.Append(", ExitOuts = ");
			builder.Append(this.ExitOuts);
			builder.Append(", Stats = ");
			builder.Append(this.Stats);
			return true;
		}

		public static global::System.Boolean operator !=(TimingEngine.CarLaps l, TimingEngine.CarLaps r)
		{
			return !(l == r);
		}

		public static global::System.Boolean operator ==(TimingEngine.CarLaps l, TimingEngine.CarLaps r)
		{
			// Same null handling as LapStats: same reference or both null is true, and a null left
			// operand with a non-null right is false.
			return (object)l == r || (object)l != null && l.Equals(r);
		}

		public override global::System.Int32 GetHashCode()
		{
			// A list hashes by reference, so adding laps to Flying or ExitOuts changes neither
			// this hash nor equality. Stats adds its value hash, and a null Stats contributes 0.
			return ((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::System.Double>>.Default.GetHashCode(this.flying)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::System.Double>>.Default.GetHashCode(this.exitOuts)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<TimingEngine.LapStats>.Default.GetHashCode(this.stats);
		}

		public override global::System.Boolean Equals(global::System.Object obj)
		{
			// Any non-CarLaps argument becomes null through as and compares unequal.
			return this.Equals(obj as TimingEngine.CarLaps);
		}

		public global::System.Boolean Equals(TimingEngine.CarLaps other)
		{
			// Two CarLaps built from equal numbers but separate List instances are not equal. They
			// match only with the very same list objects and an equal Stats.
			return (object)this == other || ((object)other != null && this.EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::System.Double>>.Default.Equals(this.flying, other.flying) && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::System.Double>>.Default.Equals(this.exitOuts, other.exitOuts) && global::System.Collections.Generic.EqualityComparer<TimingEngine.LapStats>.Default.Equals(this.stats, other.stats));
		}

		/// <summary>
		/// Shallow copy: the clone points at the same Flying and ExitOuts lists and the same Stats
		/// object. A change to a list through one is seen through the other, and the clone compares
		/// equal to the original.
		/// </summary>
		public TimingEngine.CarLaps Clone()
		{
			return new TimingEngine.CarLaps(this);
		}

		/// <summary>
		/// Assigns the three references as they are and copies nothing inside them.
		/// </summary>
		private CarLaps(TimingEngine.CarLaps original)
		{
			this.flying = original.flying;
			this.exitOuts = original.exitOuts;
			this.stats = original.stats;
		}

		/// <summary>
		/// Hands out the stored list references themselves, not copies, so changes made through
		/// them reach this record.
		/// </summary>
		public void Deconstruct(out global::System.Collections.Generic.List<global::System.Double> Flying, out global::System.Collections.Generic.List<global::System.Double> ExitOuts, out TimingEngine.LapStats Stats)
		{
			Flying = this.Flying;
			ExitOuts = this.ExitOuts;
			Stats = this.Stats;
		}
	}
}
