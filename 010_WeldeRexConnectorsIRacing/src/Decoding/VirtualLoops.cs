using System.Globalization;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.IRacing.Decoding;

/// <summary>Punto virtual de cruce: fracción del circuito, tipo y clave de tiempos.</summary>
public sealed record VirtualLoop(int Id, double Pct, string Type, string PassType, int FromMainMetres);

/// <summary>
/// Puntos virtuales de cruce para medir sectores en circuitos cerrados.
/// Se crean en los inicios de sector ya declarados y se completan hasta segmentos ≤ 0.1.
/// Jerarquía porcentual: Start/Finish, Int1, Int2 (≈1/3 y 2/3 del circuito).
/// </summary>
public sealed class VirtualLoops
{
    /// <summary>
    /// Fraction of a lap; no generated segment between two declared bounds is longer than this.
    /// </summary>
    public const double MaxSegment = 0.1;

    /// <summary>Todos los puntos, orden ascendente, sin el de salida (0.0=Start/Finish).</summary>
    public IReadOnlyList<VirtualLoop> Loops { get; }

    /// <summary>Id (1-based) de Int1 y Int2; 0 si el circuito no lo permite (pocos puntos).</summary>
    public int Int1Id { get; }
    public int Int2Id { get; }

    private VirtualLoops(IReadOnlyList<VirtualLoop> loops, int int1, int int2)
        => (Loops, Int1Id, Int2Id) = (loops, int1, int2);

    public static VirtualLoops Build(IReadOnlyList<double> sectorStarts, double lengthKm)
    {
        // Secciones internas declaradas (descartando 0 y 1) + sentinela final.
        var starts = sectorStarts.Where(p => p > 0.005 && p < 0.995).Distinct().Order().ToList();
        var points = new List<(double Pct, bool Declared)>();
        var bounds = new List<double> { 0.0 };
        bounds.AddRange(starts);
        bounds.Add(1.0);
        for (var i = 0; i < bounds.Count - 1; i++)
        {
            var a = bounds[i];
            var b = bounds[i + 1];
            // The 1e-9 epsilon stops float error from adding an extra segment, e.g. a 0.3 gap
            // splits into 3 segments, not 4.
            var segs = Math.Max(1, (int)Math.Ceiling((b - a) / MaxSegment - 1e-9));
            for (var k = 1; k < segs; k++)
                points.Add((a + (b - a) * k / segs, false));
            // The 1.0 sentinel is never added as a point, so the start/finish line is left out of
            // Loops.
            if (b < 1.0) points.Add((b, true)); // punto declarado exacto
        }
        points.Sort((x, y) => x.Pct.CompareTo(y.Pct));

        // Con dos o más puntos declarados, Int1/Int2 se eligen solo entre ellos.
        var declaredN = points.Count(p => p.Declared);
        // With fewer than two declared starts, Int1 and Int2 may fall on generated points.
        var candidates = declaredN >= 2 ? points.Where(p => p.Declared).ToList() : points;
        var int1 = PickIndex(points, candidates, 1.0 / 3, -1);
        // Int2 has to come after Int1; it stays -1 when no candidate lies past Int1, and the Id
        // then becomes 0.
        var int2 = PickIndex(points, candidates, 2.0 / 3, int1);

        var loops = new List<VirtualLoop>(points.Count);
        var pos = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var id = i + 1;
            string type, passType;
            if (i == int1) { type = "Int1"; passType = "5"; }
            else if (i == int2) { type = "Int2"; passType = "6"; }
            else
            {
                // Only non-intermediate points are counted, so Pos numbering and the 70+n pass
                // types stay continuous across Int1 and Int2.
                pos++;
                type = "Pos" + pos.ToString(CultureInfo.InvariantCulture);
                passType = (70 + pos).ToString(CultureInfo.InvariantCulture);
            }
            // Distance is rounded to whole metres, e.g. 0.25 of a 4.2 km lap gives 1050.
            loops.Add(new VirtualLoop(id, points[i].Pct, type, passType, (int)Math.Round(points[i].Pct * lengthKm * 1000.0)));
        }
        return new VirtualLoops(loops, int1 >= 0 ? int1 + 1 : 0, int2 >= 0 ? int2 + 1 : 0);
    }

    /// <summary>Candidato más próximo al objetivo relativo, estrictamente después de <paramref name="after"/>.</summary>
    private static int PickIndex(List<(double Pct, bool Declared)> points, List<(double Pct, bool Declared)> candidates, double target, int after)
    {
        var best = -1;
        var bestDist = double.MaxValue;
        foreach (var c in candidates)
        {
            // IndexOf matches by value; points only appear twice if a declared start lands exactly
            // on a generated one.
            var idx = points.IndexOf(c);
            if (idx <= after) continue;
            var d = Math.Abs(c.Pct - target);
            if (d < bestDist) { best = idx; bestDist = d; }
        }
        return best;
    }

    /// <summary>Conversión al contrato de replay/RaceLive.</summary>
    public IReadOnlyList<TrackLoop> AsTrackLoops()
        => [.. Loops.Select(l => new TrackLoop { Id = l.Id, Type = l.Type, PassType = l.PassType, FromMainMetres = l.FromMainMetres })];
}
