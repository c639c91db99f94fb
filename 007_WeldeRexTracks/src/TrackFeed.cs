using System.Globalization;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Tracks;

/// <summary>
/// The timing feed's Track record as the track layer reads it: code, name, lap length in metres,
/// the loops, the pit lane's figures and the track-limit loops.
/// </summary>
public sealed record TrackFeed
{
    public string Code { get; init; } = "";

    public string Name { get; init; } = "";

    /// <summary>Lap length in metres; null when the feed sends none.</summary>
    public double? LengthMetres { get; init; }

    public IReadOnlyList<FeedLoop> Loops { get; init; } = Array.Empty<FeedLoop>();

    /// <summary>Pit entry, pit line and pit exit as lap distances in metres from the control line.</summary>
    public double? PitEntry { get; init; }
    public double? PitExit { get; init; }
    public double? PitLine { get; init; }

    /// <summary>Pit lane length in metres and speed limit in km/h.</summary>
    public double? PitLength { get; init; }
    public double? PitSpeedKmh { get; init; }

    /// <summary>Natsoft's raw FromMain where it differs from the lap distance read from it; else null.</summary>
    public double? PitEntrySent { get; init; }
    public double? PitLineSent { get; init; }
    public double? PitExitSent { get; init; }

    public IReadOnlyList<TrackLimitLoop> CurbHops { get; init; } = Array.Empty<TrackLimitLoop>();
    public IReadOnlyList<TrackLimitLoop> ShortCuts { get; init; } = Array.Empty<TrackLimitLoop>();

    /// <summary>Every value above as one string: two records with the same signature say the same.</summary>
    public string Signature => string.Join("|",
        Code, Name, F(LengthMetres),
        string.Join(";", Loops.Select(l => $"{l.Id},{l.Type},{l.PassType},{l.FromMain}")),
        F(PitEntry), F(PitExit), F(PitLine), F(PitLength), F(PitSpeedKmh),
        F(PitEntrySent), F(PitLineSent), F(PitExitSent),
        string.Join(";", CurbHops.Select(l => $"{l.Id},{l.Description}")),
        string.Join(";", ShortCuts.Select(l => $"{l.Id},{l.Description}")));

    /// <summary>
    /// The record a Track header carries: length km to metres, each pit line's lap distance, with
    /// the raw FromMain kept where it differs. Zero and negative pit figures count as absent.
    /// </summary>
    public static TrackFeed From(TrackInfo track) => new()
    {
        Code = track.Code.Trim(),
        Name = track.Name.Trim(),
        LengthMetres = track.LengthKm > 0 ? Math.Round(track.LengthKm.Value * 1000, 1) : null,
        Loops = track.Loops.Select(l => new FeedLoop(l.Id, l.Type,
            int.TryParse(l.PassType, NumberStyles.Integer, CultureInfo.InvariantCulture, out var passType) ? passType : null,
            l.FromMainMetres)).ToList(),
        PitEntry = Positive(track.PitEntry?.LapMetres),
        PitExit = Positive(track.PitExit?.LapMetres),
        PitLine = Positive(track.PitMain?.LapMetres),
        PitLength = Positive(track.PitLengthMetres),
        PitSpeedKmh = double.TryParse(track.PitSpeed, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) && speed > 0 ? speed : null,
        PitEntrySent = Sent(track.PitEntry),
        PitLineSent = Sent(track.PitMain),
        PitExitSent = Sent(track.PitExit),
        CurbHops = track.CurbHops,
        ShortCuts = track.ShortCuts,
    };

    /// <summary>The name a loop type goes by on the map: Int1 and Int2 close sectors 1 and 2.</summary>
    public static string LabelFor(string loopType) => loopType.Trim().ToUpperInvariant() switch
    {
        "INT1" => "S1",
        "INT2" => "S2",
        _ => loopType,
    };

    private static double? Positive(int? metres) => metres is > 0 ? metres.Value : null;

    private static double? Sent(PitLine? line) =>
        line?.FromMainMetres is { } raw && raw != line.LapMetres ? raw : null;

    private static string F(double? v) => v?.ToString("R", CultureInfo.InvariantCulture) ?? "";
}
