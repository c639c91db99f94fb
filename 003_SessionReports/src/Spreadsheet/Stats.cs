namespace Spreadsheet;

internal static class Stats
{
    /// <summary>Median. Even-count midpoint averages the two central values.</summary>
    public static double Median(this IReadOnlyCollection<double> v)
    {
        if (v.Count == 0) return 0.0;
        // Sorts a copy, so the caller's collection keeps its order.
        var a = v.Order().ToArray();
        var n = a.Length;
        return n % 2 == 1 ? a[n / 2] : (a[n / 2 - 1] + a[n / 2]) / 2.0;
    }

    /// <summary>
    /// Mean, Kahan-compensated. Empty input is a 0.0 mean.
    /// </summary>
    public static double Mean(this IReadOnlyCollection<double> v)
    {
        if (v.Count == 0) return 0.0;
        double sum = 0, c = 0;
        // The compensation term c carries low-order bits lost when small times are added to a
        // large running sum.
        foreach (var x in v) { var y = x - c; var t = sum + y; c = (t - sum) - y; sum = t; }
        return sum / v.Count;
    }

    /// <summary>
    /// Standard deviation with an N denominator. Fewer than two values return 0.0.
    /// </summary>
    public static double StdDev(this IReadOnlyCollection<double> v)
    {
        if (v.Count < 2) return 0.0;
        var m = v.Mean();
        // Dividing by N gives the population deviation, which is smaller than the sample (N-1)
        // figure.
        return Math.Sqrt(v.Select(x => (x - m) * (x - m)).ToArray().Mean());
    }

    /// <summary>Half-to-even rounding.</summary>
    public static int RoundToInt(double d) => (int)Math.Round(d, MidpointRounding.ToEven);
    /// <summary>
    /// Ties round to the even digit, so 2.5 becomes 2, not 3.
    /// </summary>
    public static double RoundTo(double d, int dp) => Math.Round(d, dp, MidpointRounding.ToEven);

    /// <summary>Least-squares slope; fewer than 3 pairs or zero x-variance gives no fit.</summary>
    public static double? Slope(IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        // Pairing assumes y has at least as many entries as x.
        if (x.Count < 3) return null;
        var mx = x.Mean(); var my = y.Mean();
        double sxx = 0, sxy = 0;
        for (int i = 0; i < x.Count; i++) { sxx += (x[i] - mx) * (x[i] - mx); sxy += (x[i] - mx) * (y[i] - my); }
        // An x series with every value equal gives zero variance and therefore no slope.
        return sxx == 0 ? null : sxy / sxx;
    }
}
