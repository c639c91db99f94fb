/*
 * Sends the licence server's sign-in, activation, refresh and deactivation requests as JSON POSTs
 * over one HttpClient, and turns each reply into a LicenceCall. The constructor normalises the
 * base address with ValidBase, so relative paths such as "v1/activate" resolve beneath it. Each
 * public call builds its JSON body and hands it to PostAsync. PostAsync adds a bearer header when
 * a session is given, reads the reply, and picks out any string "error" field.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeRex.Server.Licensing;

// The licence server's HTTP surface, spoken to in the station's own words (sign-in / activate /
// refresh / deactivate).
//
// Not reaching the server at all is OFFLINE; anything else is the server's answer.
public sealed class LicenceServerClient : ILicenceServer, IDisposable
{
  // The product name the server keys licences under.
  public const string Product = "timing";

  /// <summary>
  /// Applied as HttpClient.Timeout. A timed-out request surfaces as TaskCanceledException, which
  /// PostAsync reports as offline because the caller's token is not cancelled.
  /// </summary>
  public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

  private readonly HttpClient _http;
  private readonly Uri _base;

  public LicenceServerClient(string baseUrl, HttpMessageHandler handler = null)
  {
    _base = ValidBase(baseUrl)
      ?? throw new ArgumentException("not an http(s) address: " + baseUrl, nameof(baseUrl));

    // With a supplied handler, disposeHandler false leaves that handler with the caller; Dispose
    // here releases only the HttpClient.
    _http = handler == null ? new HttpClient() : new HttpClient(handler, false);
    _http.BaseAddress = BaseUrl;
    _http.Timeout = Timeout;
  }

  public Uri BaseUrl => _base;

  // An http/https address with a path that ends in '/' -- so "api/v1/..." resolves under "api/".
  // Returns null when it is not an absolute web address.
  public static Uri ValidBase(string url)
  {
    var u = (url ?? "").Trim().TrimEnd('/') + "/";
    if (!Uri.TryCreate(u, UriKind.Absolute, out var uri))
      return null;

    // A query or fragment in the base address would be lost when relative paths resolve against
    // it, so such addresses are rejected.
    if ((uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        || uri.Query.Length > 0 || uri.Fragment.Length > 0)
      return null;

    return uri;
  }

  public Task<LicenceCall> RequestCodeAsync(string email, CancellationToken ct)
    => PostAsync("v1/auth/code", null, new JsonObject { ["email"] = email }, ct);

  public Task<LicenceCall> LoginAsync(string email, string code, CancellationToken ct)
    => PostAsync("v1/auth/login", null, new JsonObject { ["email"] = email, ["code"] = code }, ct);

  public Task<LicenceCall> ActivateAsync(string session, string deviceId, string deviceName,
    string appVersion, bool refresh, CancellationToken ct)
  {
    var body = new JsonObject
    {
      ["product"] = Product,
      ["deviceId"] = deviceId,
      ["appVersion"] = appVersion
    };
    if (!string.IsNullOrEmpty(deviceName))
      body["deviceName"] = deviceName;

    // Refresh and first activation send the same body and differ only in endpoint.
    return PostAsync(refresh ? "v1/refresh" : "v1/activate", session, body, ct);
  }

  public Task<LicenceCall> DeactivateAsync(string session, string deviceId, CancellationToken ct)
    => PostAsync("v1/deactivate", session,
      new JsonObject { ["product"] = Product, ["deviceId"] = deviceId }, ct);

  private async Task<LicenceCall> PostAsync(string path, string session, JsonObject body, CancellationToken ct)
  {
    using var req = new HttpRequestMessage(HttpMethod.Post, path);
    req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
    req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

    // RequestCodeAsync and LoginAsync pass null here, so they send no Authorization header.
    if (session != null)
      req.Headers.Authorization =
        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session);

    // When the caller's own token is cancelled, the exception propagates rather than being
    // reported as offline.
    try
    {
      using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
      // The body is read whatever the status code, so 4xx and 5xx replies still yield their JSON.
      var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

      JsonObject obj = null;
      try
      {
        // An empty body, malformed JSON, or a JSON array or scalar all leave obj null.
        obj = text.Length == 0 ? null : JsonNode.Parse(text) as JsonObject;
      }
      catch (JsonException)
      {
        obj = null;
      }

      // The error is kept only when "error" holds a JSON string; a number or object under that key
      // gives null.
      var error = (obj?["error"] as JsonValue)?.TryGetValue<string>(out var e) == true ? e : null;
      // Any HTTP status, including an error status, counts as the server's answer and is passed on
      // unchanged.
      return new LicenceCall((int)resp.StatusCode, error, obj);
    }
    catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or IOException)
      && !ct.IsCancellationRequested)
    {
      // No answer from the server.
      return LicenceCall.Offline;
    }
  }

  public void Dispose() => _http.Dispose();
}
