using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Connectors.IRacing.Spotter;

namespace WeldeRex.Tests.IRacing;

public sealed class SpotterTests
{
    private static readonly SimRoster Race = new() { IsRace = true, PlayerIdx = 0 };

    private static SimFrame Frame(double tod, int leftRight, int position = 3) =>
        new() { Tod = tod, PlayerIdx = 0, OnTrack = true, CarLeftRight = leftRight, Position = position };

    [Fact]
    public void CallsACarAlongsideAndHoldsOtherNewsUntilClear()
    {
        var spotter = new SpotterEngine();
        Assert.Empty(spotter.Observe(Frame(100.0, 1), Race));

        Assert.Equal(["Car left"], spotter.Observe(Frame(100.5, 2), Race).Select(c => c.Text));
        // Passed while the car is alongside: the position call waits.
        Assert.Empty(spotter.Observe(Frame(101.0, 2, position: 2), Race));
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
        spotter.Observe(Frame(100.0, before), Race);
        var calls = spotter.Observe(Frame(100.5, after), Race).Select(c => c.Text);
        Assert.Equal(said is null ? [] : [said], calls);
    }
}
