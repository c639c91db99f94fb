namespace WeldeRex.Contracts.State;

/// <summary>The whole-track map intelligence view: every circuit of whatever track family
/// a project's outlines resolve to — the primary circuit plus any alternate or redraw
/// circuit — as dense display figures in one chart coordinate space, with the reconciled
/// metadata any view needs.</summary>
public sealed record TrackMapView
{
    /// <summary>Resolved track-family code.</summary>
    public string Code { get; init; } = "";

    /// <summary>Track name.</summary>
    public string Name { get; init; } = "";

    /// <summary>The track file the view is built from.</summary>
    public string? File { get; init; }

    /// <summary>How the file match was made — <c>none</c> until matched.</summary>
    public string MatchedBy { get; init; } = "none";

    /// <summary>The matched name term.</summary>
    public string? MatchedValue { get; init; }

    /// <summary>The track's primary telemetry code.</summary>
    public string? PrimaryCode { get; init; }

    /// <summary>Venue from the file (display only).</summary>
    public string? Venue { get; init; }

    /// <summary>When this track joined the catalogue.</summary>
    public string? CodeAdded { get; init; }

    /// <summary>True when file name matching found multiple names; none were matched.</summary>
    public bool Ambiguous { get; init; }

    /// <summary>The keying primary sense's loop length in metres.</summary>
    public double LengthM { get; init; }

    /// <summary>Loop length ÷ chart arclength — the chart-unit distance factor the client
    /// applies to server-fed member distances.</summary>
    public double LengthScale { get; init; } = 1.0;

    /// <summary>True when the file has real circuit geometry.</summary>
    public bool HasOutline { get; init; }

    /// <summary>True when the file vouches for a track map; false = unverified sketch.</summary>
    public bool Calibrated { get; init; }

    /// <summary>Where the start/finish position came from; "estimated" by default.</summary>
    public string StartFinishSource { get; init; } = "estimated";

    /// <summary>Primary-sense track-distance of that start/finish position; 0 when none.</summary>
    public double StartFinishD { get; init; }

    /// <summary><c>RaceRight</c> or <c>RaceLeft</c>.</summary>
    public string? Direction { get; init; }

    /// <summary>Dense [x, y] polyline of the primary circuit, chart units.</summary>
    public IReadOnlyList<double[]> Outline { get; init; } = Array.Empty<double[]>();

    /// <summary>Chart-space bounds of the view.</summary>
    public IReadOnlyList<double> Bounds { get; init; } = Array.Empty<double>();

    /// <summary>Pit-lane polyline as [x, y] points in chart units.</summary>
    public IReadOnlyList<double[]> PitPath { get; init; } = Array.Empty<double[]>();

    /// <summary>Track-distance of the pit entry, when known.</summary>
    public double? PitEntryD { get; init; }

    /// <summary>Track-distance of the pit exit, when known.</summary>
    public double? PitExitD { get; init; }

    /// <summary>Side of the track the pit lane sits on.</summary>
    public string? PitSide { get; init; }

    /// <summary>Pit-lane length in metres, when known.</summary>
    public double? PitLengthM { get; init; }

    /// <summary>Pit-lane speed limit in km/h, when known.</summary>
    public double? PitSpeedKmh { get; init; }

    /// <summary>Time lost entering and leaving the pit lane, in seconds, when known.</summary>
    public double? PitEntryExitLossS { get; init; }

    /// <summary>Every renderable circuit of the family, primary first; empty when no
    /// circuit carries a drawable outline. The view's Bounds span the union.</summary>
    public IReadOnlyList<CircuitFigure> Figures { get; init; } = Array.Empty<CircuitFigure>();

    /// <summary>Route-circuit figures, display-only.</summary>
    public IReadOnlyList<CircuitFigure> CircuitFigures { get; init; } = Array.Empty<CircuitFigure>();

    /// <summary>Timing loops of the track.</summary>
    public IReadOnlyList<TrackMapLoop> Loops { get; init; } = Array.Empty<TrackMapLoop>();

    /// <summary>The finish line, when the file carries one.</summary>
    public TrackMapLine? FinishLine { get; init; }

    /// <summary>Sector-boundary reference lines.</summary>
    public IReadOnlyList<TrackMapLine> SectorLines { get; init; } = Array.Empty<TrackMapLine>();

    /// <summary>Speed cameras.</summary>
    public IReadOnlyList<TrackMapScLine> ScLines { get; init; } = Array.Empty<TrackMapScLine>();

    /// <summary>Corner markers.</summary>
    public IReadOnlyList<TrackMapCorner> Corners { get; init; } = Array.Empty<TrackMapCorner>();

    /// <summary>Detection-beam spans.</summary>
    public IReadOnlyList<TrackMapDetectionLoop> DetectionLoops { get; init; } = Array.Empty<TrackMapDetectionLoop>();

    /// <summary>Map element Attribution text.</summary>
    public string? Attribution { get; init; }

    /// <summary>Human-readable notes from file intelligence.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

/// <summary>One timing loop on the track.</summary>
public sealed record TrackMapLoop
{
    /// <summary>Loop id.</summary>
    public int Id { get; init; }

    /// <summary>Loop type.</summary>
    public string Type { get; init; } = "";

    /// <summary>Display label.</summary>
    public string Label { get; init; } = "";

    /// <summary>Track-distance metres along the primary sense.</summary>
    public double D { get; init; }

    /// <summary>Track-distance as given in the track file, when present.</summary>
    public double? FileD { get; init; }

    /// <summary>True when the loop is live.</summary>
    public bool Live { get; init; }

    /// <summary>Optional note.</summary>
    public string? Note { get; init; }
}
