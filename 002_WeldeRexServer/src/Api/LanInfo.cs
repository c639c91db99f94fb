namespace WeldeRex.Server.Api;

/// <summary>
/// The exact address another machine on the network can open this server
/// at, written the way a browser wants it: "http://192.168.1.20:5120".
///
/// A record, like every other small value this server sends to the page:
/// ASP.NET Core renders it as its members, so the dialog reads it as
/// <c>data.url</c>.
/// </summary>
public sealed record LanInfo
{
    /// <summary>
    /// Has no initialiser, so a record built without setting it carries a null Url rather than an
    /// empty string.
    /// </summary>
    public string Url { get; init; }
}
