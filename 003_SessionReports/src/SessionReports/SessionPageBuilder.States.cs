using WeldeRex.Reports.Analysis;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
    /// <summary>What the qualifying table's summary figures read: the timed rows, the session and all rows.</summary>
    private struct PageState
    {
        public List<QualiRow> timed;
        public QualiSession Session;
        public IReadOnlyList<QualiRow> Rows;
    }

    /// <summary>The drivers of the pit-work page with their summed time.</summary>
    private struct DriverGainState
    {
        public List<(ScDriver Driver, double KpiT)> Rows;
    }

    /// <summary>The cars a figure is collected over.</summary>
    private struct CarState
    {
        public IEnumerable<CarSummary> cars;
    }

    /// <summary>The green stops of one car on the pit-loss page.</summary>
    private struct PitStopState
    {
        public List<PitLossStop> Stops;
    }
}
