/*
 * Builds session and weekend report links from a snapshot and carries an integer Order.
 */
using WeldeRex.Contracts.State;

namespace WeldeRex.Server.Timing;

public interface IReportLinkProvider
{
    int Order { get; }
    ReportLink Session(SessionSnapshot snapshot);
    ReportLink Weekend(SessionSnapshot snapshot);
}
