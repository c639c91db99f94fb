using System.Diagnostics;

namespace WeldeRex.Server.Phones;

/// <summary>
/// Asks Windows (one PowerShell run) for the networks' categories, the firewall profiles and the
/// inbound rules naming this program, as the pipe lines <see cref="PhoneProbeResult.Parse"/> reads:
/// <c>profile|index|category|name</c>, <c>fw|profile|enabled|default inbound action</c>,
/// <c>rule|action|profiles|name</c> and <c>rulep|action|profiles|ports|name</c>.
/// </summary>
public sealed class WindowsPhoneProbe : IPhoneProbe
{
    private const string Script = """
        $ErrorActionPreference = 'SilentlyContinue'
        Get-NetConnectionProfile | ForEach-Object { "profile|$($_.InterfaceIndex)|$($_.NetworkCategory)|$($_.Name)" }
        Get-NetFirewallProfile | ForEach-Object { "fw|$($_.Name)|$($_.Enabled)|$($_.DefaultInboundAction)" }
        Get-NetFirewallApplicationFilter -Program $env:ALLAVEL_PROBE_PROGRAM | Get-NetFirewallRule |
          Where-Object { $_.Enabled -eq 'True' -and $_.Direction -eq 'Inbound' } | ForEach-Object {
            $ports = ($_ | Get-NetFirewallPortFilter).LocalPort -join ','
            if ($ports -and $ports -ne 'Any') { "rulep|$($_.Action)|$($_.Profile)|$ports|$($_.DisplayName)" }
            else { "rule|$($_.Action)|$($_.Profile)|$($_.DisplayName)" } }
        """;

    public async Task<PhoneProbeResult> ProbeAsync(string programPath, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("the network and firewall are only read on Windows");
        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-Command", Script }) start.ArgumentList.Add(a);
        start.Environment["ALLAVEL_PROBE_PROGRAM"] = programPath ?? "";
        using var process = Process.Start(start) ?? throw new InvalidOperationException("PowerShell did not start");
        var output = await process.StandardOutput.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        return PhoneProbeResult.Parse(output);
    }
}

/// <summary>Opens links and runs elevated commands through the Windows shell.</summary>
public sealed class WindowsPhoneShell : IPhoneShell
{
    public void OpenUri(string uri) => Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();

    /// <summary>Starts <paramref name="file"/> through the UAC prompt; throws a Win32Exception 1223 when it is declined.</summary>
    public Process RunElevated(string file, string arguments)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("the firewall and network can only be changed on Windows");
        return Process.Start(new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        })!;
    }
}
