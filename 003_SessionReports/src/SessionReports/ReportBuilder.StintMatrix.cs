/*
 * Builds five report sections from the shared session and its per-car stint figures: a stint
 * table, a per-stint bar chart, a lap-time box plot, and line charts of lap times and gap to
 * leader. Each builder returns null when it finds nothing to show, and otherwise returns a
 * ReportSection holding an id, a title, a caption and rendered HTML. The SVG builders first fix a
 * y range from the data, then map values to pixels through a local function that captures that
 * range, so the range must be set before anything is drawn. GetSafetyCarSpans feeds both line
 * charts, and ComputeQuartiles feeds the box plot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SessionReports
{
  internal sealed partial class ReportBuilder
  {
    /// <summary>
    /// Makes one row per car, in session order: identity columns, then whole-race pace summaries,
    /// then three cells per stint. Shorter rows are padded so every row has as many cells as the
    /// header.
    /// </summary>
    private ReportSection BuildStintMatrix()
    {
      // Cars with no stint figures are dropped here, so they get no row and do not count towards
      // maxStints.
      List<(string Car, List<ReportBuilder.StintFigure> Stints)> entries = session.Order.Select(car => GetStintEntry(car)).Where(e => e.Stints.Count > 0).ToList();
      if (entries.Count == 0)
      {
        return null;
      }

      int maxStints = entries.Max(e => e.Stints.Count);
      // The fastest peak of any stint is the zero point for peak colouring. DefaultIfEmpty(0)
      // stops Min from throwing when no stint has a peak.
      double bestPeak = entries.SelectMany(e => e.Stints).Where(s => s.Peak.HasValue).Select(s => s.Peak.Value).DefaultIfEmpty(0d).Min();
      Dictionary<string, (double? Fast, double? Slow)> quartiles = entries.ToDictionary(e => e.Car, e => QuartilesOf(e));
      double fastest = quartiles.Values.Where(q => q.Fast.HasValue).Select(q => q.Fast.Value).DefaultIfEmpty(0d).Min();
      // Sorted ascending, so spreads[0] is the tightest spread in the field and the last entry is
      // the widest; these two bound the spread colouring.
      List<double> spreads = quartiles.Values.Where(q => q.Fast.HasValue && q.Slow.HasValue).Select(q => q.Slow.Value - q.Fast.Value).Order().ToList();
      List<ReportRow> rows = new List<ReportRow>();
      foreach ((string car, List<ReportBuilder.StintFigure> stints) in entries)
      {
        (double? fast, double? slow) = quartiles[car];
        List<double> drops = stints.Where(s => s.Drop.HasValue).Select(s => s.Drop.Value).ToList();
        List<double> degs = stints.Where(s => s.Deg.HasValue).Select(s => s.Deg.Value).ToList();
        List<ReportCell> cells = new List<ReportCell> { (ReportCell)HashedCarId(car), (ReportCell)DriverName(car) };
        // A position of zero or below is shown as a dash instead of a number.
        cells.Add(session.Cars[car].Pos > 0 ? (ReportCell)session.Cars[car].Pos : (ReportCell)"–");
        // The colour is the car's gap to the field's fastest quarter, scaled over 1.5 s. For
        // example, fast 92.40 against a fastest of 91.90 gives HeatStyle(0.5, 1.5).
        cells.Add(fast.HasValue
          ? new ReportCell(ChartHtml.FormatNumber(fast.Value, "0.00"), "", ChartHtml.HeatStyle(fast.Value - fastest, 1.5), fast.Value)
          : (ReportCell)"–");
        cells.Add(slow.HasValue
          ? new ReportCell(ChartHtml.FormatNumber(slow.Value, "0.00"), "", "", slow.Value)
          : (ReportCell)"–");
        // Spread colour is the car's place between the tightest and widest spreads. With spreads
        // 0.8, 1.4 and 2.0, a car at 1.4 gets HeatStyle(0.6, 1.2). With a single spread the span
        // would be zero, so no style is given.
        cells.Add(fast.HasValue && slow.HasValue
          ? new ReportCell(ChartHtml.FormatNumber(slow.Value - fast.Value, "0.00"), "", spreads.Count > 1 ? ChartHtml.HeatStyle(slow.Value - fast.Value - spreads[0], spreads[spreads.Count - 1] - spreads[0]) : "", slow.Value - fast.Value)
          : (ReportCell)"–");
        cells.Add((ReportCell)session.Cars[car].PitStops);
        // The displayed average keeps its sign, but a negative average is clamped to 0 before
        // colouring, so it gets the same colour as zero.
        cells.Add(drops.Count > 0
          ? new ReportCell(ChartHtml.FormatSigned(drops.Average(), 2), "", ChartHtml.HeatStyle(Math.Max(0d, drops.Average()), 1.2), drops.Average())
          : (ReportCell)"–");
        cells.Add(degs.Count > 0
          ? new ReportCell(ChartHtml.FormatSigned(degs.Average(), 3), "", ChartHtml.HeatStyle(Math.Max(0d, degs.Average()), 0.12), degs.Average())
          : (ReportCell)"–");
        foreach (ReportBuilder.StintFigure stint in stints)
        {
          // The title is inserted into a single-quoted attribute of the span below, and the
          // browser shows it as a tooltip on the peak.
          string title = $"stint {stint.Number}: laps {stint.From}–{stint.To}, {stint.Green.Count} green";
          cells.Add(stint.Peak is double peak
            ? new ReportCell("<span title='" + title + "'>" + ChartHtml.FormatNumber(peak, "0.00") + "</span>", "", ChartHtml.HeatStyle(peak - bestPeak, 1.5), peak)
            : (ReportCell)"–");
          cells.Add(stint.Drop is double drop
            ? new ReportCell(ChartHtml.FormatSigned(drop, 2), "", ChartHtml.HeatStyle(Math.Max(0d, drop), 1.2), drop)
            : (ReportCell)"–");
          cells.Add(stint.Deg is double deg
            ? new ReportCell(ChartHtml.FormatSigned(deg, 3), "", ChartHtml.HeatStyle(Math.Max(0d, deg), 0.12), deg)
            : (ReportCell)"–");
        }

        // Three empty cells per missing stint keep the columns aligned. With maxStints 3, a
        // one-stint car gets two passes and six blank cells.
        for (int i = stints.Count; i < maxStints; i++)
        {
          cells.AddRange(new ReadOnlyArray<ReportCell>(new ReportCell[]
          {
            (ReportCell)"",
            (ReportCell)"",
            (ReportCell)""
          }));
        }

        rows.Add(CreateRow(session, car, cells));
      }

      // These nine fixed headers plus three per stint must match the cell order built above, one
      // to one.
      List<string> ch = new List<string>
            {
                "Car",
                "Driver",
                "Fin",
                "Fast<small>25 %</small>",
                "Slow<small>25 %</small>",
                "Spread",
                "Stops"
            };
      ch.Add("Avg<small>drop-off</small>");
      ch.Add("Avg<small>deg s/lap</small>");
      for (int i = 1; i <= maxStints; i++)
      {
        ch.AddRange(new ReadOnlyArray<string>(new string[] { $"Peak<small>S{i}</small>", $"Drop<small>S{i}</small>", $"Deg<small>S{i}</small>" }));
      }

      // The text for the section's last argument is built from team cars that have stint figures,
      // joined with spaces.
      string co = string.Join(" ", session.Team.Where(StintFigs.ContainsKey).Select(DescribeStints));
      return new ReportSection("D9", "Stint matrix", "a row per car in finishing order · fast / slow 25 % = average of the car's fastest / slowest quarter of green laps (seconds) · spread = slow minus fast · per stint (split by pit stops): peak = average of its 3 fastest green laps (seconds), drop = its last 3 green laps minus the peak, deg = green-lap trend in s/lap · green good, red off · hover a peak for the stint's laps", ChartHtml.RenderTableColumns(ch, rows, 2, "", (2, "asc"), 3, 9, 3), co);
    }

    /// <summary>
    /// Draws one bar per stint that has at least three green laps. Cars are laid out in session
    /// order, and one empty slot follows each car as a gap.
    /// </summary>
    private ReportSection BuildStintSpread()
    {
      List<string> cars = session.Order.Where(HasGreenStint).ToList();
      if (cars.Count == 0)
      {
        return null;
      }

      // These are times from qualifying stints only, sorted so that times[0] is the fastest lap on
      // the chart.
      List<double> times = cars.SelectMany(car => GetStints(car))
                               .Where(f => f.Green.Count >= 3)
                               .SelectMany(f => f.Times)
                               .Order()
                               .ToList();
      double y0 = times[0] - 0.2;
      // The top of the axis is the lap at 97 % of the sorted list, not the slowest lap, so a few
      // very slow laps do not flatten the chart. With 100 times this is index 97. Bars above it
      // run past the top.
      double y1 = times[(int)(times.Count * 0.97)] + 0.3;
      // Each qualifying stint takes one slot and each car takes one extra slot as a gap. For
      // example, 4 cars with 6 stints give 10 slots, so each step is 69.8 px of the 698 px plot
      // width.
      int slots = cars.Sum(CountGreenStints) + cars.Count;
      double step = 698.0 / Math.Max(1, slots);
      StringBuilder stringBuilder = new StringBuilder(ChartHtml.RenderAxes(760.0, 300.0, 52.0, 34.0, 8.0, 10.0));
      // Six gridlines at fifths of the range, from y0 up to y1 inclusive.
      for (int i = 0; i <= 5; i++)
      {
        double value = y0 + (y1 - y0) * i / 5.0;
        stringBuilder.Append($"<line x1='{ChartHtml.FormatCoordinate(52.0)}' x2='{ChartHtml.FormatCoordinate(750.0)}' y1='{ChartHtml.FormatCoordinate(ScaleY(value))}' y2='{ChartHtml.FormatCoordinate(ScaleY(value))}' class='grid'/><text x='{ChartHtml.FormatCoordinate(48.0)}' y='{ChartHtml.FormatCoordinate(ScaleY(value) + 3.0)}' text-anchor='end' class='ax'>{ChartHtml.FormatAxisLabel(value)}</text>");
      }

      double x = 52.0 + step / 2.0;
      foreach (string car in cars)
      {
        double start = x;
        stringBuilder.Append("<g data-car='").Append(ChartHtml.HtmlEncode(car)).Append("'>");
        foreach (ReportBuilder.StintFigure stint in StintFigs[car].Where(f => f.Green.Count >= 3))
        {
          IReadOnlyList<double> laps = stint.Times;
          double median = Spreadsheet.Stats.Median(new ReadOnlyArray<double>(laps.ToArray()));
          string opacity = session.IsTeamOrReference(car) ? "1" : ".75";
          // The bar's top is at the last time and its bottom at the first. The height is at least
          // 1 px and the width at least 1.5 px, so tiny bars stay visible.
          stringBuilder.Append($"<rect class='cc' x='{ChartHtml.FormatCoordinate(x)}' y='{ChartHtml.FormatCoordinate(ScaleY(laps[laps.Count - 1]))}' width='{ChartHtml.FormatCoordinate(Math.Max(1.5, step * 0.7))}' height='{ChartHtml.FormatCoordinate(Math.Max(1.0, ScaleY(laps[0]) - ScaleY(laps[laps.Count - 1])))}' fill='{session.ColourFor(car)}' opacity='{opacity}'>")
                       .Append($"<title>#{ChartHtml.HtmlEncode(car)} stint {stint.Number} (L{stint.From}–{stint.To}): {ChartHtml.FormatSeconds(laps[0])} to {ChartHtml.FormatSeconds(laps[laps.Count - 1])}, median {ChartHtml.FormatSeconds(median)}</title></rect>")
                       .Append($"<line x1='{ChartHtml.FormatCoordinate(x - 1.0)}' x2='{ChartHtml.FormatCoordinate(x + step * 0.7 + 1.0)}' y1='{ChartHtml.FormatCoordinate(ScaleY(median))}' y2='{ChartHtml.FormatCoordinate(ScaleY(median))}' stroke='#1b1828' stroke-width='1.4'/>");
          x += step;
        }

        string labelClass = session.IsTeamOrReference(car) ? "lb" : "ax";
        // The label is centred between the left edges of the car's first bar (start) and last bar
        // (x - step).
        stringBuilder.Append($"<text x='{ChartHtml.FormatCoordinate((start + x) / 2.0 - step / 2.0)}' y='{ChartHtml.FormatCoordinate(278.0)}' text-anchor='middle' class='{labelClass}'>#{ChartHtml.HtmlEncode(car)}</text></g>");
        // The extra step leaves the empty slot that was counted in slots.
        x += step;
      }

      string ch = ChartHtml.RenderSvgFrame(760.0, 300.0, stringBuilder.ToString(), "ch");
      // The same SVG is also registered with CaptureContext as an image of the same size.
      CaptureContext.AddImage("Stint spread", ch, 760.0, 300.0);
      return new ReportSection("D12", "Stint spread", "a bar per stint from its fastest to its slowest green lap · tick = median · cars in finishing order · fastest at the bottom", ch, "");

      bool HasGreenStint(string car)
      {
        return StintFigs.TryGetValue(car, out List<ReportBuilder.StintFigure> stints) && stints.Any(f => f.Green.Count >= 3);
      }

      List<ReportBuilder.StintFigure> GetStints(string car)
      {
        return StintFigs[car];
      }

      int CountGreenStints(string car)
      {
        return StintFigs[car].Count(f => f.Green.Count >= 3);
      }

      double ScaleY(double value)
      {
        // Maps y1 to pixel 10 and y0 to pixel 266. Larger times are drawn lower, and values above
        // y1 give y below 10.
        return 10.0 + (y1 - value) / (y1 - y0) * 256.0;
      }
    }

    /// <summary>
    /// Returns Q1, the median and Q3 using 1-based rank positions i·(n+1)/4, with linear
    /// interpolation between neighbours. Ranks are read as positions in an ascending list. For n =
    /// 7 the results are values[1], values[3] and values[5]. For n = 6, Q1 = values[0] +
    /// 0.75·(values[1] − values[0]). Clamping keeps both indexes inside the list at its ends.
    /// Callers pass at least six values.
    /// </summary>
    private static double[] ComputeQuartiles(IReadOnlyList<double> values)
    {
      int count = values.Count;
      double[] quartiles = new double[3];
      for (int i = 1; i <= 3; i++)
      {
        double position = i * (double)(count + 1) / 4.0;
        int lower = Math.Clamp((int)Math.Floor(position), 1, count);
        int upper = Math.Clamp(lower + 1, 1, count);
        double weight = position - Math.Floor(position);
        quartiles[i - 1] = values[lower - 1] + (values[upper - 1] - values[lower - 1]) * weight;
      }

      return quartiles;
    }

    private ReportSection BuildLapTimeSpread()
    {
      List<(double Med, double Q1, double Q3, double Lo, double Hi, string Car)> boxes = new List<(double Med, double Q1, double Q3, double Lo, double Hi, string Car)>();
      foreach (string item in session.Order)
      {
        BestLapInfo stats = session.LapStats(item);
        // Cars with fewer than six laps are skipped, so each box is built from enough data to mean
        // something.
        if (stats == null || stats.N < 6)
        {
          continue;
        }

        IReadOnlyList<double> laps = stats.Laps;
        double[] quartiles = ComputeQuartiles(laps);
        double iqr = quartiles[2] - quartiles[0];
        // The whiskers reach the most extreme laps that lie within 1.5 × IQR outside the box, so
        // laps beyond that do not stretch them.
        boxes.Add((quartiles[1], quartiles[0], quartiles[2], laps.Where(x => x >= quartiles[0] - 1.5 * iqr).Min(), laps.Where(x => x <= quartiles[2] + 1.5 * iqr).Max(), item));
      }

      if (boxes.Count == 0)
      {
        return null;
      }

      // Cars are sorted by median, with an ordinal tiebreak on car id so equal medians always come
      // out in the same order.
      boxes = boxes.OrderBy(d => d.Med).ThenBy(d => d.Car, StringComparer.Ordinal).ToList();
      double y0 = boxes.Min(d => d.Lo) - 0.1;
      double y1 = boxes.Max(d => d.Hi) + 0.1;
      double width = 698.0 / boxes.Count;
      StringBuilder stringBuilder = new StringBuilder(ChartHtml.RenderAxes(760.0, 280.0, 52.0, 34.0, 8.0, 8.0));
      for (int i = 0; i < 6; i++)
      {
        double value = y0 + (y1 - y0) * i / 5.0;
        stringBuilder.Append($"<line x1='{ChartHtml.FormatCoordinate(52.0)}' x2='{ChartHtml.FormatCoordinate(750.0)}' y1='{ChartHtml.FormatCoordinate(ScaleToPixels(value))}' y2='{ChartHtml.FormatCoordinate(ScaleToPixels(value))}' class='grid'/><text x='{ChartHtml.FormatCoordinate(48.0)}' y='{ChartHtml.FormatCoordinate(ScaleToPixels(value) + 3.0)}' text-anchor='end' class='ax'>{ChartHtml.FormatAxisLabel(value)}</text>");
      }

      for (int i = 0; i < boxes.Count; i++)
      {
        var (median, q1, q3, low, high, car) = boxes[i];
        // Each box leaves 3 px on each side within its column.
        double left = 52.0 + i * width + 3.0;
        double centre = left + (width - 6.0) / 2.0;
        stringBuilder.Append($"<g data-car='{ChartHtml.HtmlEncode(car)}'><line x1='{ChartHtml.FormatCoordinate(centre)}' x2='{ChartHtml.FormatCoordinate(centre)}' y1='{ChartHtml.FormatCoordinate(ScaleToPixels(low))}' y2='{ChartHtml.FormatCoordinate(ScaleToPixels(high))}' stroke='#5d5873'/><rect class='cc' x='{ChartHtml.FormatCoordinate(left)}' y='{ChartHtml.FormatCoordinate(ScaleToPixels(q3))}' width='{ChartHtml.FormatCoordinate(Math.Max(1.0, width - 6.0))}' height='{ChartHtml.FormatCoordinate(Math.Max(1.0, ScaleToPixels(q1) - ScaleToPixels(q3)))}' fill='{(session.IsTeamMember(car) ? session.TeamColour(car) : "#c9c4d8")}' stroke='#5d5873' stroke-width='.6'/><line x1='{ChartHtml.FormatCoordinate(left)}' x2='{ChartHtml.FormatCoordinate(left + width - 6.0)}' y1='{ChartHtml.FormatCoordinate(ScaleToPixels(median))}' y2='{ChartHtml.FormatCoordinate(ScaleToPixels(median))}' stroke='#1b1828' stroke-width='1.6'/><text x='{ChartHtml.FormatCoordinate(centre)}' y='{ChartHtml.FormatCoordinate(258.0)}' text-anchor='middle' class='{(session.IsTeamMember(car) ? "lb" : "ax")}'>#{ChartHtml.HtmlEncode(car)}</text></g>");
      }

      return new ReportSection("D3", "Lap-time spread", "green laps only · box = middle half, line = median, whiskers = normal range · sorted by median · fastest at the bottom", ChartHtml.RenderCarPicker(session, boxes.Select(x => x.Car), ChartHtml.RenderSvgFrame(760.0, 280.0, stringBuilder.ToString(), "ch")), "");

      double ScaleToPixels(double value)
      {
        // Maps y1 to pixel 8 and y0 to pixel 246.
        return 8.0 + (y1 - value) / (y1 - y0) * 238.0;
      }
    }

    /// <summary>
    /// Finds safety-car periods from the laps of the first car in session order. A span starts one
    /// lap before its first safety-car lap and ends one lap before the next clear lap. For example,
    /// safety car on laps 10–12 with lap 13 clear gives (9, 12). A period still open at the end is
    /// closed at lastLap.
    /// </summary>
    private List<(double Start, double End)> GetSafetyCarSpans(int lastLap)
    {
      List<(double Start, double End)> result = new List<(double Start, double End)>();
      if (session.Order.Count == 0)
      {
        return result;
      }

      int? val = null;
      foreach (LapRecord sf in session.Laps[session.Order[0]])
      {
        if (sf.Sc && !val.HasValue)
        {
          val = sf.Lap - 1;
        }

        if (!sf.Sc && val.HasValue)
        {
          result.Add((val.Value, sf.Lap - 1));
          val = null;
        }
      }

      if (val.HasValue)
      {
        result.Add((val.Value, lastLap));
      }

      return result;
    }

    private ReportSection BuildLapTimes()
    {
      // All cars' lap times, sorted, to set the pace band.
      List<double> source = session.Cars.Keys.SelectMany(GetLapTimes).Order().ToList();
      if (source.Count < 2)
      {
        return null;
      }

      double q1 = source[0] - 0.3;
      // The band runs from 0.3 s under the fastest lap to 1 s over the lap at 92 % of the list.
      // With 200 laps that is index 184.
      double q3 = source[(int)(source.Count * 0.92)] + 1.0;
      int maxLap = session.MaxLap;
      Dictionary<string, List<(double, double?)>> bands = session.Cars.Keys.ToDictionary(n => n, GetLapPoints);
      // Race adds the safety-car note to the caption and also selects one of the chart's numeric
      // arguments.
      return new ReportSection("D4", "Lap times", "every lap · fastest at the bottom · cut to the pace band, slower laps run off the top" + (Race ? " · safety car shaded" : ""), ChartHtml.RenderLapChart(session, bands, maxLap, q1, q3, "lap time", "lap", true, GetSafetyCarSpans(maxLap), 760.0, 300.0, null, null, 5, Race ? 0 : 1, null, ""), "");
    }

    private ReportSection BuildGapToLeader()
    {
      // Holds the largest gap to the leader of any car on the lead lap, which is used to size the
      // y axis.
      double small = 0.0;
      Dictionary<string, List<(double, double?)>> dictionary = new Dictionary<string, List<(double, double?)>>();
      foreach (string key in session.Cars.Keys)
      {
        List<(double, double?)> list = new List<(double, double?)>();
        foreach (LapRecord item in session.Laps[key])
        {
          double? gapLead = item.GapLead;
          // Only gaps where GapLeadLaps is missing or at most zero are plotted. Other laps get a
          // null point, which breaks the car's line.
          if (gapLead.HasValue && (item.GapLeadLaps ?? 0) <= 0)
          {
            double valueOrDefault = gapLead.GetValueOrDefault();
            list.Add((item.Lap, valueOrDefault));
            small = Math.Max(small, valueOrDefault);
            continue;
          }

          list.Add((item.Lap, null));
        }

        dictionary[key] = list;
      }

      // If no gap is above zero, the chart is skipped. Otherwise the top is capped at 60 s and
      // rounded up to a multiple of 5: a largest gap of 47.3 gives 50, and one of 130 gives 60.
      if (!(small <= 0.0))
      {
        small = Math.Min(small, 60.0);
        return new ReportSection("D6", "Gap to leader", "seconds behind the leader at the line, each lap · the leader along the bottom, bigger gaps higher · lapped cars leave the chart", ChartHtml.RenderLapChart(session, dictionary, session.MaxLap, 0.0, Math.Ceiling(small / 5.0) * 5.0, "gap to leader (s)", "lap", true, GetSafetyCarSpans(session.MaxLap), 760.0, 300.0, null, (double v) => ChartHtml.FormatNumber(v, "0"), 5, 0.0, "gap", ""), "");
      }

      return null;
    }
  }
}
