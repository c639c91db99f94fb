using WeldeRex.Connectors.IRacing.Maps;

namespace WeldeRex.Tests.IRacing;

public sealed class TrackMapTests
{
    [Fact]
    public void MapLayersGiveALapOutlineAndPlaceTheTurnsOnIt()
    {
        // The two edges of a 400 x 200 box track, the start-finish mark on the top straight, and
        // the turn numbers by two of the corners, the first named over two lines.
        const string active = """<svg><rect x="0" y="0" width="400" height="200"/><rect x="20" y="20" width="360" height="160"/></svg>""";
        const string startFinish = """<svg><line x1="200" y1="0" x2="200" y2="20"/></svg>""";
        const string turns = """<svg><text x="400" y="200">1</text><text x="0" y="200">2</text><text x="390" y="240"><tspan x="390" y="240">Big</tspan><tspan x="390" y="276">Bend</tspan></text></svg>""";

        var outline = SvgTrackOutline.Build(active, startFinish, 1200)!;

        // The lap starts at the line's mark, read from its x1/y1/x2/y2.
        Assert.Equal(new Point2D(200, 10), outline.Points[0], (a, b) => Point2D.Dist(a, b) < 1);
        Assert.Equal(outline.Points[0], outline.Points[^1]);
        Assert.Equal(1200, outline.Metres[^1], 3);
        // The centreline runs 1120 units round: corner (390,190) is 370 of them on, (10,190) 750.
        var placed = TurnsLayer.Place(turns, outline);
        Assert.Equal([1, 2], placed.Select(t => t.Turn));
        Assert.Equal(370 / 1120d, placed[0].LapFraction, 2);
        Assert.Equal(750 / 1120d, placed[1].LapFraction, 2);
        // A name wrapped over two tspan lines names the turn by it, its words kept apart.
        Assert.Equal("Big Bend", placed[0].Name);
    }

    [Fact]
    public async Task PathDataReadsArcFlagsWrittenWithoutSeparatorsAndEndsAfterNumbersPastAClosepath()
    {
        // Large-arc 0 and sweep 1 run straight into the end point (10, 0), as minifiers write them.
        var arc = SvgShapes.Path("M0 0A5 5 0 0110 0");
        Assert.Equal(new Point2D(10, 0), arc[0][^1], (a, b) => Point2D.Dist(a, b) < 1e-6);

        var closed = Task.Run(() => SvgShapes.Path("M0 0L10 0L10 10Z 5 5"));
        Assert.Same(closed, await Task.WhenAny(closed, Task.Delay(TimeSpan.FromSeconds(10))));
        Assert.Equal([new Point2D(0, 0), new Point2D(10, 0), new Point2D(10, 10), new Point2D(0, 0)], (await closed).Single());
    }
}
