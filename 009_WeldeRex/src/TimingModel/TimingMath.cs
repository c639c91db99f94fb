/*
 * Numeric helpers for timing statistics that work from the exact binary value of each double to
 * limit rounding error. RoundToDecimals and StandardDeviation split doubles into an integer
 * mantissa and a power-of-two exponent and compute with BigInteger. KahanSum provides the
 * compensated sum that Mean and Slope build on, and Slope rounds its result through
 * RoundToDecimals.
 */
namespace TimingModel;

using System.Numerics;

internal static class TimingMath
{
    /// <summary>
    /// Rounds the exact stored binary value half to even, then parses the decimal text back. For
    /// example, 0.125 at 2 digits gives a scaled value of exactly 12.5, a tie with even quotient
    /// 12, so the result is 0.12.
    /// </summary>
    public static double RoundToDecimals(double value, int digits)
    {
        // NaN, both infinities and both zeros are returned unchanged.
        if (!double.IsFinite(value) || value == 0)
        {
            return value;
        }

        long bits = BitConverter.DoubleToInt64Bits(value);
        bool negative = bits < 0;
        int exponent = (int)((bits >> 52) & 0x7FF);
        long mantissa = bits & 0xFFFFFFFFFFFFFL;
        // Subnormals have no implicit leading bit and use the minimum exponent.
        if (exponent == 0)
        {
            exponent = 1;
        }
        else
        {
            mantissa |= 0x10000000000000L;
        }

        // 1075 is the exponent bias 1023 plus the 52 fraction bits, so the value equals mantissa ×
        // 2^exponent exactly.
        exponent -= 1075;
        BigInteger numerator = (BigInteger)mantissa * BigInteger.Pow(10, digits);
        BigInteger denominator = BigInteger.One;
        if (exponent > 0)
        {
            numerator <<= exponent;
        }
        else
        {
            denominator <<= -exponent;
        }

        BigInteger q = BigInteger.DivRem(numerator, denominator, out BigInteger r);
        int compare = (r * 2).CompareTo(denominator);
        if (compare > 0 || (compare == 0 && !q.IsEven))
        {
            q += 1;
        }

        // Padding guarantees at least one digit before the point, so a quotient of 12 with two
        // digits becomes 012 and then 0.12.
        string text = q.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(digits + 1, '0');
        string digitsText = digits <= 0 ? text : $"{text[..^digits]}.{text[^digits..]}";
        double rounded = double.Parse(digitsText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        return negative ? -rounded : rounded;
    }

    public static double KahanSum(IEnumerable<double> values)
    {
        double total = 0;
        double correction = 0;

        // Neumaier compensated summation.
        foreach (double value in values)
        {
            double next = total + value;
            // The addend larger in magnitude keeps its bits in next, so the low-order part lost
            // from the smaller one is recovered here. For example, summing 1e100, 1 and -1e100
            // leaves a total of 0 and a correction of 1, so the method returns 1.
            correction += Math.Abs(total) >= Math.Abs(value)
                ? total - next + value
                : value - next + total;
            total = next;
        }

        // A non-finite correction, such as one arising from infinite or overflowing terms, is
        // ignored and the plain total is returned.
        if (correction == 0 || !double.IsFinite(correction))
        {
            return total;
        }

        return total + correction;
    }

    /// <summary>
    /// An empty list divides 0 by 0 and yields NaN.
    /// </summary>
    public static double Mean(IReadOnlyList<double> values) => KahanSum(values) / values.Count;

    /// <summary>
    /// Computes the population standard deviation. All values are shifted to the smallest exponent
    /// so each becomes an exact integer, and the variance (n·Σx² − (Σx)²)/n² is formed without
    /// rounding.
    /// </summary>
    public static double StandardDeviation(IReadOnlyList<double> values)
    {
        (BigInteger Mantissa, int Exponent)[] exact = new (BigInteger Mantissa, int Exponent)[values.Count];
        int minExp = int.MaxValue;
        for (int i = 0; i < values.Count; i++)
        {
            exact[i] = Exact(values[i]);
            minExp = Math.Min(minExp, exact[i].Exponent);
        }

        BigInteger[] aligned = [.. exact.Select(row => row.Mantissa << (row.Exponent - minExp))];
        BigInteger n = values.Count;
        BigInteger sum = BigInteger.Zero;
        BigInteger sumSquares = BigInteger.Zero;
        foreach (BigInteger value in aligned)
        {
            sum += value;
            sumSquares += value * value;
        }

        // With exact integers this numerator is never negative, so the square root is always real.
        BigInteger numerator = n * sumSquares - sum * sum;
        // Exact rational variance, then a binary64 square root.
        return Math.Sqrt(Rational(numerator, n * n) * Math.Pow(2, 2 * minExp));
    }

    private static (BigInteger Mantissa, int Exponent) Exact(double value)
    {
        if (value == 0)
        {
            return (BigInteger.Zero, 0);
        }

        long bits = BitConverter.DoubleToInt64Bits(value);
        bool negative = bits < 0;
        int exponent = (int)((bits >> 52) & 0x7FF);
        long mantissa = bits & 0xFFFFFFFFFFFFFL;
        if (exponent == 0)
        {
            exponent = 1;
        }
        else
        {
            mantissa |= 0x10000000000000L;
        }

        return (negative ? -mantissa : mantissa, exponent - 1075);
    }

    private static double Rational(BigInteger numerator, BigInteger denominator)
    {
        if (numerator.IsZero)
        {
            return 0;
        }

        // Shifts so the integer quotient keeps about 64 significant bits before conversion. For
        // example, 1/3 shifts by 65, giving floor(2^65/3) × 2^-65 ≈ 0.3333.
        long shift = Math.Max(0, 64 - (numerator.GetBitLength() - denominator.GetBitLength()));
        return (double)BigInteger.Divide(numerator << (int)shift, denominator) * Math.Pow(2, -shift);
    }

    /// <summary>
    /// Gives the least-squares slope of times against indices 0..n−1, rounded to four decimals, and
    /// returns 0 for fewer than three points. For example, 90, 91, 92 give a mean of 91, den 2 and
    /// num 2, so the slope is 1.
    /// </summary>
    public static double Slope(IReadOnlyList<double> times)
    {
        int n = times.Count;
        if (n < 3)
        {
            return 0;
        }

        double mean_x = (n - 1) / 2.0;
        double mean_t = Mean(times);
        double den = KahanSum(Enumerable.Range(0, n).Select(i => (i - mean_x) * (i - mean_x)));
        double num = KahanSum(Enumerable.Range(0, n).Select(i => (i - mean_x) * (times[i] - mean_t)));
        return den == 0 ? 0 : RoundToDecimals(num / den, 4);
    }
}
