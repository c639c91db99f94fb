using System.Globalization;

namespace WeldeRex.Connectors.Natsoft.Parsing;

/// <summary>
/// Natsoft sends dates as serial day numbers: whole days since 30 December 1899, the serial date
/// of Windows and Delphi timing software.
/// </summary>
public static class NatsoftDate
{
    private static readonly DateTime Epoch = new(1899, 12, 30, 0, 0, 0, DateTimeKind.Unspecified);

    /// <summary>The serial day as an ISO date (yyyy-MM-dd); "" when there is none.</summary>
    public static string ToIso(int? serial)
        => serial is { } days ? Epoch.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
}
