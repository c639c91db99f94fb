/*
 * Immutable replay index entry; Session and Laps default to empty values, so they are never null
 * when left unset.
 */
namespace WeldeRex.Server.Timing;

public sealed record ReplayIndexKeyframe
{
    public double? Tod { get; init; }
    public int Record { get; init; }
    public string Session { get; init; } = "";
    public IReadOnlyDictionary<string, int> Laps { get; init; } = new Dictionary<string, int>();
    public string? Leader { get; init; }
}
