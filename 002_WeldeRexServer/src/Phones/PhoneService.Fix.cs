using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WeldeRex.Server.Phones;

public sealed partial class PhoneService
{
    /// <summary>The firewall rule this program adds for itself.</summary>
    private const string RuleName = "WeldeRex (phones)";

    /// <summary>
    /// Runs one of the offered fixes through the UAC prompt: <c>network</c> makes the chosen network
    /// Private, <c>firewall</c> lets this program in on Private and Domain networks, <c>public_rule</c>
    /// on Public ones. Null when it was started (the outcome follows in <see cref="FixNote"/>); otherwise why not.
    /// </summary>
    public string? Fix(string action, int? port = null)
    {
        if (action == "network")
        {
            var chosen = Chosen();
            if (chosen is null) return "this laptop is not on a network";
            return RunRule(("powershell.exe",
                    $"-NoProfile -NonInteractive -Command \"Set-NetConnectionProfile -InterfaceIndex {chosen.Index} -NetworkCategory Private\""),
                port, "Making the network private…", "The network is private now: phones can reach this laptop.",
                "Could not make the network private");
        }
        if (_programPath is null) return "this program's path is not known";
        var profiles = action == "public_rule" ? "public" : "private,domain";
        return RunRule(("netsh.exe",
                $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{_programPath}\" enable=yes profile={profiles}"),
            port, "Adding the firewall rule…", "The firewall rule was added: phones can reach this laptop.",
            "Could not add the firewall rule");
    }

    /// <summary>Writes the hand-picked address to <c>phones.json</c>; no pick is written as nulls.</summary>
    private void Save()
    {
        Picked picked;
        lock (_gate) picked = _picked;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(new { address = picked.Address, adapter = picked.Adapter }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning("Could not save {File}: {Message}", _file, ex.Message);
        }
    }
}
