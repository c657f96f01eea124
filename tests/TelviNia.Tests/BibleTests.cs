/*
 * Runs the bookmark routes end to end through Bridge: adding with duplicate detection, search,
 * update, pinning to favourites, stats, marking a record deleted and reordering favourites.
 * Records from earlier tests and runs stay in the shared state directory, so each test makes its
 * own URLs with NewUrl. Stored URLs are compared with BibleStore.Normalize rather than with fixed
 * strings.
 */
using System.Net;
using Xunit;

namespace TelviNia.Tests;

public class BibleTests
{
    /// <summary>
    /// The GUID path keeps each URL unique, and the mixed-case host and #part fragment give the
    /// store's URL normalisation something to handle.
    /// </summary>
    static string NewUrl() => $"https://Docs.Example.org/{Guid.NewGuid():N}/#part";

    [Fact]
    public void Records_are_added_once_found_updated_pinned_and_counted()
    {
        var url = NewUrl();
        // 'nowhere' is not one of the store's folders, so the record is expected to land in Inbox
        // instead.
        var add = Bridge.Post("/api/bible/add", new { url, title = "Zebra handbook", folder = "nowhere", tags = "guide, Zoo" });
        Assert.Equal("added", add.GetProperty("status").GetString());
        var rec = add.GetProperty("record");
        var id = rec.GetProperty("id").GetString()!;
        Assert.Matches("^bm_[0-9a-f]{10}$", id);
        Assert.Equal(BibleStore.Normalize(url), rec.GetProperty("url").GetString());
        Assert.Equal("Inbox", rec.GetProperty("folder").GetString());
        Assert.Equal("docs.example.org", rec.GetProperty("domain").GetString());

        // ToLowerInvariant leaves the GUID path as it is, since the N format is already lowercase
        // hex, and the host is then partly uppercased. The store must still match the first record
        // and answer exists with the same id.
        var again = Bridge.Post("/api/bible/add", new { url = url.ToLowerInvariant().Replace("docs.example.org", "DOCS.example.org") });
        Assert.Equal("exists", again.GetProperty("status").GetString());
        Assert.Equal(id, again.GetProperty("record").GetProperty("id").GetString());

        var bare = $"example.com/{Guid.NewGuid():N}";
        Assert.Equal("https://" + bare, Bridge.Post("/api/bible/add", new { url = bare }).GetProperty("record").GetProperty("url").GetString());
        Assert.True(Bridge.Post("/api/bible/fav", new { url = $"https://{bare}/" }).GetProperty("exists").GetBoolean());

        // The lowercase query matches the capitalised title, and the + decodes to a space.
        var hits = Bridge.Get("/api/bible/search?q=zebra+handbook").GetProperty("hits");
        Assert.Contains(hits.EnumerateArray(), h => h.GetProperty("id").GetString() == id);

        // 'dev' comes back as 'Dev', and the comma-separated 'a,b' becomes a two-element tag
        // array.
        var upd = Bridge.Post("/api/bible/update", new { id, title = "Zebra book", folder = "dev", tags = "a,b" }).GetProperty("record");
        Assert.Equal("Zebra book", upd.GetProperty("title").GetString());
        Assert.Equal("Dev", upd.GetProperty("folder").GetString());
        Assert.Equal(2, upd.GetProperty("tags").GetArrayLength());
        // A well-formed id that no record has gets 404. Send is used because only the status is
        // checked.
        Assert.Equal(HttpStatusCode.NotFound, Bridge.Send(HttpMethod.Post, "/api/bible/update", new { id = "bm_0000000000" }).Status);

        var fav = Bridge.Post("/api/bible/fav", new { url, on = true });
        Assert.True(fav.GetProperty("exists").GetBoolean());
        Assert.Contains(Bridge.Get("/api/favourites").GetProperty("order").EnumerateArray(), o => o.GetString() == id);

        var stats = Bridge.Get("/api/bible/stats");
        // These use >= because other tests and earlier runs add records to the same store.
        Assert.True(stats.GetProperty("favourites").GetInt32() >= 1);
        Assert.True(stats.GetProperty("folders").GetProperty("Dev").GetInt32() >= 1);

        var ai = Bridge.Get("/api/bible/ai");
        Assert.Equal(10, ai.GetProperty("folders").GetArrayLength());
        Assert.Contains(ai.GetProperty("records").EnumerateArray(), r => r.GetProperty("id").GetString() == id);

        // The response is ignored, but a record marked deleted must drop out of the plain listing.
        Bridge.Post("/api/bible/update", new { id, status = "deleted" });
        Assert.DoesNotContain(Bridge.Get("/api/bible").GetProperty("records").EnumerateArray(), r => r.GetProperty("id").GetString() == id);

        // a file that cannot be read is kept, not replaced by the next change
        var file = Path.Combine(Paths.StateDir, "bible.json");
        // The original text is read first so that the finally block can put it back for later
        // tests.
        var kept = File.ReadAllText(file);
        File.WriteAllText(file, "{ not json");
        try
        {
            // An add has to load the store first. Unparsable JSON makes the route answer 500
            // instead of writing a fresh store over the file.
            Assert.Equal(HttpStatusCode.InternalServerError, Bridge.Send(HttpMethod.Post, "/api/bible/add", new { url = NewUrl() }).Status);
            Assert.Equal("{ not json", File.ReadAllText(file));
        }
        finally { File.WriteAllText(file, kept); }
    }

    [Fact]
    public void Pinning_an_unknown_page_files_it_and_unpinning_keeps_the_record()
    {
        var url = NewUrl();
        // For a URL that no record has, fav reports exists false but still creates the record,
        // with the given title and a fav tag.
        Assert.False(Bridge.Post("/api/bible/fav", new { url, title = "Fresh pin" }).GetProperty("exists").GetBoolean());
        var rec = Bridge.Get("/api/bible").GetProperty("records").EnumerateArray().Single(r => r.GetProperty("url").GetString() == BibleStore.Normalize(url));
        Assert.Contains(rec.GetProperty("tags").EnumerateArray(), t => t.GetString() == "fav");

        // Unpinning reports exists true because the record is still there; only its id leaves the
        // favourites order.
        Assert.True(Bridge.Post("/api/bible/fav", new { url, on = false }).GetProperty("exists").GetBoolean());
        Assert.DoesNotContain(Bridge.Get("/api/favourites").GetProperty("order").EnumerateArray(), o => o.GetString() == rec.GetProperty("id").GetString());
    }

    [Fact]
    public void Favourites_reorder_moves_one_pin_and_keeps_the_rest_in_order()
    {
        var ids = Enumerable.Range(0, 3).Select(i =>
        {
            var url = NewUrl();
            Bridge.Post("/api/bible/fav", new { url, title = "pin " + i });
            // The fav response carries no id, so the id is read from the store in-process,
            // matching on the normalised URL.
            return BibleStore.Load().Records.Single(r => r.Url == BibleStore.Normalize(url)).Id;
        }).ToList();
        var before = Bridge.Get("/api/favourites").GetProperty("order").EnumerateArray().Select(o => o.GetString()!).ToList();

        // Moving ids[0] to index 0 must put it first and keep every other pin in its old relative
        // order. For example, [p, a, q, b] becomes [a, p, q, b].
        var order = Bridge.Post("/api/favourites", new { id = ids[0], index = 0 }).GetProperty("order").EnumerateArray().Select(o => o.GetString()!).ToList();

        Assert.Equal(ids[0], order[0]);
        Assert.Equal(before.Where(i => i != ids[0]).ToList(), order.Skip(1).ToList());
        // A fresh GET that returns the same list shows the new order was stored, not just echoed
        // back.
        Assert.Equal(order, Bridge.Get("/api/favourites").GetProperty("order").EnumerateArray().Select(o => o.GetString()!).ToList());
        Assert.Equal(HttpStatusCode.BadRequest, Bridge.Send(HttpMethod.Post, "/api/favourites", new { index = 1 }).Status);
    }
}
