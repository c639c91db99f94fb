using WeldeRex.Contracts;
using WeldeRex.Reports;
using Spreadsheet;

namespace WeldeRex.Reports.Analysis;

/// <summary>上の検知を折りたたんで、処理 Δ だけの値にする。</summary>
public sealed record PitLossSession
{
    public PitLossSession()
    {
        // Starts empty so CarMedianS and readers never see a null list when Stops is not set.
        Stops = Array.Empty<PitLossStop>();
    }

    /// <summary>停車イベント（時刻順）。</summary>
    public IReadOnlyList<PitLossStop> Stops { get; init; }

    /// <summary>
    /// 対象に含めた車の Δ の中央値（取れなければ null）。「自力で何秒多くかかるか」の基準。
    /// 単独ピットに録ったイベントでは、<see cref="FieldEntryMedianS"/> / <see cref="FieldExitMedianS"/>
    /// を併記すれば「出口猶予が何秒加わっているか」を相対系で読める — 書けば道がわかるが、
    /// 車は書けないので入口と出口に分けて読む。
    /// </summary>
    public double? FieldMedianS { get; init; }

    /// <summary>群の「自力で減速する」秒（ブレーキ起点）の中央値。</summary>
    public double? FieldEntryMedianS { get; init; }

    /// <summary>群の「勝手に行けちゃう」秒（ゴー起点）の中央値。</summary>
    public double? FieldExitMedianS { get; init; }

    /// <summary>PitEntry より前の、決め打ちループの長さ。</summary>
    public int LoopBeforeEntryM { get; init; }

    /// <summary>入口。</summary>
    public int PitEntryM { get; init; }

    /// <summary>出口（ここから先は公道）。</summary>
    public int PitExitM { get; init; }

    /// <summary>出口より後の、決め打ちループの長さ。</summary>
    public int LoopAfterExitM { get; init; }

    /// <summary>出口から丘の標準停止位置まで。</summary>
    public int ExitRoadM { get; init; }

    /// <summary>caution フラグ（= このループを避けて停めた停車）の数。</summary>
    public int CautionStops { get; init; }

    /// <summary>Δ が取れなかった停車の数。</summary>
    public int UnmeasuredStops { get; init; }

    /// <summary>各車の中央値 1 本（Park で「何秒損したか」の 1 数字にする側）。</summary>
    public double? CarMedianS(string number)
    {
        // Only this car's stops flagged as outliers are left out, so one stop with a bad
        // measurement does not skew the car's figure. Number matching is exact and case-sensitive.
        var xs = Stops
            .Where(s => s.Number == number && !s.Outlier)
            .Select(s => s.TotalS)
            .ToList();
        // Returns null when the car has no non-outlier stops, including an unknown number, rather
        // than a zero that would read as no time lost.
        return xs.Count > 0 ? Stats.Median(xs) : null;
    }
}
