/*
 * Checks that QuitGuard.IsTimingLiveAsync reports true only when /api/state shows a live,
 * connected feed, and false for other modes, states, a missing connection or no answer.
 */
using global::Launcher;

namespace WeldeRex.Tests.Launcher;

public class QuitGuardTests
{
    [Theory]
    [InlineData("""{"connection":{"mode":"live","state":"connected"}}""", true)]
    [InlineData("""{"connection":{"mode":"live","state":"connecting"}}""", false)]
    [InlineData("""{"connection":{"mode":"replay","state":"connected"}}""", false)]
    [InlineData("""{"state":"connected"}""", false)]
    public async Task Asks_only_while_the_feed_is_live_and_connected(string state, bool asks)
    {
        using FakeServer server = new("/api/state", state);
        Assert.Equal(asks, await QuitGuard.IsTimingLiveAsync(server.Port));
    }

    [Fact]
    public async Task A_server_that_does_not_answer_is_not_live()
    {
        // Nothing listens on a port from FreePort, so the request fails.
        Assert.False(await QuitGuard.IsTimingLiveAsync(FakeServer.FreePort()));
    }
}
