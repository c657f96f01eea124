/*
 * Checks the HTML pages and archive files that the service serves. Each page must carry the
 * injected token script just before </head>. For the archive checks, folders are written straight
 * under Paths.ArchiveDir and then read back through /api/archive and the /archive/ file route.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace TelviNia.Tests;

public class PageTests
{
    [Fact]
    public void Pages_are_served_with_the_token_injected_before_the_head_closes()
    {
        foreach (var page in new[] { "/", "/bible", "/vault", "/archive", "/history", "/downloads", "/settings", "/agent", "/snaps", "/omni" })
        {
            var (status, html) = Bridge.Send(HttpMethod.Get, page);
            Assert.Equal(HttpStatusCode.OK, status);
            // Serialising the token gives the quoted JavaScript string literal that the page is
            // expected to contain.
            Assert.Contains($"window.ELDAVAN_TOKEN={JsonSerializer.Serialize(Paths.Token())};window.ELDAVAN_CDP=\"9333\";</script></head>", html);
        }
        Assert.Equal(HttpStatusCode.NotFound, Bridge.Send(HttpMethod.Get, "/nope.html").Status);
    }

    // an archive folder as ArchiveService.CaptureAsync leaves it
    static string WriteArchive(string title, string archived)
    {
        var id = "bm_" + Guid.NewGuid().ToString("N")[..10];
        var dir = Directory.CreateDirectory(Path.Combine(Paths.ArchiveDir, id)).FullName;
        File.WriteAllText(Path.Combine(dir, "page.html"), "<html>" + title + "</html>");
        File.WriteAllText(Path.Combine(dir, "page.md"), "# " + title);
        // meta.json lists shot.png and page.txt, but neither file is written. The test expects
        // shot to be null and shot.png to give 404.
        File.WriteAllText(Path.Combine(dir, "meta.json"), JsonSerializer.Serialize(new
        {
            id, url = "https://example.com/" + title, title, sha256 = "ab", bytes = 12L, archived,
            files = new[] { "page.html", "page.txt", "page.md", "shot.png", "thumb.png" }, layout = "WebView2"
        }, new JsonSerializerOptions { WriteIndented = true }));
        return id;
    }

    [Fact]
    public void Archives_list_newest_first_with_their_time_and_serve_their_files()
    {
        // Setting the time a year ahead puts these two archives before any others in the
        // newest-first list. The "o" round-trip format lets the at field be compared as text.
        var now = DateTime.UtcNow.AddYears(1);
        var older = WriteArchive("older", now.AddDays(-1).ToString("o"));
        var newer = WriteArchive("newer", now.ToString("o"));

        var items = Bridge.Get("/api/archive").GetProperty("items").EnumerateArray().ToList();
        var ids = items.Select(i => i.GetProperty("id").GetString()).ToList();
        Assert.True(ids.IndexOf(newer) < ids.IndexOf(older));
        var item = items[ids.IndexOf(newer)];
        Assert.Equal(now.ToString("o"), item.GetProperty("at").GetString());
        Assert.Equal($"archive/{newer}/page.md", item.GetProperty("md").GetString());
        Assert.Equal(JsonValueKind.Null, item.GetProperty("shot").ValueKind);

        var md = Bridge.Send(HttpMethod.Get, $"/archive/{newer}/page.md");
        Assert.Equal((HttpStatusCode.OK, "# newer"), md);
        Assert.Equal(HttpStatusCode.NotFound, Bridge.Send(HttpMethod.Get, $"/archive/{newer}/shot.png").Status);
        using var page = new HttpClient().Send(new HttpRequestMessage(HttpMethod.Get, Bridge.Url($"/archive/{newer}/page.html")));
        // A raw HttpClient is used here because Send returns only the status and body, not the
        // headers.
        Assert.Equal("sandbox", page.Headers.GetValues("Content-Security-Policy").Single());
        // An id in uppercase does not have the expected shape and is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, Bridge.Send(HttpMethod.Get, "/archive/BM_X/page.md").Status);
    }
}
