namespace WeldeRex.Server.Licensing;

/// <summary>Where the licence server and the website's licence pages are.</summary>
public static class LicenceLinks
{
    /// <summary>
    /// Settings key under which a different licence server address may be stored.
    /// </summary>
    public const string ServerSetting = "licence_server";
    public const string SupportEmail = "support@allavel.example";

    public static string DefaultServer => BuildConfiguration.LicenceServer;

    /// <summary>The website pages /api/licence/open may show, by name.</summary>
    public static readonly IReadOnlyDictionary<string, string> Website = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["trial"] = "https://allavel.example/timing/trial/",
        ["buy_monthly"] = "https://allavel.example/timing/buy/?plan=monthly",
        ["buy_yearly"] = "https://allavel.example/timing/buy/?plan=yearly",
        ["pricing"] = "https://allavel.example/timing/#pricing",
        ["licence"] = "https://allavel.example/timing/licence",
        ["account"] = "https://allavel.example/account/",
    };
}
