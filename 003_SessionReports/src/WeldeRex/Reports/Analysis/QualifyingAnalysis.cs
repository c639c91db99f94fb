using WeldeRex.Contracts;

namespace WeldeRex.Reports.Analysis;

/// <summary>
/// One row of a qualifying classification, derived entirely from the timing feed (best lap, its sector
/// split and the sub-sector "micro" splits). Best lap, S1..S3 are seconds; a missing value is zero.
/// </summary>
public sealed class QualiRow
{
    public required string Number { get; init; }
    public required string Driver { get; init; }
    public required string Short { get; init; }
    public required string Class { get; init; }
    /// <summary>Best lap time (s).</summary>
    public required double Best { get; init; }
    /// <summary>Lap the best lap was set on.</summary>
    public required int BestLapNo { get; init; }
    /// <summary>Laps completed in the session.</summary>
    public required int Laps { get; init; }
    public required double S1 { get; init; }
    public required double S2 { get; init; }
    public required double S3 { get; init; }
    /// <summary>Theoretical best = S1+S2+S3 (per-sector bests).</summary>
    public required double Theo { get; init; }
    /// <summary>Best (across all <i>timed</i> laps) time, per sub-sector index; null if never timed.</summary>
    public required double?[] Micro { get; init; } = [];
    /// <summary>Ideal lap = summed best micros (independent of which laps they came from).</summary>
    public required double IdealMicro { get; init; }

    // Filled by FinishRows() once every row of the session is known.
    /// <summary>Classification position (1 = pole).</summary>
    public int Pos { get; set; }
    /// <summary>Gap to the pole (s); null if the driver has no best lap.</summary>
    public double? Gap { get; set; }
    /// <summary>Gap as a percentage of the pole time; null if not applicable.</summary>
    public double? GapPct { get; set; }
    /// <summary>Time to find in S1..S3 from the theoretical best alone, =max(0,Best-Theo); 0 if not applicable.</summary>
    public double Left { get; set; }
    /// <summary>Time to find using the micro decomposition, =max(0,Best-IdealMicro); 0 if not applicable.</summary>
    public double LeftMicro { get; set; }
    /// <summary>Session rank of S1 / S2 / S3 (1 = fastest); null if not applicable.</summary>
    public int? S1Rank { get; set; }
    public int? S2Rank { get; set; }
    public int? S3Rank { get; set; }
    /// <summary>Session rank of each micro independently; null where a rider has no timed micro.</summary>
    public int?[] MicroRank { get; set; } = [];

    /// <summary>The driver's S1/S2/S3 best for an index 0..2 (in seconds; 0 = missing).</summary>
    public double Sector(int k) => k switch { 0 => this.S1, 1 => this.S2, _ => this.S3 };

    /// <summary>The driver's S1/S2/S3 session rank for an index 0..2, as computed by <see cref="QualifyingAnalysis.FinishRows"/>.</summary>
    public int? SectorRank(int k) => k switch { 0 => this.S1Rank, 1 => this.S2Rank, _ => this.S3Rank };
}

/// <summary>One qualifying session (Q1, Q2 or Q3), the rows plus the per-field best lines.</summary>
public sealed class QualiSession
{
    public required string Code { get; init; }
    public required string Label { get; init; }
    /// <summary>Rows, already ordered by best lap (fastest first).</summary>
    public required IReadOnlyList<QualiRow> Rows { get; init; } = [];
    /// <summary>Pole = the fastest best lap.</summary>
    public required double Pole { get; init; }
    /// <summary>Per-S1/S2/S3 field best.</summary>
    public required double[] BestSectors { get; init; } = new double[3];
    /// <summary>Field's theoretical lap (= sum of S1+S2+S3 field bests).</summary>
    public required double Ideal { get; init; }
    /// <summary>Field best per sub-sector index.</summary>
    public required double[] BestMicro { get; init; } = [];
    /// <summary>Field's theoretical lap (= the sum of the micro bests).</summary>
    public required double IdealMicroField { get; init; }
    /// <summary>Total laps the field completed in this session.</summary>
    public required int LapsTotal { get; init; }
    /// <summary>Number of sub-sectors per lap (the micro list's length).</summary>
    public required int Nseg { get; init; }
    /// <summary>The lap loop's length in metres, per sub-sector; empty if unknown.</summary>
    public required IReadOnlyList<int> LoopMetres { get; init; } = [];
}

/// <summary>One row of a shootout qualifying classification.</summary>
public sealed class ShootoutRow
{
    public required string Number { get; init; }
    public required string Driver { get; init; }
    public required string Short { get; init; }
    public required string Class { get; init; }
    /// <summary>Fastest lap time (s).</summary>
    public required double Best { get; init; }
    /// <summary>S1 from the classification's sector bests, else from the fastest lap.</summary>
    public required double FastS1 { get; init; }
    public required double FastS2 { get; init; }
    public required double FastS3 { get; init; }
    /// <summary>Classification position (1 = fastest).</summary>
    public int Pos { get; set; }
    /// <summary>Gap to the fastest lap (s).</summary>
    public double Gap { get; set; }

    /// <summary>The driver's fastest S1/S2/S3 for an index 0..2 (in seconds).</summary>
    public double Sector(int k) => k switch { 0 => this.FastS1, 1 => this.FastS2, _ => this.FastS3 };
}

/// <summary>A Shootout qualifying session: classification by fastest lap, no field bests.</summary>
public sealed class ShootoutSession
{
    public required string Code { get; init; }
    public required string Label { get; init; }
    public required IReadOnlyList<ShootoutRow> Rows { get; init; } = [];
}

/// <summary>Pure per-session analysis (no I/O).</summary>
public static class QualifyingAnalysis
{
    // ---------------- names ----------------

    /// <summary>"First Last" -> "F. Last" (single token passes through).</summary>
    public static string ShortName(string full)
    {
        string[] p = full.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the first letter of the first token is kept; the remaining tokens are re-joined
        // with single spaces, so "Ana  de Souza" becomes "A. de Souza".
        return p.Length > 1 ? $"{p[0][0]}. {string.Join(' ', p.Skip(1))}" : full;
    }

    // ---------------- normal sessions ----------------

    /// <summary>
    /// Analyses one normal qualifying session, producing every row, the per-field best lines and the rank
    /// of each value, for rendering.
    /// </summary>
    public static QualiSession Analyse(SessionData s, string code, string label)
    {
        int nseg = s.Nseg;
        List<QualiRow> rows = [];

        foreach (FinalRow fr in s.Final)
        {
            // Every classified number must be in Competitors; a missing one makes the dictionary
            // indexer throw.
            CompetitorData comp = s.Competitors[fr.Number];
            // A driver with no lap list gets an empty one, so sector and micro bests come out as 0
            // or null.
            IReadOnlyList<LapData> all = s.Laps.TryGetValue(fr.Number, out IReadOnlyList<LapData>? l) ? l : [];
            List<LapData> timed = all.Where(l => l.Time > 0 && !l.Invalid).ToList();
            LapData? bl = timed.Count > 0 ? timed.MinBy(l => l.Time) : null; // the rider's fastest timed lap overall

            // Sector bests use every lap, including invalid and untimed ones; only non-positive
            // sector times and laps that exclude that sector are skipped.
            double s1 = BestSector(0, in all), s2 = BestSector(1, in all), s3 = BestSector(2, in all);
            // The classification's fast time wins over the fastest timed lap, so Best and
            // BestLapNo may come from the feed rather than from the laps listed here.
            double best = fr.FastTime > 0 ? fr.FastTime : (bl?.Time ?? 0);

            // per micro slot, fastest timed lap (laps slower than 125 % of the own best are excluded)
            double?[] bestMicro = new double?[nseg];
            foreach (LapData lap in all)
            {
                // A lap's micros count only if it is timed, valid and not a pit-in lap. With a
                // best of 100 s, laps over 125 s are dropped; when the best is zero that filter is
                // skipped.
                if (lap.Micro is null || lap.Invalid || lap.PitIn || lap.Time <= 0
                    || (best > 0 && lap.Time > 1.25 * best))
                    continue;
                for (int i = 0; i < nseg && i < lap.Micro.Count; i++)
                {
                    double? v = lap.Micro[i];
                    if (v is > 0 && (bestMicro[i] is null || v.Value < bestMicro[i]!.Value))
                        bestMicro[i] = v.Value;
                }
            }

            rows.Add(new QualiRow
            {
                Number = fr.Number,
                Driver = comp.Driver,
                Short = ShortName(comp.Driver),
                Class = comp.Class,
                Best = best,
                BestLapNo = fr.FastLap > 0 ? fr.FastLap : (bl?.Lap ?? 0),
                Laps = fr.Laps,
                S1 = s1,
                S2 = s2,
                S3 = s3,
                Theo = s1 > 0 && s2 > 0 && s3 > 0 ? s1 + s2 + s3 : 0,
                Micro = bestMicro,
                IdealMicro = nseg > 0 && bestMicro.All(v => v is not null) ? bestMicro.Sum(v => v!.Value) : 0,
            });
        }
        // Rows without a best lap sort with a 9e9 key so they land after every timed driver;
        // OrderBy is stable, so they keep their feed order among themselves.
        rows = rows.OrderBy(r => r.Best > 0 ? r.Best : 9e9).ToList();
        if (rows.Count > 0) FinishRows(rows, nseg);

        List<QualiRow> timedRows = rows.Where(r => r.Best > 0).ToList();
        // Zeros mean missing and are excluded. If no value remains the minimum is 0, so Ideal can
        // undercount when a column is empty.
        double MinOfColumn(Func<QualiRow, double> f) => rows.Select(f).Where(v => v > 0).DefaultIfEmpty(0).Min();
        // Field micro bests use only drivers with a best lap, unlike the sector bests above, which
        // use every row.
        double MinMicroSector(int k) => timedRows.Select(r => r.Micro[k] ?? 0).Where(v => v > 0).DefaultIfEmpty(0).Min();
        double[] bsec = [MinOfColumn(r => r.S1), MinOfColumn(r => r.S2), MinOfColumn(r => r.S3)];
        double[] bmicro = Enumerable.Range(0, nseg).Select(MinMicroSector).ToArray();

        return new QualiSession
        {
            Code = code,
            Label = label,
            Rows = rows,
            Pole = rows.Count > 0 ? rows[0].Best : 0,
            BestSectors = bsec,
            Ideal = bsec.Sum(),
            BestMicro = bmicro,
            IdealMicroField = bmicro.Sum(),
            LapsTotal = rows.Sum(r => r.Laps),
            Nseg = nseg,
            LoopMetres = s.LoopMetres,
        };
    }

    /// <summary>
    /// Computes the derived gap/% and session rank fields on a fully built row set (ordered by best lap).
    /// </summary>
    public static void FinishRows(List<QualiRow> rows, int nm)
    {
        // Pole is read from the first row, so the list must already be sorted by best lap with
        // untimed rows last; an empty list would throw here, which is why Analyse only calls this
        // when rows exist.
        double pole = rows[0].Best;
        for (int i = 0; i < rows.Count; i++)
        {
            QualiRow r = rows[i];
            r.Pos = i + 1;
            r.Gap = r.Best > 0 ? r.Best - pole : null;
            // GapPct uses the pole time, so a gap of 0.5 s on a 100 s pole gives 0.5 %.
            r.GapPct = r.Gap is { } g && pole > 0 ? 100.0 * g / pole : null;
            // Left is clamped at zero, so a best lap faster than the summed sector bests reports
            // nothing to find. With Best 100.5 and Theo 100.2 it is 0.3.
            r.Left = r.Theo > 0 && r.Best > 0 ? Math.Max(0, r.Best - r.Theo) : 0;
            r.LeftMicro = r.IdealMicro > 0 && r.Best > 0 ? Math.Max(0, r.Best - r.IdealMicro) : 0;
            // MicroRank is resized to the sub-sector count here, before the rank loops write into
            // it by index.
            r.MicroRank = new int?[nm];
        }
        for (int k = 0; k < 3; k++)
        {
            int rk = 0;
            // Zero sectors are left out, so those rows keep a null rank and the ranks count only
            // drivers who set the sector. Equal times get consecutive ranks in list order.
            foreach (QualiRow r in rows.Where(r => r.Sector(k) > 0).OrderBy(r => r.Sector(k)))
            {
                rk++;
                if (k == 0) r.S1Rank = rk;
                else if (k == 1) r.S2Rank = rk;
                else r.S3Rank = rk;
            }
        }
        for (int k = 0; k < nm; k++)
        {
            int rk = 0;
            // Each sub-sector is ranked on its own, so a driver's micro ranks may come from
            // different laps.
            foreach (QualiRow r in rows.Where(r => r.Micro[k] is { } v && v > 0).OrderBy(r => r.Micro[k]))
                r.MicroRank[k] = ++rk;
        }
    }

    // ---------------- shootout qualifying ----------------

    /// <summary>Analyses a Shootout qualifying session: each rider's fastest lap and their S1..S3 times.</summary>
    public static ShootoutSession Shootout(SessionData s, string code, string label)
    {
        List<ShootoutRow> rows = [];
        // Only drivers with a classified fast time appear, so every shootout row has a positive
        // Best and Gap needs no null case.
        foreach (FinalRow r in s.Final.Where(r => r.FastTime > 0))
        {
            CompetitorData comp = s.Competitors[r.Number];
            IReadOnlyList<LapData> laps = s.Laps.TryGetValue(r.Number, out IReadOnlyList<LapData>? l) ? l : [];
            // The lap matching FastLap is preferred; if none is found, the fastest timed lap
            // supplies the sectors instead.
            LapData? opt = laps.FirstOrDefault(l => l.Lap == r.FastLap) ?? laps.Where(l => l.Time > 0).MinBy(l => l.Time);
            rows.Add(new ShootoutRow
            {
                Number = r.Number,
                Driver = comp.Driver,
                Short = ShortName(comp.Driver),
                Class = comp.Class,
                Best = r.FastTime,
                FastS1 = r.SectorBest.Count > 0 && r.SectorBest[0] > 0 ? r.SectorBest[0] : opt?.S1 ?? 0,
                FastS2 = r.SectorBest.Count > 1 && r.SectorBest[1] > 0 ? r.SectorBest[1] : opt?.S2 ?? 0,
                FastS3 = r.SectorBest.Count > 2 && r.SectorBest[2] > 0 ? r.SectorBest[2] : opt?.S3 ?? 0,
            });
        }
        // After sorting, row 0 holds the fastest lap, so its gap is 0 and every other gap is
        // non-negative.
        rows = rows.OrderBy(r => r.Best).ToList();
        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].Pos = i + 1;
            rows[i].Gap = rows[i].Best - rows[0].Best;
        }
        return new ShootoutSession { Code = code, Label = label, Rows = rows };
    }

    /// <summary>Best time of sector <paramref name="sector"/> 0..2 over a rider's laps, skipping laps excluded from that sector's best.</summary>
    private static double BestSector(int sector, in IReadOnlyList<LapData> allLaps)
    {
        // NoBestSectors holds 1-based sector numbers, hence sector + 1 against the 0-based index. With
        // no usable lap the result is 0, meaning missing.
        return allLaps.Where(l => l.Sector(sector) > 0 && !l.NoBestSectors.Contains(sector + 1)).Select(l => l.Sector(sector)).DefaultIfEmpty(0).Min();
    }
}
