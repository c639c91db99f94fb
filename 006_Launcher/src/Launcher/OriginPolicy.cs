using System.Text.Json;

namespace Launcher;

/// <summary>What the local server's pages may do in a launcher window: only they navigate there, get the
/// microphone or camera, and ask for a link to open in the user's browser.</summary>
internal static class OriginPolicy
{
    /// <summary>An http(s) address of this machine's own server on its port.</summary>
    public static bool IsLocal(string uri, int port) =>
        Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed)
        && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps)
        && WebViewHelpers.IsLoopbackOnPort(parsed, port);

    /// <summary>Microphone and camera go to local pages only; null leaves any other permission as it is.</summary>
    public static bool? Decide(string uri, int port, bool micOrCam) => micOrCam ? IsLocal(uri, port) : null;

    /// <summary>The web page a <c>{"type":"external-link","url":…}</c> message asks to open, or null.</summary>
    public static Uri? ReadExternalLink(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("type", out JsonElement type) && type.ValueKind == JsonValueKind.String && type.GetString() == "external-link"
                && root.TryGetProperty("url", out JsonElement url) && url.ValueKind == JsonValueKind.String
                && Uri.TryCreate(url.GetString(), UriKind.Absolute, out Uri? link)
                && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps)
                    ? link : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
