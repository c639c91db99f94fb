using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeRex.Server.Layouts;

public sealed partial class TemplateStore
{
    /// <summary>
    /// Turns the 0.9.0 popout file into layouts once, saves them, and keeps the old file beside it
    /// as <see cref="PopoutsBackup"/>. An unreadable popout file is left alone.
    /// </summary>
    private void MigrateFile(string popoutsPath)
    {
        JsonObject? popouts;
        try { popouts = JsonNode.Parse(File.ReadAllText(popoutsPath)) as JsonObject; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return; }
        if (popouts is null) return;
        lock (gate)
        {
            if (!Save(MigratePopouts(state, popouts))) return;
        }
        try { File.Move(popoutsPath, Path.Combine(Path.GetDirectoryName(popoutsPath)!, PopoutsBackup), overwrite: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
