/*
 * Checks SpotterEngine, which compares each frame's CarLeftRight value and position with the
 * previous frame and returns spoken calls. Safety calls about cars alongside go out at once, and
 * other news such as position changes is held until the sides are clear. Corner names for a car
 * going off ahead come from a corner-names file.
 */
using WeldeRex.Connectors.IRacing.Maps;
using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Connectors.IRacing.Spotter;

namespace WeldeRex.Tests.IRacing;

public sealed class SpotterTests
{
    private static readonly SimRoster Race = new() { IsRace = true, PlayerIdx = 0 };

    /// <summary>
    /// Each frame is for the player car (index 0) on track in a race roster. Only the side value
    /// and the position change between calls.
    /// </summary>
    private static SimFrame Frame(double tod, int leftRight, int position = 3) =>
        new() { Tod = tod, PlayerIdx = 0, OnTrack = true, CarLeftRight = leftRight, Position = position };

    [Fact]
    public void CallsACarAlongsideAndHoldsOtherNewsUntilClear()
    {
        var spotter = new SpotterEngine();
        // The first frame only sets the baseline, so it yields no call.
        Assert.Empty(spotter.Observe(Frame(100.0, 1), Race));

        Assert.Equal(["Car left"], spotter.Observe(Frame(100.5, 2), Race).Select(c => c.Text));
        // Passed while the car is alongside: the position call waits.
        Assert.Empty(spotter.Observe(Frame(101.0, 2, position: 2), Race));
        // The clear call, marked Safety, comes first and the held "Up to P2" follows it in the
        // same batch.
        var clear = spotter.Observe(Frame(101.5, 1, position: 2), Race);
        Assert.Equal(["Clear left", "Up to P2"], clear.Select(c => c.Text));
        Assert.Equal(SpotterPriority.Safety, clear[0].Priority);
    }

    [Theory]
    [InlineData(1, 3, "Car right")]
    [InlineData(1, 4, "Three wide")]
    [InlineData(2, 5, "Two left")]
    [InlineData(5, 2, null)]   // one of two cars on the left dropped back: nothing new to say
    [InlineData(6, 1, "Clear right")]
    [InlineData(4, 1, "Clear")]
    public void RadarCalls(int before, int after, string? said)
    {
        var spotter = new SpotterEngine();
        // The first frame sets the "before" side value. Only the change to "after" is called.
        spotter.Observe(Frame(100.0, before), Race);
        var calls = spotter.Observe(Frame(100.5, after), Race).Select(c => c.Text);
        Assert.Equal(said is null ? [] : [said], calls);
    }

    [Fact]
    public void NamesTheCornerOfACarOffAheadFromTheUsersCornerFile()
    {
        // The connector's own corner table is empty; the user's file of the same shape names the turns.
        string dir = Directory.CreateTempSubdirectory("corners").FullName;
        string file = Path.Combine(dir, "corner-names.user.json");
        File.WriteAllText(file, """{"tracks":{"901":{"corners":[{"turn":3,"name":"Hairpin","lapFraction":0.25}]}}}""");
        // CornerNames.For reads the user's file for track 901, which names turn 3 "Hairpin" at lap
        // fraction 0.25.
        var spotter = new SpotterEngine { Corners = CornerNames.For(901, file) };
        var roster = Race with { TrackLengthKm = 1.2 };
        // The player sits at lap fraction 0.2 and car 1 at 0.26, just ahead and near the 0.25
        // corner. Car 1's last field is set per frame.
        SimFrame At(double tod, sbyte surface) => Frame(tod, 1) with
        {
            Cars = [new SimCar(0, 0.2f, 0, 1, 3, 3, false, 3), new SimCar(1, 0.26f, 0, 1, 2, 2, false, surface)],
        };

        spotter.Observe(At(100.0, 3), roster);
        // Car 1's last field changing from 3 to 0 is what the spotter calls as the car going off,
        // and the nearby corner gives the name "Hairpin".
        var calls = spotter.Observe(At(100.5, 0), roster);
        Directory.Delete(dir, true);

        Assert.Equal(["Car off ahead, Hairpin"], calls.Select(c => c.Text));
    }
}
