/*
 * Drives one running Sim-edition server over HTTP to check the overlay settings, garage-cover
 * picture, overlay event stream, spotter stream and spoken-question routes. The xUnit class
 * fixture gives every test the same server process, so state one test leaves behind, such as the
 * spotter switched on, is what later tests meet. Each replay first copies the race capture under a
 * fresh random name into the server's data folder and then asks the server to play it. The stream
 * tests open their stream reading headers only, start the replay, then parse each "data: " line as
 * JSON until the event they wait for arrives or sixty seconds pass.
 */
using System.Net;
using System.Text.Json.Nodes;
using WeldeRex.Connectors.IRacing.Decoding;
using WeldeRex.Connectors.IRacing.Sdk;
using static WeldeRex.Tests.Server.ServerProcess;

namespace WeldeRex.Tests.Server.Overlays;

/// <summary>The Sim edition's overlay, overlay-stream and spotter routes on a running server.</summary>
public class OverlayServerTests(SimServer sim) : IClassFixture<SimServer>
{
    // tests/data/iracing/race.ircap: a 3-lap race of three cars at 2 Hz, the player in car #7.
    private static readonly string Race = Path.Combine(AppContext.BaseDirectory, "data", "iracing", "race.ircap");

    /// <summary>
    /// Every request goes through the fixture server's client, whose base address is the server's
    /// loopback root, so the routes here are relative paths with no leading slash.
    /// </summary>
    private HttpClient Http => sim.Server.Http;

    [Fact]
    public async Task OverlaySettings_AreSavedAndReadBack()
    {
        // The per-overlay patch and the global patch go to different routes; the single read below
        // must show both in one document.
        using var put = await Http.PutAsync("api/overlays/relative", Json("""{"enabled":true,"opacity":0.5}"""));
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        using var global = await Http.PutAsync("api/overlays", Json("""{"corner_labels":"turn"}"""));
        Assert.Equal(HttpStatusCode.OK, global.StatusCode);

        // The read returns every overlay in an array keyed by id, with global options such as
        // corner_labels at the top level.
        var read = JsonNode.Parse(await Http.GetStringAsync("api/overlays"))!;
        var relative = read["overlays"]!.AsArray().Single(o => (string?)o!["id"] == "relative")!;
        Assert.True((bool)relative["enabled"]!);
        Assert.Equal(0.5, (double)relative["opacity"]!);
        Assert.Equal("turn", (string?)read["corner_labels"]);
        // Written to overlays.json in the settings folder.
        var saved = File.ReadAllText(Path.Combine(sim.Server.DataRoot, "overlays.json"));
        // Reading the file rather than the response shows the global option reached disk, not just
        // the server's memory.
        Assert.Contains("\"turn\"", saved);
    }

    /// <summary>
    /// An unknown overlay id gives 404 even with a valid empty object, a JSON array where an object
    /// is wanted gives 400, and text that is not JSON gives 400 on the global route.
    /// </summary>
    [Theory]
    [InlineData("api/overlays/no_such_overlay", "{}", HttpStatusCode.NotFound)]
    [InlineData("api/overlays/relative", "[1]", HttpStatusCode.BadRequest)]
    [InlineData("api/overlays", "not json", HttpStatusCode.BadRequest)]
    public async Task PutOverlay_RefusesABadIdOrBody(string path, string body, HttpStatusCode expected)
    {
        using var put = await Http.PutAsync(path, Json(body));

        Assert.Equal(expected, put.StatusCode);
    }

    [Fact]
    public async Task GarageCover_TakesAPicture_RefusesOtherBytes_AndIsRemoved()
    {
        // Twelve bytes the server must accept under image/png; they are read back and compared
        // byte for byte.
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0];
        using var put = await Http.PutAsync("api/overlays/garagecover/image", Picture(png, "image/png"));
        Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        using var get = await Http.GetAsync("api/overlays/garagecover/image");
        Assert.Equal("image/png", get.Content.Headers.ContentType?.MediaType);
        Assert.Equal(png, await get.Content.ReadAsByteArrayAsync());

        // The same declared type with plain text bytes is refused, so the refusal cannot come from
        // the header alone.
        using var text = await Http.PutAsync("api/overlays/garagecover/image", Picture("hello"u8.ToArray(), "image/png"));
        Assert.Equal(HttpStatusCode.BadRequest, text.StatusCode);

        // The delete's own status is not checked; the 404 on the following GET is what shows the
        // picture is gone.
        using var delete = await Http.DeleteAsync("api/overlays/garagecover/image");
        using var gone = await Http.GetAsync("api/overlays/garagecover/image");
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task OverlayStream_SendsFramesFromAReplayedCapture()
    {
        // ResponseHeadersRead returns as soon as headers arrive, so the open-ended stream is read
        // line by line instead of being buffered to its end; parts=session is checked at the end
        // by a session block present and no cars block.
        using var response = await Http.GetAsync("api/overlay/stream?hz=20&parts=session", HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        await Replay(Copy(Race));

        // Distinct capture times are counted, so the loop needs frames at two different values of
        // t; repeats of one t do not end it.
        var times = new HashSet<double>();
        JsonNode? frame = null;
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (times.Count < 2)
        {
            // The token makes the read throw after 60 s instead of hanging, and a null line,
            // meaning the stream closed, fails the test.
            var line = await reader.ReadLineAsync(limit.Token);
            Assert.NotNull(line);
            if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
            var data = JsonNode.Parse(line["data: ".Length..])!;
            // Only events in replay mode flagged frame:true count; every other event is skipped.
            if ((string?)data["mode"] != "replay" || data["frame"]?.GetValue<bool>() != true) continue;
            frame = data;
            times.Add((double)data["t"]!);
        }

        Assert.NotNull(frame!["session"]);
        Assert.Null(frame["cars"]);
    }

    [Fact]
    public async Task Spotter_CallsACarAlongsideInAReplayedFrame()
    {
        // The spotter is switched on through the global overlay settings before its stream is
        // opened.
        using var on = await Http.PutAsync("api/overlays", Json("""{"spotter":{"enabled":true}}"""));
        Assert.Equal(HttpStatusCode.OK, on.StatusCode);
        using var response = await Http.GetAsync("api/spotter/stream", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        // At twice its speed: the spotter looks at the feed every 50 ms and starts afresh after a jump
        // of 3 s of capture time, so a busy machine's pauses must not skip the car coming alongside.
        await Replay(Alongside(Copy(Race), from: 10, to: 20), speed: 2);

        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Every event id is kept in arrival order so the first one can be checked after the loop.
        var ids = new List<string?>();
        JsonNode? call = null;
        while (call is null)
        {
            var line = await reader.ReadLineAsync(limit.Token);
            Assert.NotNull(line);
            if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
            var data = JsonNode.Parse(line["data: ".Length..])!;
            ids.Add((string?)data["id"]);
            if ((string?)data["id"] == "radar.car_left") call = data;
        }

        // The stream must open with the warm-up event, before any radar call.
        Assert.Equal("spotter.warm", ids[0]);
        Assert.Equal("Car left", (string?)call["text"]);
        Assert.Equal("safety", (string?)call["priority"]);
        Assert.Equal(80, (int)call["volume"]!);
    }

    [Fact]
    public async Task AskCharlie_AnswersTheHeardQuestion_AndQuieterStepsTheChattinessDown()
    {
        // The grammar lists the questions the ask route understands; quiet must be among them.
        var grammar = JsonNode.Parse(await Http.GetStringAsync("api/spotter/ask/grammar"))!;
        Assert.Contains(grammar["questions"]!.AsArray(), q => (string?)q!["id"] == "quiet");

        // At confidence 0.3 the question only gets a request to repeat and chattiness stays
        // normal; at 0.9 the same question is acted on and chattiness drops to essential.
        Assert.Equal("Say again?", await Ask("""{"id":"quiet","confidence":0.3}"""));
        Assert.Equal("normal", (string?)JsonNode.Parse(await Http.GetStringAsync("api/overlays"))!["spotter"]!["chattiness"]);
        Assert.Equal("Essentials only.", await Ask("""{"id":"quiet","confidence":0.9}"""));
        Assert.Equal("essential", (string?)JsonNode.Parse(await Http.GetStringAsync("api/overlays"))!["spotter"]!["chattiness"]);
    }

    private async Task<string?> Ask(string body)
    {
        // Posts the heard question as JSON and returns the reply's answer field, or null when it
        // has none.
        using var post = await Http.PostAsync("api/spotter/ask", Json(body));
        return (string?)JsonNode.Parse(await post.Content.ReadAsStringAsync())!["answer"];
    }

    /// <summary>Puts a capture in the server's data folder and plays it (at ten times its speed unless told).</summary>
    private async Task Replay(string file, int speed = 10)
    {
        // The file is named as data/ plus the copy's file name, data/ meaning the server's data
        // folder where Copy puts it; the $$ raw string keeps single braces as literal JSON.
        using var start = await Http.PostAsync("api/source/replay",
            Json($$"""{"file":"data/{{Path.GetFileName(file)}}","speed":{{speed}}}"""));
        Assert.Equal(HttpStatusCode.OK, start.StatusCode);
    }

    private string Copy(string capture)
    {
        // Eight hex characters of a new GUID give each copy its own name, so repeated replays on
        // the shared server never meet an existing file, on which File.Copy would throw.
        var to = Path.Combine(sim.Server.DataRoot, Guid.NewGuid().ToString("N")[..8] + ".ircap");
        File.Copy(capture, to);
        return to;
    }

    /// <summary>
    /// Rewrites a capture with the project's own reader and writer, a car on the player's left
    /// (CarLeftRight 2) in telemetry records <paramref name="from"/> to <paramref name="to"/>.
    /// </summary>
    private static string Alongside(string capture, int from, int to)
    {
        // Every record is read into memory first because the same path is deleted and rewritten
        // below.
        var records = CaptureReader.Read(capture).ToList();
        // The header record's payload is the JSON layout of the telemetry variables, which gives
        // CarLeftRight's offset inside each telemetry payload.
        var layout = TelemetryLayout.FromHeaderJson(records.First(r => r.Type == RecordType.Header).Payload);
        // Example: a variable at layout offset 100 is written at byte 104 of the record payload.
        var offset = 4 + layout.Var("CarLeftRight")!.Offset;   // after the record's 4-byte prefix
        File.Delete(capture);
        using (var writer = new CaptureWriter(capture))
        {
            var telemetry = 0;
            foreach (var r in records)
            {
                var payload = r.Payload;
                // telemetry++ counts telemetry records only, from zero, and the pattern captures
                // the value before the increment; with from 10 and to 20, records 10 to 19, ten
                // records, are set to 2 as a four-byte int, which at 2 Hz is 5 s of capture time.
                if (r.Type == RecordType.Telemetry && telemetry++ is var n && n >= from && n < to)
                    BitConverter.TryWriteBytes(payload.AsSpan(offset), 2);
                // Each record, edited or not, is written back in its original order with its type
                // and UTC time.
                writer.Write(r.Type, r.Utc, [], payload);
            }
        }
        return capture;
    }

    private static ByteArrayContent Picture(byte[] bytes, string type)
    {
        // The content type is set explicitly so the declared type and the bytes can disagree, as
        // the refused upload needs.
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new(type);
        return content;
    }
}
