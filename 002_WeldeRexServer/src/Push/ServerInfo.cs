using System.Reflection;
using WeldeRex.Server.Hosting;

namespace WeldeRex.Server.Push;

/// <summary>
/// What the server says about itself. This lets a client identify *which
/// product* answered on a port.
/// </summary>
public sealed record ServerInfo
{
    public string Product { get; init; } = "WeldeRex";

    public string Version { get; init; } = "0.1.0";

    public string Commit { get; init; } = "";

    /// <summary>
    /// The role the server reports; "laptop" unless set.
    /// </summary>
    public string Role { get; init; } = "laptop";

    /// <summary>
    /// The edition this host was built as; "motorsport" unless set.
    /// </summary>
    public string Edition { get; init; } = "motorsport";

    /// <summary>
    /// Built from the running assembly's informational version: the SDK bakes
    /// "1.3.4+&lt;sha&gt;" there.
    /// </summary>
    public static ServerInfo FromAssembly(Edition? edition = null)
    {
        var informational = typeof(ServerInfo).Assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "0.1.0";
        var plus = informational.IndexOf('+');
        // "1.3.4+abcdef123456" splits into version "1.3.4" and commit "abcdef123456".
        var version = plus < 0 ? informational : informational[..plus];
        var commit = plus < 0 ? "" : informational[(plus + 1)..];
        // The given edition when there is one; the motorsport defaults otherwise.
        edition ??= Hosting.Edition.Motorsport;
        // Role is not set here, so it stays "laptop".
        return new ServerInfo
        {
            Product = edition.Product,
            Version = edition.Version ?? version,
            Commit = commit.Length > 8 ? commit[..8] : commit,
            Edition = edition.Id,
        };
    }
}
