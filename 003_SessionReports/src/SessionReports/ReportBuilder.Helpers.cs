/*
 * Turns one pole-comparison entry into a report row and declares small value types and a format
 * enum for the report builder. BuildRow takes a car, its optional lap time and a note plus a
 * zero-based index, and yields position, hashed car id, driver name, lap time, gap and
 * HTML-encoded note cells.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SessionReports;

internal sealed partial class ReportBuilder
{
    private sealed partial class PoleHolder
    {
        /// <summary>
        /// A missing time or pole gives a dash; with time 81.234 and pole 80.900 the gap shows
        /// 0.334 and keeps that difference as the cell's number.
        /// </summary>
        internal ReportRow BuildRow((string, double?, string) x, int i)
        {
            SessionReportViewModel model = Owner.session;
            string car = x.Item1;
            return CreateRow(
                model,
                car,
                [
                    i + 1,
                    Owner.HashedCarId(x.Item1),
                    Owner.DriverName(x.Item1),
                    x.Item2 is double time
                        ? new ReportCell(ChartHtml.FormatLapTime(time), "", "", time)
                        : "–",
                    x.Item2 is double lap && pole is double best
                        ? new ReportCell(ChartHtml.FormatNumber(lap - best, "0.000"), "", "", lap - best)
                        : "–",
                    ChartHtml.HtmlEncode(x.Item3),
                ]
            );
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct LapSeries
    {
        public Dictionary<(string, string), (List<double>, List<double>, List<double>, List<double>)> lapsByPair;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct CarRef
    {
        public string name;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Bounds
    {
        public double low;
        public double high;
    }

    private enum FigureFormat
    {
        Primary = 0,
        PrimaryAlt = 1,
        Secondary = 2,
        SecondaryAlt = 3,
        Tertiary = 4,
        TertiaryAlt = 5,
        Quaternary = 6,
    }
}
