namespace WeldeRex.Contracts.Events
{
    /// <summary>
    /// Meeting-level parameters for the Live Timing session.
    /// </summary>
    public sealed record MeetingInfo
    {
        public string Description { get; init; } = "";
        public int? DateSerial { get; init; }
        public string Date { get; init; } = "";
        public string TimingBy { get; init; } = "";
        /// <summary>
        /// Both offset parts are nullable so a missing value stays distinct from a zero offset;
        /// read them together.
        /// </summary>
        public int? GmtHours { get; init; }
        public int? GmtMinutes { get; init; }
    }
}
