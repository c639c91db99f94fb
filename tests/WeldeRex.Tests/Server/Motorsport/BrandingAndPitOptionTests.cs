/*
 * Drives the branding and pit-options endpoints over HTTP against a shared in-process host. It
 * checks both the answers and what lands in the settings folder. A logo is put, read back byte for
 * byte and removed, while uploads whose bytes or declared type are not allowed get a 400 with an
 * error text. Pit options are merged as patches: a null removes a car, values come back as
 * strings, and one bad field refuses the whole patch.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using static WeldeRex.Tests.Server.ServerProcess;

namespace WeldeRex.Tests.Server.Motorsport;

public class BrandingAndPitOptionTests(MotorsportJobsHost host) : IClassFixture<MotorsportJobsHost>
{
    // A 1x1 PNG.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    private HttpClient Http => host.Http;

    [Fact]
    public async Task Logo_IsPutAndReadBack_ThenRemoved()
    {
        // The four requests run in order before any assertion, so the last GET comes after the
        // delete and must answer 404.
        using var put = await Http.PutAsync("api/branding/logo", Image(Png, "image/png"));
        var info = JsonNode.Parse(await put.Content.ReadAsStringAsync())!;
        using var get = await Http.GetAsync("api/branding/logo");
        var bytes = await get.Content.ReadAsByteArrayAsync();
        using var delete = await Http.DeleteAsync("api/branding/logo");
        using var gone = await Http.GetAsync("api/branding/logo");

        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        Assert.True((bool)info["logo"]!);
        Assert.NotEqual("", (string?)info["logo_version"]);
        Assert.Equal("image/png", get.Content.Headers.ContentType?.MediaType);
        // nosniff tells the browser not to guess a different type from the bytes, so the declared
        // image type is the one used.
        Assert.Equal("nosniff", get.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal(Png, bytes);
        Assert.False((bool)JsonNode.Parse(await delete.Content.ReadAsStringAsync())!["logo"]!);
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Theory]
    [InlineData("not a picture", "image/png", "the logo must be a PNG, JPEG or SVG picture")]
    [InlineData("JPEG", "image/png", "that file is not the picture its type says (PNG, JPEG or SVG)")]
    [InlineData("PNG", "image/gif", "the logo must be a PNG, JPEG or SVG picture")]
    [InlineData("", "image/png", "the logo is empty")]
    public async Task Logo_ThatIsNotTheImageItSays_IsRefused(string body, string type, string error)
    {
        // The JPEG case sends JPEG-marked bytes under a PNG type, the PNG case sends real PNG
        // bytes under a type outside the allowed three, and every other case is sent as UTF-8
        // text, the empty one included.
        var data = body switch
        {
            "JPEG" => [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10],
            "PNG" => Png,
            _ => Encoding.UTF8.GetBytes(body),
        };
        using var put = await Http.PutAsync("api/branding/logo", Image(data, type));

        Assert.Equal(HttpStatusCode.BadRequest, put.StatusCode);
        Assert.Equal(error, (string?)JsonNode.Parse(await put.Content.ReadAsStringAsync())!["error"]);
    }

    [Fact]
    public async Task Colour_IsKeptInLowerCase_AndABadOneIsRefused()
    {
        using var good = await Http.PutAsync("api/branding", Json("""{"colour":"#6932FF","header_line":"  Blue Racing  "}"""));
        using var bad = await Http.PutAsync("api/branding", Json("""{"colour":"blue"}"""));
        // The bad colour's 400 leaves the good values in place, as this later GET shows with the
        // colour lower-cased and the header line trimmed.
        var info = JsonNode.Parse(await Http.GetStringAsync("api/branding"))!;

        Assert.Equal(HttpStatusCode.OK, good.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("#6932ff", (string?)info["colour"]);
        Assert.Equal("Blue Racing", (string?)info["header_line"]);
    }

    [Fact]
    public async Task PitOptions_AreSaved_AndANullRemovesACar()
    {
        using var put = await Http.PutAsync("api/pit-options",
            Json("""{"cars":{"7":{"fuel":"full","tyres":4},"12":{"driver":"swap"}},"lane":{"limit":60,"open":true}}"""));
        using var remove = await Http.PutAsync("api/pit-options", Json("""{"cars":{"12":null}}"""));
        var read = JsonNode.Parse(await Http.GetStringAsync("api/pit-options"))!;
        var file = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(host.SettingsDir, "pit-options.json")))!;

        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        Assert.Equal(HttpStatusCode.OK, remove.StatusCode);
        // The numeric tyres count, the limit and the true flag come back as strings, and car 12 is
        // gone after its null patch while car 7 stays.
        Assert.Equal("""{"7":{"fuel":"full","tyres":"4"}}""", read["cars"]!.ToJsonString());
        Assert.Equal("""{"limit":"60","open":"true"}""", read["lane"]!.ToJsonString());
        Assert.Equal(read["cars"]!.ToJsonString(), file["cars"]!.ToJsonString());
        // The saved file holds the same cars as the answer but carries no version field.
        Assert.Null(file["version"]);
    }

    [Theory]
    [InlineData("""{"cars":{"#7":{"fuel":"full"}}}""", "#7 is not a car number")]
    [InlineData("""{"cars":{"8":{"note":"TOO_LONG"}}}""", "car 8: note is too long (at most 64 characters)")]
    [InlineData("""{"lane":{"limit":[60]}}""", "lane: limit must be text, a number or true/false")]
    [InlineData("""{"pits":{}}""", "unknown field pits")]
    public async Task PitOptions_ABadPatch_IsRefusedWhole(string patch, string error)
    {
        // The placeholder becomes 65 characters, one over the 64 named in the error.
        using var put = await Http.PutAsync("api/pit-options", Json(patch.Replace("TOO_LONG", new string('x', 65))));
        var read = JsonNode.Parse(await Http.GetStringAsync("api/pit-options"))!;

        Assert.Equal(HttpStatusCode.BadRequest, put.StatusCode);
        Assert.Equal(error, (string?)JsonNode.Parse(await put.Content.ReadAsStringAsync())!["error"]);
        // Car 8 only ever appears in a refused patch, so its absence shows nothing of a bad patch
        // was saved, even on a host other tests also write to.
        Assert.Null(read["cars"]!["8"]);
    }

    private static ByteArrayContent Image(byte[] data, string type)
    {
        var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue(type);
        return content;
    }
}
