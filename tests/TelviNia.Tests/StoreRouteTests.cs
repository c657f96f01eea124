/*
 * Drives the vault, history, settings, agent control, archive hand-off, snapshots, model weights
 * and the bridge's request checks through the shared service. Several tests steer or read
 * Bridge.Host between requests by setting ActiveUrl, clearing Evals or reading Opened, so they
 * depend on tests running one at a time. Some tests seed state by calling HistoryStore, BibleStore
 * or the models folder directly, then check what the HTTP routes report.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace TelviNia.Tests;

public class StoreRouteTests
{
    [Fact]
    public void Vault_keeps_secrets_out_of_the_list_and_fills_only_the_matching_site()
    {
        // A vault id is vt_ followed by ten lowercase hex digits.
        var id = Bridge.Post("/api/vault/set", new { label = "Example", user = "sam", url = "https://www.example.com", secret = "s3cret" }).GetProperty("id").GetString()!;
        Assert.Matches("^vt_[0-9a-f]{10}$", id);
        // The secret must not appear as plain text in the vault file.
        Assert.DoesNotContain("s3cret", File.ReadAllText(Paths.VaultFile));

        var listed = Bridge.Get("/api/vault").GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetString() == id);
        // The list returns an empty secret; only reveal hands back the real value.
        Assert.Equal("", listed.GetProperty("secret").GetString());
        Assert.Equal("s3cret", Bridge.Post("/api/vault/reveal", new { id }).GetProperty("secret").GetString());

        // The active tab's host differs from the saved site's host, so fill is refused, and the
        // error names the active host.
        Bridge.Host.ActiveUrl = "https://evil.test/login";
        var refused = Bridge.Post("/api/vault/fill", new { id });
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Contains("evil.test", refused.GetProperty("error").GetString());

        Bridge.Host.ActiveUrl = "https://example.com/login";
        Bridge.Host.Evals.Clear();
        Assert.True(Bridge.Post("/api/vault/fill", new { id }).GetProperty("filled").GetBoolean());
        Assert.Equal(7, Bridge.Host.Evals.Single().Tab);
        // The script runs on the active tab, 7, and carries the secret as a quoted string.
        Assert.Contains("\"s3cret\"", Bridge.Host.Evals.Single().Js);

        Assert.True(Bridge.Post("/api/vault/remove", new { id }).GetProperty("ok").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, Bridge.Send(HttpMethod.Post, "/api/vault/reveal", new { id }).Status);

        // a vault that cannot be decrypted is kept, not replaced by the next save
        var kept = File.ReadAllBytes(Paths.VaultFile);
        // Three bytes cannot be decrypted, so the next save must fail with 500 and leave those
        // bytes on disk.
        File.WriteAllBytes(Paths.VaultFile, new byte[] { 1, 2, 3 });
        try
        {
            Assert.Equal(HttpStatusCode.InternalServerError, Bridge.Send(HttpMethod.Post, "/api/vault/set", new { label = "New", secret = "x" }).Status);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Paths.VaultFile));
        }
        finally { File.WriteAllBytes(Paths.VaultFile, kept); }
    }

    [Fact]
    public void History_is_listed_newest_first_filtered_by_every_term_and_cleared()
    {
        // Clearing first removes entries left by earlier tests, so the order and counts below are
        // exact.
        HistoryStore.Clear();
        HistoryStore.Add("https://a.example/one", "Alpha page");
        HistoryStore.Add("https://b.example/two", "Beta page");
        HistoryStore.Add("https://c.example/three", "Alpha beta");

        var all = Bridge.Get("/api/history").GetProperty("items").EnumerateArray().Select(i => i.GetProperty("url").GetString()).ToList();
        Assert.Equal(new[] { "https://c.example/three", "https://b.example/two", "https://a.example/one" }, all);
        // Every term must match, ignoring case. 'Alpha page' lacks beta and 'Beta page' lacks
        // alpha, so only 'Alpha beta' is left.
        var hits = Bridge.Get("/api/history?q=alpha+BETA").GetProperty("items");
        Assert.Equal("https://c.example/three", hits.EnumerateArray().Single().GetProperty("url").GetString());
        Assert.Equal(2, Bridge.Get("/api/history?limit=2").GetProperty("items").GetArrayLength());

        Bridge.Post("/api/history/clear", new { });
        Assert.Equal(0, Bridge.Get("/api/history").GetProperty("items").GetArrayLength());
        // Health reports the history count, which is zero after the clear.
        Assert.Equal(0, Bridge.Get("/api/health").GetProperty("history").GetInt32());
        // The downloads come straight from TestHost.DownloadsList.
        Assert.Equal("completed", Bridge.Get("/api/downloads").GetProperty("items")[0].GetProperty("state").GetString());
    }

    [Fact]
    public void Settings_round_trip_and_a_bad_body_is_refused()
    {
        // The body sets only two fields, and both must read back from GET.
        Bridge.Post("/api/settings", new { omniEnabled = true, omniModel = "tiny.gguf" });
        var s = Bridge.Get("/api/settings");
        Assert.True(s.GetProperty("omniEnabled").GetBoolean());
        Assert.Equal("tiny.gguf", s.GetProperty("omniModel").GetString());

        // The omni mode route writes omniEnabled into the same settings.
        Bridge.Post("/api/omni/mode", new { enabled = false });
        Assert.False(Bridge.Get("/api/settings").GetProperty("omniEnabled").GetBoolean());

        // A string body is posted raw, and text that is not JSON is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, Bridge.Send(HttpMethod.Post, "/api/settings", "{not json").Status);
        // The count of 3 comes from TestHost.CookieCountAsync.
        Assert.Equal(3, Bridge.Get("/api/cookies").GetProperty("count").GetInt32());
    }

    [Fact]
    public void Agent_control_reaches_the_chosen_tab_and_refuses_calls_missing_their_subject()
    {
        // agent/open always asks for a new tab, while /api/open passes newTab through. The tab
        // comes back as the string "7".
        var tab = Bridge.Post("/api/agent/open", new { url = "https://example.com/x" }).GetProperty("tab").GetString();
        Assert.Equal(("https://example.com/x", true), Bridge.Host.Opened);
        Bridge.Post("/api/open", new { url = "https://example.com/y", newTab = false });
        Assert.Equal(("https://example.com/y", false), Bridge.Host.Opened);
        // A tab in the query string is used when the body has none. A tab in the body wins over
        // the query.
        Assert.Equal(3, Bridge.Post("/api/agent/zoom?tab=3", new { factor = 1.5 }).GetProperty("tabId").GetInt32());
        Assert.Equal(9, Bridge.Post("/api/agent/zoom?tab=3", new { factor = 1.5, tab = 9 }).GetProperty("tabId").GetInt32());
        // the id that open hands out, sent back as it came
        Assert.Equal(7, Bridge.Post("/api/agent/zoom", new { factor = 1.5, tab }).GetProperty("tabId").GetInt32());
        // Close succeeds because TestHost accepts only tab 7.
        Assert.True(Bridge.Post("/api/agent/close", new { tab }).GetProperty("ok").GetBoolean());

        // A missing url, tab or find text, or a js value that is only whitespace, is refused with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, Bridge.Send(HttpMethod.Post, "/api/agent/open", new { }).Status);
        Assert.Equal(HttpStatusCode.BadRequest, Bridge.Send(HttpMethod.Post, "/api/agent/eval", new { js = " " }).Status);
        Assert.Equal(HttpStatusCode.BadRequest, Bridge.Send(HttpMethod.Post, "/api/agent/close", new { }).Status);
        Assert.Equal(HttpStatusCode.BadRequest, Bridge.Send(HttpMethod.Post, "/api/agent/find", new { }).Status);
    }

    [Fact]
    public void Archiving_finds_the_record_by_id_or_by_its_url_and_hands_it_to_the_window()
    {
        // The record is added straight through BibleStore, bypassing HTTP.
        var rec = BibleStore.Add($"https://Archive.example/{Guid.NewGuid():N}/", "To keep", "", null, "", "manual").Record;

        // An uppercased host with /#top appended still finds the stored record. The echo from
        // ArchiveAsync shows that the stored URL, title and id were handed over.
        var byUrl = Bridge.Post("/api/bible/archive", new { url = rec.Url.Replace("archive.example", "ARCHIVE.example") + "/#top" });
        Assert.Equal((rec.Url, "To keep", rec.Id), (byUrl.GetProperty("url").GetString(), byUrl.GetProperty("title").GetString(), byUrl.GetProperty("id").GetString()));
        Assert.Equal(rec.Url, Bridge.Post("/api/bible/archive", new { id = rec.Id }).GetProperty("url").GetString());
        // A URL that no record has gives 404.
        Assert.Equal(HttpStatusCode.NotFound, Bridge.Send(HttpMethod.Post, "/api/bible/archive", new { url = "https://nowhere.example" }).Status);
    }

    [Fact]
    public void Snaps_are_taken_listed_served_and_deleted()
    {
        // The snap id ends with the mode, here -full.png.
        var snap = Bridge.Post("/api/snap", new { mode = "full" }).GetProperty("snap");
        var id = snap.GetProperty("id").GetString()!;
        Assert.EndsWith("-full.png", id);
        Assert.Contains(Bridge.Get("/api/snaps").GetProperty("items").EnumerateArray(), i => i.GetProperty("id").GetString() == id);

        var shot = Bridge.Send(HttpMethod.Get, snap.GetProperty("url").GetString()!);
        Assert.Equal(HttpStatusCode.OK, shot.Status);
        // The first byte is not valid UTF-8 on its own, so reading the body as text turns it into
        // U+FFFD. The Replace puts the expected character back before the prefix check.
        Assert.StartsWith("\u0089PNG", shot.Body.Replace('\uFFFD', '\u0089'));
        // A path whose segments do not have the shape the route expects is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, Bridge.Send(HttpMethod.Get, "/shots/today/x.png").Status);

        Assert.True(Bridge.Post("/api/snaps/delete", new { id }).GetProperty("ok").GetBoolean());
        // A second delete of the same id reports ok false.
        Assert.False(Bridge.Post("/api/snaps/delete", new { id }).GetProperty("ok").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, Bridge.Send(HttpMethod.Get, snap.GetProperty("url").GetString()!).Status);
    }

    [Fact]
    public void Weights_are_served_whole_or_by_range_and_paths_stay_inside()
    {
        Directory.CreateDirectory(Paths.ModelsDir);
        // A ten-byte file makes the ranges easy to check by position.
        File.WriteAllText(Path.Combine(Paths.ModelsDir, "tiny.gguf"), "0123456789");

        var whole = Bridge.Send(HttpMethod.Get, "/omni/weights/tiny.gguf");
        Assert.Equal("0123456789", whole.Body);
        // Range ends are inclusive: bytes=2-5 returns positions 2 to 5, "2345", with 206. bytes=7-
        // runs to the end and returns "789".
        var part = Bridge.Send(HttpMethod.Get, "/omni/weights/tiny.gguf", tweak: r => r.Headers.Add("Range", "bytes=2-5"));
        Assert.Equal(HttpStatusCode.PartialContent, part.Status);
        Assert.Equal("2345", part.Body);
        Assert.Equal("789", Bridge.Send(HttpMethod.Get, "/omni/weights/tiny.gguf", tweak: r => r.Headers.Add("Range", "bytes=7-")).Body);

        Assert.Equal(HttpStatusCode.NotFound, Bridge.Send(HttpMethod.Get, "/omni/weights/none.gguf").Status);
        // An encoded ../ in the name is refused with 400 before any file lookup, rather than
        // reading outside the models folder.
        Assert.Equal(HttpStatusCode.BadRequest, Bridge.Send(HttpMethod.Get, "/omni/weights/..%2Fstate%2Fbible.json").Status);
        Assert.Contains(Bridge.Get("/api/omni/state").GetProperty("models").EnumerateArray(), m => m.GetProperty("files").GetInt32() >= 1);
    }

    [Fact]
    public void Bridge_refuses_posts_without_the_token_foreign_hosts_and_unlisted_origins()
    {
        // A request with no token and one with a wrong token both get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, Bridge.Send(HttpMethod.Post, "/api/history/clear", new { }, token: false).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, Bridge.Send(HttpMethod.Post, "/api/history/clear", new { }, token: false,
            tweak: r => r.Headers.Add("X-ELDAVAN-Token", "guess")).Status);
        // A Host header that does not name the service's own address is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, Bridge.Send(HttpMethod.Get, "/api/health", tweak: r => r.Headers.Host = "evil.example:9337").Status);
        // an action needs the token whatever the method; a read route answers a GET without it
        Assert.Equal(HttpStatusCode.Unauthorized, Bridge.Send(HttpMethod.Get, "/api/history/clear", token: false).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, Bridge.Send(HttpMethod.Put, "/api/vault/reveal", new { id = "vt_0000000000" }, token: false).Status);
        Assert.Equal(HttpStatusCode.OK, Bridge.Send(HttpMethod.Get, "/api/history", token: false).Status);

        using var http = new HttpClient();
        // An origin on the allowed list is echoed in Access-Control-Allow-Origin. The foreign
        // origin below gets no such header.
        using var ok = http.Send(new HttpRequestMessage(HttpMethod.Get, Bridge.Url("/api/health")) { Headers = { { "Origin", "http://localhost:8796" } } });
        Assert.Equal("http://localhost:8796", ok.Headers.GetValues("Access-Control-Allow-Origin").Single());
        using var foreign = http.Send(new HttpRequestMessage(HttpMethod.Get, Bridge.Url("/api/health")) { Headers = { { "Origin", "http://evil.example" } } });
        Assert.False(foreign.Headers.Contains("Access-Control-Allow-Origin"));
    }
}
