namespace WeldeRex.Connectors.IRacing.Maps;

// One corner of a track: its turn number, where it falls on the lap, its name, the other names
// it goes by, and which way it turns. CornerNames.For builds the list of these for a track, and
// CornerNames.Near picks the one a car is at.
public sealed record Corner(
    int Turn,
    double LapFraction,
    string? Name,
    System.Collections.Generic.IReadOnlyList<string> Aliases,
    string? Direction)
    {
        /// <summary>
        /// Defers to CornerNames.Label so a corner's label always matches the wording used
        /// elsewhere on the dashboard.
        /// </summary>
        public string Label(string style) => Maps.CornerNames.Label(Turn, Name, style);
    }
