/*
 * Mutable per-competitor tracking state: identity, session definition, virtual sector loops and
 * timing progress. Key prefixes the code, so "42" gives "iRacing-42". The MinValue starts make any
 * real clock second or classification time compare greater on first use.
 */
using WeldeRex.Connectors.IRacing.Decoding;
using WeldeRex.Connectors.IRacing.Session;

namespace App.Parsing;

internal sealed class CompetitorState
{
    public int Num { get; init; }
    public int Uid { get; init; }
    public required SimSessionDef Def { get; set; }
    public string Code { get; init; } = "";
    public string Key => "iRacing-" + Code;
    public double Base { get; set; }
    public required VirtualLoops Loops { get; init; }
    public double JoinedAt { get; init; }
    public double LastTod { get; set; }
    public HashSet<int> JoinDecided { get; } = new();
    /// <summary>
    /// Delegates to Def, so replacing Def can change this value.
    /// </summary>
    public bool IsRace => Def.IsRace;
    public string Status { get; set; } = "";
    public string Sub { get; set; } = "";
    public double? GreenTod { get; set; }
    public long LastClockSecond { get; set; } = long.MinValue;
    public double LastClassificationT { get; set; } = double.MinValue;
    public double SessionBest { get; set; }
    public List<(int, double)> RaceCrossings { get; } = new();
}
