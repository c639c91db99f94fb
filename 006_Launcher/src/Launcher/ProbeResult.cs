namespace Launcher;

/// <summary>What probing a leftover server's ports found.</summary>
internal enum ProbeResult
{
    /// <summary>No port was known to probe.</summary>
    None,
    /// <summary>A port answered: a working server.</summary>
    Responding,
    /// <summary>Ports are open but none answered: a server still stopping.</summary>
    NoResponse,
}
