/*
 * Builds a weekend summary for one category from its session reports. Build sorts the sessions by
 * date, start and code, then rewrites each race row's points in place, turning the cumulative
 * meeting totals into points scored in that race alone. That rewrite must come first, because the
 * round-points table and the championship table both read those row points afterwards. The
 * championship comes from the last race that carries a points view, and the pace matrix compares
 * qualifying best laps with race Top25 averages.
 */
using WeldeRex.Contracts.State;

namespace WeldeRex.Reports.Analysis;

/// Weekend çapraz modeli: oturumlar + yarış sonrası otoriter şampiyona + tur
/// puanı + tempo matrisi.
public sealed class WeekendModel
{
    public required CategoryInfo Category { get; init; }

    /// *SortKey*'e göre sıralanmış oturum listesi.
    public IReadOnlyList<SessionReportModel> Sessions { get; init; } = Array.Empty<SessionReportModel>();

    /// Yarış sonrası şampiyona sıralaması.
    public IReadOnlyList<ChampionshipRow> Championship { get; init; } = Array.Empty<ChampionshipRow>();

    /// Puan kaynağı `"ended"` ise *true*. *false* ⇒ *Championship* satırları canlı
    /// toplamlardan (*LiveTotal*) gelen **bekleyen** projeksiyondur.
    public bool ChampionshipOfficial { get; init; }

    /// Yarış oturumu var ama hiçbirinde puan tablosu yok.
    public bool NoSeriesTable { get; init; }

    /// Tur puanı = kümülatif toplam − önceki yarışlarınki. *Finish* = her yarıştaki
    /// konum gösterimi.
    public IReadOnlyList<RoundPointsRow> RoundPoints { get; init; } = Array.Empty<RoundPointsRow>();

    /// Tempo matrisi: sütunlar sıralama ve yarış oturumları; hücre = sıralamada en iyi
    /// tur, yarışta Top25 ortalaması. *null* ⇒ üretilmedi.
    public PaceMatrix? Matrix { get; init; }

    /// Yalnız yarış oturumları.
    public IEnumerable<SessionReportModel> Races =>
        Sessions.Where(s => s.Kind == "R");

    /// Oturumlardan hafta sonu modelini kurar.
    public static WeekendModel Build(CategoryInfo category, IEnumerable<SessionReportModel> sessions)
    {
        // Oturumları SortKey'e göre sırala.
        var sorted = sessions
            .OrderBy(s => s.SortKey.Date, StringComparer.Ordinal)
            .ThenBy(s => s.SortKey.Start)
            .ThenBy(s => s.SortKey.Code, StringComparer.Ordinal)
            .ToList();

        // Keeps the chronological order of sorted, so index i in the per-race arrays below always
        // means the i-th race of the weekend.
        var races = sorted.Where(s => s.Kind == "R").ToList();
        // Mutates Points on the race and ScRace rows. It must run before RacePointsAndFinish and
        // Championship, which read these converted per-race values.
        CrossChampionship(races);

        // code → (driver, class, per-race pts[], per-race finish[])
        var drivers = new Dictionary<string, (string, string, int?[], string[])>();
        for (int i = 0; i < races.Count; i++)
        {
            foreach (var (code, driver, cls, points, finish) in RacePointsAndFinish(races[i]))
            {
                // The tuple is copied out of the dictionary, but Item3 and Item4 are arrays, so
                // writes through d still reach the stored entry. Driver and class come from the
                // first race in which the number appears.
                if (!drivers.TryGetValue(code, out var d))
                {
                    // Both arrays are sized to the race count. A car missing from a race keeps
                    // null points and an empty finish string in that slot.
                    d = (driver, cls, new int?[races.Count], new string[races.Count].Select(_ => "").ToArray());
                    drivers[code] = d;
                }
                d.Item3[i] = points;
                d.Item4[i] = finish;
            }
        }
        // Null race points count as 0 in the sum, so a car that skipped a race still gets a total.
        var roundPoints = drivers.Select(kv => new RoundPointsRow
        {
            Number = kv.Key, Driver = kv.Value.Item1, Class = kv.Value.Item2,
            Races = kv.Value.Item3, Finish = kv.Value.Item4,
            Points = kv.Value.Item3.Sum(p => p ?? 0)
        }).OrderByDescending(r => r.Points).ToList();

        var (championship, official, noSeriesTable) = Championship(races);
        return new WeekendModel
        {
            Category = category, Sessions = sorted,
            Championship = championship, ChampionshipOfficial = official, NoSeriesTable = noSeriesTable,
            RoundPoints = roundPoints, Matrix = Pace(sorted)
        };

        // kümülatif toplam → tur puanı (önceki yarışların toplamı düşülür, en az 0)
        static void CrossChampionship(IReadOnlyList<SessionReportModel> racesOf)
        {
            // Holds each car's cumulative meeting total as of the last race that awarded points,
            // starting empty so the first scoring race keeps its full totals.
            var prev = new Dictionary<string, int>();
            foreach (var race in racesOf)
            {
                // Car numbers in Final must be unique, because ToDictionary throws on a duplicate
                // key.
                var now = race.Data.Final.ToDictionary(f => f.Number, f => f.PointsMeeting);
                // A race with no positive total leaves its rows and prev untouched, so the next
                // scoring race is compared with the last scoring one.
                if (!now.Values.Any(v => v > 0)) continue; // puansız yarışta satırlara dokunma
                if (race.Race is { } r)
                    foreach (var row in r.Rows)
                        Store(row.Number, p => row.Points = p);
                if (race.ScRace is { } sc)
                    foreach (var car in sc.Rows)
                        Store(car.Number, p => car.Points = p);
                // Only non-null totals overwrite prev, so a car with no total in this race keeps
                // its earlier baseline.
                foreach (var (num, pts) in now)
                    if (pts is { } v) prev[num] = v;

                // Example: 25 after race one and 43 now gives 18 for this race. A total that
                // dropped clamps to 0, and a car absent from Final gets null.
                void Store(string num, Action<int?> set)
                {
                    var cur = now.GetValueOrDefault(num);
                    set(cur is { } c ? Math.Max(0, c - prev.GetValueOrDefault(num)) : null);
                }
            }
        }

        // Yarış satırları → (kod, pilot, sınıf, puan, konum gösterimi).
        static IEnumerable<(string code, string driver, string cls, int? points, string finish)>
            RacePointsAndFinish(SessionReportModel b)
        {
            // Race rows take precedence over ScRace. Crewed cars join their driver names with " /
            // " and have an empty class.
            if (b.Race is { } r)
                return r.Rows.Select(x => (x.Number, x.Driver, x.Class, x.Points, x.PosDisplay));
            if (b.ScRace is { } sc)
                return sc.Rows.Select(x => (x.Number,
                    string.Join(" / ", x.Drivers.Select(d => d.Name)), "", (int?)x.Points, x.PosDisplay));
            return Array.Empty<(string, string, string, int?, string)>();
        }

        static (List<ChampionshipRow> rows, bool official, bool noSeriesTable) Championship(IReadOnlyList<SessionReportModel> racesOf)
        {
            // With no race carrying a points view, the table is empty and unofficial, and
            // NoSeriesTable is true only if races exist.
            var last = racesOf.LastOrDefault(r => r.Session.Points?.Drivers?.Count > 0);
            if (last is null) return (new(), false, racesOf.Count > 0);
            var view = last.Session.Points!;
            var official = view.Source == "ended";
            // The earliest race with a points view supplies OtherRounds as the pre-weekend
            // baseline. A driver absent there falls back to OtherRounds from the last view.
            var first = racesOf.First(r => r.Session.Points?.Drivers?.Count > 0).Session.Points!;
            var before = first.Drivers.ToDictionary(d => d.Driver, d => d.OtherRounds);
            var rows = new List<ChampionshipRow>();
            foreach (var d in view.Drivers)
            {
                // A driver with no car number gets null in every race cell and a weekend sum of 0.
                var car = d.Cars.FirstOrDefault() ?? "";
                var races = racesOf.Select(r => car.Length != 0 ? RacePoints(r, car) : null).ToList();
                var weekend = races.Sum(p => p ?? 0);
                var prev = before.TryGetValue(d.Driver, out var pre) ? pre : d.OtherRounds;
                // Unofficial totals prefer LiveTotal, then Total, then before plus weekend.
                // Official totals take Total, or 0 when it is missing.
                var total = !official ? d.LiveTotal ?? d.Total ?? (prev ?? 0) + weekend : d.Total ?? 0;
                rows.Add(new ChampionshipRow
                {
                    Driver = d.Driver, Number = car, Class = d.Class,
                    Before = prev, Races = races, Weekend = weekend,
                    Adjust = official && prev is { } pb ? total - pb - weekend : 0,
                    Total = total
                });
            }
            rows = rows.OrderByDescending(r => r.Total).ToList();
            // Ranks drivers by their pre-weekend points, starting at 1. A driver with no Before
            // value gets no entry and therefore no Move.
            var posFrom = rows.Where(r => r.Before is not null).OrderByDescending(r => r.Before)
                .Select((r, i) => (r.Driver, Pos: i + 1)).ToDictionary(x => x.Driver, x => x.Pos);
            for (var i = 0; i < rows.Count; i++)
            {
                rows[i].Pos = i + 1;
                // A positive value means places gained. For example, fifth before the weekend and
                // second now gives 3.
                rows[i].Move = posFrom.TryGetValue(rows[i].Driver, out var f) ? f - (i + 1) : null;
            }
            return (rows, official, false);
        }

        // Bir oturumda verilen otomobilin tur puanı.
        static int? RacePoints(SessionReportModel b, string car) =>
            b.Race?.Rows.FirstOrDefault(x => x.Number == car)?.Points
            ?? b.ScRace?.Rows.FirstOrDefault(x => x.Number == car)?.Points;

        // Tempo matrisi: hücre = sürücünün o oturumdaki değeri (0 = geçersiz);
        // fark = hücre − oturumun en iyisi.
        static PaceMatrix? Pace(IReadOnlyList<SessionReportModel> sessions)
        {
            var qs = sessions.Where(s => s.Quali is not null).ToList();
            // A race becomes a column only when its pace data is flagged available or it has
            // ScRace rows.
            var rs = sessions.Where(s => s.Race?.PaceAvailable == true || s.ScRace is not null).ToList();
            if (qs.Count + rs.Count == 0) return null;
            var codes = qs.Select(q => q.Code).Concat(rs.Select(r => r.Code)).ToList();
            var best = new Dictionary<string, double>();
            // For qualifying the reference is the pole time. For a race it is the smallest
            // positive Top25 value, or 0 when no row has one.
            foreach (var q in qs) best[q.Code] = q.Quali!.Pole;
            foreach (var r in rs)
                best[r.Code] = r.Race is { } rc
                    ? rc.Rows.Where(x => x.Top25 > 0).Select(x => x.Top25).DefaultIfEmpty(0d).Min()
                    : r.ScRace!.Rows.Where(x => x.Top25 is > 0).Select(x => x.Top25!.Value)
                        .DefaultIfEmpty(0d).Min();
            // A driver is ranked with valid values in all columns but one, and never fewer than
            // one. For example, four columns require three.
            var need = Math.Max(1, codes.Count - 1);
            var drv = new Dictionary<string, (string Driver, string Abbrev, string Class)>();
            // Collects drivers from every qualifying and race session. TryAdd keeps the details
            // from the first session in which a number appears.
            foreach (var few in sessions.Where(s => s.Kind is "Q" or "R"))
                foreach (var c in few.Data.Competitors.Values)
                    drv.TryAdd(c.Number, (c.Driver, c.Abbrev, c.Class));
            var rows = new List<PaceMatrixRow>();
            foreach (var (num, d) in drv)
            {
                var cells = new Dictionary<string, double>();
                foreach (var q in qs)
                {
                    var cell = q.Quali!.Rows.FirstOrDefault(x => x.Number == num);
                    // 0 marks a missing or non-positive time, and the gap calculation below
                    // ignores it.
                    cells[q.Code] = cell is not null && cell.Best > 0 ? cell.Best : 0;
                }
                foreach (var r in rs)
                {
                    var cell = r.Race is { } rc
                        ? rc.Rows.FirstOrDefault(x => x.Number == num)?.Top25
                        : r.ScRace!.Rows.FirstOrDefault(x => x.Number == num)?.Top25;
                    cells[r.Code] = cell > 0 ? cell.Value : 0;
                }
                // Gaps are taken only over the driver's valid cells. A driver with none is left
                // out of the matrix.
                var g = codes.Where(k => cells[k] > 0).Select(k => cells[k] - best[k]).ToList();
                if (g.Count == 0) continue;
                rows.Add(new PaceMatrixRow
                {
                    Number = num, Driver = d.Driver, Abbrev = d.Abbrev, Class = d.Class, Cells = cells,
                    AvgGap = Spreadsheet.Stats.Mean(g), SampleCount = g.Count, Ranked = g.Count >= need
                });
            }
            // Ranked rows come first, and within each group the smallest average gap leads.
            return new PaceMatrix
            {
                Rows = [.. rows.OrderBy(r => r.Ranked ? 0 : 1).ThenBy(r => r.AvgGap)],
                Codes = codes,
                QCodes = [.. qs.Select(q => q.Code)],
                RaceCodes = [.. rs.Select(r => r.Code)],
                Best = best,
                Labels = sessions.ToDictionary(s => s.Code, s => s.Label),
                Need = need
            };
        }
    }
}
