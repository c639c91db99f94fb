/*
 * Checks that FinishingGuard.CountFinishingReportsAsync returns the in_progress count from the
 * server's answer, served by a FakeServer.
 */
using global::Launcher;

namespace WeldeRex.Tests.Launcher;

public class FinishingGuardTests
{
    [Fact]
    public async Task Counts_the_reports_the_server_says_are_still_being_written()
    {
        // The server's answer (002 ApiEndpoints: GET /api/reports/finishing).
        using FakeServer server = new("/api/reports/finishing", """{"in_progress":2}""");
        Assert.Equal(2, await FinishingGuard.CountFinishingReportsAsync(server.Port));
    }
}
