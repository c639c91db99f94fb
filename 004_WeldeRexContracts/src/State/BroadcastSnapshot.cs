using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

/// <summary>The live-broadcast ToGo block carried on <c>StateSnapshot</c>. The driver view
/// <b>already includes</b> the session override — no second computation host- or client-side
/// (Grid Info-Panel-spec §6).</summary>
public sealed record ToGoView
{
    public string Mode { get; init; } = "";
    public int LapsToComplete { get; init; }
    public int LapsToCompleteMax { get; init; }
    /// <summary>
    /// The driver view's lap counts already include the session override, so clients display them
    /// without recomputing.
    /// </summary>
    public int Flying { get; set; }
    /// <summary>The leader is on the line (low-confidence out-lap) → "1 flying + outside chance of +1".</summary>
    public bool OutLap { get; set; }
    /// <summary>A driver view is sent to decide NOW instead of waiting for the line.</summary>
    public bool SendNow { get; set; }
    /// <summary>Engine ↔ binding-PDF divergence → the always-on top banner.</summary>
    public bool InDoubt { get; set; }
    /// <summary>Drivable rule-violation margin τ [s]; null without a rule run / no SC pace.</summary>
    public double? MarginS { get; set; }
    /// <summary>τ crossing a lap boundary → dominates the watch display.</summary>
    public double? TLineS { get; set; }
    public double? LapS { get; set; }
    /// <summary>
    /// Each timing input is paired with a source string naming where its value came from; the
    /// string defaults to empty, so a missing source is "" and never null.
    /// </summary>
    public string LapSource { get; set; } = "";
    /// <summary>null until an empirical out-lap exists (a hard point default is refused).</summary>
    public double? OutLapS { get; set; }
    public string OutLapSource { get; set; } = "";
    public double? PitLaneS { get; set; }
    public string PitLaneSource { get; set; } = "";
    public double? SigmaS { get; set; }
    public string SigmaSource { get; set; } = "";
    public double? PaceMarginS { get; set; }
    public string PaceMarginSource { get; set; } = "";
    public bool ScPace { get; set; }
    public bool Lapped { get; set; }
    public bool PlusOneRule { get; set; }
    public int? LapsIfSc { get; set; }
    public double? ScRisk { get; init; }
    public bool Estimated { get; set; }
    /// <summary>The echoed session overrides ("engine+override" is shown in the UI, distinguishable from "engine").</summary>
    public ToGoOverridesView Overrides { get; set; } = new();
}

/// <summary>Session overrides echoed on the driver view; null where the engine value is used.</summary>
public sealed record ToGoOverridesView
{
    /// <summary>
    /// Each field is null when the engine value stands, so a non-null value here means the matching
    /// driver-view field carries the override.
    /// </summary>
    public double? LapS { get; init; }
    public double? OutLapS { get; init; }
    public double? PitLaneS { get; init; }
    public double? SigmaS { get; init; }
    public double? PaceMarginS { get; init; }
}

/// <summary>Roll-up of the session overrides (driver view) + inputs-quality (strategy view).</summary>
public sealed record ToGoSessionView
{
    public string Mode { get; init; } = "";
    public double? FlagTod { get; init; }
    public bool Final { get; init; }
    /// <summary>
    /// Rows default to empty collections, so a session with no overrides or quality data serialises
    /// as empty arrays rather than null.
    /// </summary>
    public IReadOnlyList<ToGoAssumptionRow> Assumptions { get; init; } = [];
    public IReadOnlyList<ToGoQualityRow> Quality { get; init; } = [];
}
