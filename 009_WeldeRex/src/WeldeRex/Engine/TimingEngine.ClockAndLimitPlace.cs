/*
 * Gives the timing engine a shared empty clock state and a limit-place value.
 */
namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    private sealed partial record ClockState
    {
        public static readonly ClockState Empty = new("", null, null, null, null, null, 0);
    }

    /// <summary>
    /// Equality compares all four fields by value.
    /// </summary>
    private record struct LimitPlace(int? LoopId, string Turn, string Located, int? Sector);
}
