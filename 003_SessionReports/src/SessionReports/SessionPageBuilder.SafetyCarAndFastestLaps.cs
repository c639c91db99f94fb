/*
 * Builds three report pages as HTML fragments wrapped in PageSpec values: safety car and race
 * control, the fastest-quarter lap ranking, and first lap with positions gained. Each builder
 * appends table markup to a StringBuilder, using the ScRace analysis and the session snapshot from
 * the sessionReport field. It then sets a title, a subtitle and a list of metric numbers.
 * EnumeratePages yields the fastest-laps page first and the first-lap page second; it does not
 * yield the safety-car page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using Spreadsheet;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
	/// <summary>Safety-car ledger plus every neutralised period and every race-control message.</summary>
	private PageSpec BuildSafetyCarPage(ScRace sc)
	{
		StringBuilder sb = new StringBuilder();

		// ── safety-car ledger ──────────────────────────────────────────────────
		if (sc != null && sc.Ledger.Count > 0)
		{
			sb.Append("<h3>Safety-car ledger</h3><table><tr><th class='c'>Laps</th><th class='c'>Length</th><th class='l'>Pitted under SC</th><th class='l'>Biggest gainers</th><th class='l'>Biggest losers</th></tr>");
			foreach (ScLedgerRow row in sc.Ledger)
			{
				// An empty pitted list gives an empty join, which the row shows as a dash.
				string pitted = HtmlFormat.NullAsDash(string.Join(", ", row.Pitted.Select(p => "#" + p)));
				// Gainers keep only positive deltas and losers only negative ones, so zero-delta
				// entries never appear. For example, car 44 with Delta 3 shows "#44 +3", and car 7
				// with Delta -2 shows "#7 -2" using the value's own sign.
				string gainers = string.Join(" · ", row.Gainers.Where(m => m.Delta > 0).Select(m => $"#{HtmlFormat.NullAsDash(m.Number)} +{m.Delta}"));
				string losers = string.Join(" · ", row.Losers.Where(m => m.Delta < 0).Select(m => $"#{HtmlFormat.NullAsDash(m.Number)} {m.Delta}"));
				sb.Append($"<tr><td class='c'>{row.From}–{row.To}</td><td class='c'>{row.Laps}</td><td class='l' style='white-space:normal'>{(pitted == "" ? "–" : pitted)}</td>" +
					$"<td class='l'>{(gainers == "" ? "–" : gainers)}</td>" +
					$"<td class='l'>{(losers == "" ? "–" : losers)}</td></tr>");
			}
			sb.Append("</table>");
		}

		// ── neutralised periods ────────────────────────────────────────────────
		SessionSnapshot snap = sessionReport.Data.Snapshot;
		// Safety-car and red-flag periods are merged into one list and sorted by Start, so the two
		// kinds interleave in time order. The tuple's first item becomes the row label.
		List<(string Kind, FlagPeriod P)> periods = snap.ScPeriods.Select(p => ("Safety car", p)).Concat(snap.RedPeriods.Select(p => ("Red flag", p))).OrderBy(x => x.Item2.Start).ToList();
		sb.Append("<h3>Neutralised periods</h3>");
		if (periods.Count == 0)
		{
			sb.Append("<div class='txt'><p>No safety-car or red-flag period in this session.</p></div>");
		}
		else
		{
			sb.Append("<table><tr><th class='l'>Period</th><th class='c'>From</th><th class='c'>To</th><th>Length</th><th class='c'>Session time</th></tr>");
			foreach ((string kind, FlagPeriod p) in periods)
			{
				// A period with no End shows a dash for both the end time and the length. Length
				// is End minus Start, so Start 100 and End 460 gives Clock(360). The last column
				// is StartElapsed, the session clock.
				sb.Append($"<tr><td class='l'>{kind}</td><td class='c'>{Formatting.LocalTime(p.Start)}</td><td class='c'>{(p.End is double end ? Formatting.LocalTime(end) : "–")}</td>" +
					$"<td>{(p.End is double e ? Formatting.Clock(e - p.Start) : "–")}</td><td class='c'>{Formatting.Clock(p.StartElapsed)}</td></tr>");
			}
			sb.Append("</table>");
		}

		// ── race control ───────────────────────────────────────────────────────
		var messages = snap.Messages.Where(m => !string.IsNullOrWhiteSpace(m.Text)).ToList();
		sb.Append("<h3>Race control</h3>");
		if (messages.Count == 0)
		{
			sb.Append("<div class='txt'><p>No race-control messages in the feed.</p></div>");
		}
		else
		{
			sb.Append("<table><tr><th class='c'>Time</th><th class='c'>Session</th><th class='l'>Message</th></tr>");
			foreach (var m in messages)
			{
				// The message text goes through HtmlText before it is inserted into the cell.
				sb.Append($"<tr><td class='c'>{Formatting.LocalTime(m.Tod)}</td><td class='c'>{Formatting.Clock(m.Elapsed)}</td><td class='l' style='white-space:normal'>{HtmlFormat.HtmlText(m.Text)}</td></tr>");
			}
			sb.Append("</table>");
		}

		return new PageSpec
		{
			Title = "Safety car, penalties and race control",
			Sub = "neutralised periods · race-control messages in the order they came (meeting time)",
			Body = sb.ToString(),
			Metrics = new ReadOnlyArray<int>([7, 8, 9, 10])
		};
	}
	private IEnumerable<PageSpec> EnumeratePages()
	{
		// fastest 25 %
		yield return BuildFastestLapsPage(sessionReport.ScRace);

		// first lap and positions gained
		yield return BuildFirstLapPage(sessionReport.ScRace);
	}

	/// <summary>Fastest 25 % table body.</summary>
	private PageSpec BuildFastestLapsPage(ScRace sc)
	{
		// Drivers without a Fast25 value are left out of the ranking and the count. The ascending
		// sort makes ranked[0] the fastest driver.
		List<ScDriver> ranked = sc.Drivers.Where(d => d.Fast25 is not null).OrderBy(d => d.Fast25).ToList();
		double baseline = ranked.Count > 0 ? ranked[0].Fast25!.Value : 0;
		// Spread is the slowest minus the fastest average. For example, 91.6 and 90.1 give 1.5,
		// which becomes the upper bound of the Loss scale.
		double spread = ranked.Count > 0 ? ranked[^1].Fast25!.Value - baseline : 0;

		var allValues = ranked.SelectMany(d => sc.StripFor(d)).ToList();
		// Every strip shares one axis built from all ranked drivers' values. It runs from 0.3
		// below the fastest value to 2.2 above the median, so one very slow lap does not widen the
		// scale. With no values, the axis is 0 to 1.
		double axisMin = allValues.Count > 0 ? allValues.Min() - 0.3 : 0;
		double axisMax = allValues.Count > 0 ? Stats.Median(allValues) + 2.2 : 1;
		// Colours are looked up by car number with GetValueOrDefault, so a car missing from the
		// map gets the default value.
		var carTeam = TeamColours.BuildColourMap(sessionReport.Data.Snapshot.Team);
		StringBuilder sb = new StringBuilder("<table><tr><th class='l'>#</th><th class='l'>Driver</th><th class='l'>Car</th><th class='c'>Green laps</th><th>Fast-25%<small>avg</small></th><th class='c'>Loss</th><th>Top-25%<small>vs ref</small></th><th>Best</th><th>Slow-25%<small>avg</small></th><th class='c'>Laps</th></tr>");
		for (int i = 0; i < ranked.Count; i++)
		{
			ScDriver d = ranked[i];
			// Only the first-ranked row gets i == 0 in its attributes. A role suffix is shown only
			// for "Main" and "Co".
			sb.Append($"<tr {CarRowAttributes(d.Number, i == 0)}><td class='pos'>{i + 1}</td><td class='drv'>{HtmlFormat.HtmlText(d.Name)}</td><td class='no'>#{HtmlFormat.NullAsDash(d.Number)}{(d.Role is "Main" or "Co" ? "<small> " + d.Role + "</small>" : "")}</td>" +
				$"<td class='c'>{ChartBuilder.RenderDistribution(sc.StripFor(d), axisMin, axisMax, 170, 18, carTeam.GetValueOrDefault(d.Number))}</td>" +
				$"<td class='best'>{HtmlFormat.NullAsDash(d.Fast25)}</td>" +
				$"{HtmlFormat.NullAsDash(d.Fast25 - baseline, 0, spread, "+" + HtmlFormat.NullAsDash(d.Fast25!.Value - baseline, "0.000"), true)}" +
				$"<td>{HtmlFormat.NullAsDash(d.Top25Delta, true)}</td><td>{HtmlFormat.NullAsDash(d.Best)}</td><td>{HtmlFormat.NullAsDash(d.Slow25)}</td><td class='c'>{d.Laps}</td></tr>");
		}
		sb.Append("</table>");
		string read = "<b>Reading:</b> <i>Fast-25 %</i> = average of the driver's fastest quarter of green laps, raw lap time (the team-sheet definition) · <i>Loss</i> = gap to the fastest driver · <i>Top-25 % vs ref</i> = the same laps against the field median on the same lap (track evolution removed) · strip: every green lap (dots, fastest quarter solid), fastest lap (◆), fast-25 % average (bar).";

		return new PageSpec
		{
			Title = "Fastest 25 % of race laps",
			Sub = $"ranked on the average of each driver's fastest quarter of green laps · all {ranked.Count} drivers",
			Body = sb.ToString() + "<div class='read'>" + read + "</div>",
			Metrics = new ReadOnlyArray<int>([53, 29, 47])
		};
	}

	/// <summary>First lap + positions gained body.</summary>
	private PageSpec BuildFirstLapPage(ScRace sc)
	{
		// Only starters are kept, ordered by places gained on lap 1, most first.
		var started = sc.Drivers.Where(d => d.Started).OrderByDescending(d => d.L1Places).ToList();
		// ToDictionary throws if two rows share a car number.
		var byCar = sc.Rows.ToDictionary(r => r.Number);
		// The positions table uses every driver, starters or not, ordered by Traffic, highest
		// first.
		var byTraffic = sc.Drivers.OrderByDescending(d => d.Traffic).ToList();
		// The state carries the starters, this builder and the rows by number. BuildTable works
		// from that state, while BuildTrafficTable gets the traffic ordering as an argument.
		var state = new FirstLapState { started = started, Formatter = this, CarsByNumber = byCar };
		string body = "<h3>First lap — starting drivers</h3>" + state.BuildTable()
			+ "<h3>Positions gained / lost on green laps — every driver</h3>" + state.BuildTrafficTable(byTraffic, 1)
			+ "<div class='read'><b>First lap</b>: places from the grid to the end of lap 1, and the lap-1 time against the median of the cars that started within three grid slots (blank: the feed has no lap-1 time from a standing start). <b>Positions</b>: places gained or lost on green laps outside the pit cycle (the running order from elapsed race time, lap to lap).</div>";
		return new PageSpec
		{
			Title = "First lap and positions gained",
			Sub = "starting drivers on lap 1 · places gained or lost on green laps",
			Body = body,
			Metrics = new ReadOnlyArray<int>([64, 66, 71])
		};
	}
}
