namespace WeldeRex.Contracts.State
{
    /// <summary>
    /// What counts as a clean, rankable lap — ONE definition, shared by the hub's
    /// RankedBestX collections and the WASM timing-state table's own per-lap flags,
    /// so those two surfaces can never disagree about what a lap's own colour/rank means.
    ///
    /// "Clean" = a positive lap time that isn't excluded by any lap-level status flag:
    /// not invalid, not time-derived, not an in-lap or out-lap, and not run under
    /// safety car or red flag.
    /// </summary>
    public static class LapRules
    {
        /// <summary>
        /// Time must be non-null and strictly positive, since a null, zero or negative time never
        /// counts. Any single true flag also disqualifies the lap.
        /// </summary>
        public static bool IsClean(double? time, bool invalid, bool timeDerived, bool inLap, bool outLap, bool sc, bool red)
        {
            return time is > 0
                   && !invalid
                   && !timeDerived
                   && !inLap
                   && !outLap
                   && !sc
                   && !red;
        }

        /// <summary>
        /// Passes every LapView field to the overload above, so any change to the rule belongs
        /// there, keeping both callers in agreement.
        /// </summary>
        public static bool IsClean(LapView lap)
        {
            return IsClean(lap.Time, lap.Invalid, lap.TimeDerived, lap.InLap, lap.OutLap, lap.Sc, lap.Red);
        }
    }
}
