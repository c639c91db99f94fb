/*
 * Builds the JSON for the one-time streaming notice and decides whether it still needs
 * acknowledging. A notice counts as acknowledged only when the stored version equals the current
 * Version, so raising Version shows it again to everyone, and it is needed only under a sim
 * licence.
 */
using System.Text.Json.Nodes;
using WeldeRex.Server.Settings;

namespace WeldeRex.Server.Hosting;

/// <summary>
/// The notice shown once about other drivers' names appearing in streams and shared reports.
/// </summary>
public static class StreamingWarning
{
    public const int Version = 1;
    public const string Title = "Streaming and sharing";
    public const string Body = "Allavel Sim shows other drivers' names as iRacing provides them. If you stream or record your screen (for example on Twitch, Kick or YouTube), share reports or screenshots, or turn on the relay, those names will appear in what you publish. You do this at your own risk, and you are responsible for following iRacing's terms, the streaming platform's rules and the law. See section 5 of the Allavel Sim licence agreement.";
    public const string Button = "I understand";

    public static bool Acknowledged(ServerSettings s, int version = Version)
        => s.StreamingWarningVersion == version;

    public static JsonObject Json(ProductLicence licence, ServerSettings s, int version = Version)
    {
        var json = new JsonObject
        {
            ["applies"] = licence.IsSim,
            ["version"] = version,
            ["title"] = Title,
            ["body"] = Body,
            ["button"] = Button,
            ["acknowledged_version"] = s.StreamingWarningVersion,
        };
        // Null when never acknowledged; otherwise UTC to the second with a trailing Z.
        json["acknowledged_utc"] = s.StreamingWarningAcknowledgedUtc?.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
        json["needs_acknowledgement"] = licence.IsSim && !Acknowledged(s, version);
        return json;
    }
}
