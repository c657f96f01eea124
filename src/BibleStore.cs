/*
 * Keeps bookmark records in one JSON file, and every write runs through Change, which under one
 * lock loads the file, applies an edit and saves only when the edit reports a change. Normalize
 * gives the URL form by which Add, SetFavourite and CountVisit find records, and folder names are
 * forced onto CanonFolders, whose last entry is the fallback. Search and Stats load a fresh copy
 * each call and see only records whose status is "active".
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TelviNia;

/// <summary>
/// The Bookmark Bible: one BibleDoc in data/state/bible.json. Records hold normalized URLs.
/// </summary>
public static class BibleStore
{
    /// <summary>
    /// C# locks are reentrant, so Change and SetFavourite take this again through Load and Add on
    /// the same thread without blocking.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// The relaxed encoder leaves non-ASCII and HTML-sensitive characters unescaped in the file.
    /// </summary>
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static string FilePath => Path.Combine(Paths.StateDir, "bible.json");

    /// <summary>The ten folders every record is filed under; the last takes what fits nowhere else.</summary>
    public static readonly (string Name, string Purpose)[] CanonFolders =
    {
        ("AI", "models, agents, papers and AI tools"),
        ("Dev", "code, docs, repositories and APIs"),
        ("Games", "game development, engines and assets"),
        ("Media", "video, music, images and creative tools"),
        ("News", "news, blogs and articles to read"),
        ("Reference", "wikis, manuals, standards and how-tos"),
        ("Shopping", "stores, products and prices"),
        ("Social", "forums, communities and people"),
        ("Tools", "web apps and utilities"),
        ("Inbox", "not filed yet"),
    };

    /// <summary>
    /// Status is "added" for a new record, or "exists" with the stored record returned untouched.
    /// </summary>
    public sealed record AddResult(string Status, Bookmark Record);

    public static string NowIso() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    /// <summary>Scheme (https:// when none is given) and host in lower case, no fragment, no trailing slash.</summary>
    public static string Normalize(string url)
    {
        url = (url ?? "").Trim();
        if (!url.Contains("://")) url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
        // GetLeftPart(Query) drops the fragment; Uri lowercases scheme and host but keeps the case
        // of the path.
        var s = u.GetLeftPart(UriPartial.Query);
        return u.Query.Length == 0 ? s.TrimEnd('/') : s;
    }

    /// <summary>
    /// Matches case-insensitively after trimming and returns the canonical spelling; no match
    /// yields a default tuple whose Name is null, so null, blank or unknown names become Inbox.
    /// </summary>
    static string CanonFolder(string? folder)
        => CanonFolders.FirstOrDefault(f => string.Equals(f.Name, (folder ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).Name
           ?? CanonFolders[^1].Name;

    /// <summary>
    /// [" Fav", "fav", ""] gives ["fav"]; null gives an empty list.
    /// </summary>
    static List<string> CleanTags(IEnumerable<string>? tags)
        => (tags ?? Array.Empty<string>()).Select(t => t.Trim().ToLowerInvariant()).Where(t => t.Length > 0).Distinct().ToList();

    /// <summary>An unreadable file loads as an empty document, or throws for a change so that no save replaces it.</summary>
    public static BibleDoc Load(bool forChange = false)
    {
        lock (Gate)
        {
            BibleDoc doc = new();
            try
            {
                if (File.Exists(FilePath))
                    doc = JsonSerializer.Deserialize<BibleDoc>(File.ReadAllText(FilePath, Encoding.UTF8), Opts) ?? new BibleDoc();
            }
            catch (Exception ex)
            {
                Log.Warn("bible load: " + ex.Message);
                // For a change the error reaches Change, so an unreadable file is never
                // overwritten with an empty document; plain reads get the empty one instead.
                if (forChange) throw;
            }
            // Seeded in memory only; the folders reach disk with the next saved change.
            if (doc.Folders.Count == 0)
                doc.Folders = CanonFolders.Select(f => new BibleFolder { Name = f.Name, Purpose = f.Purpose }).ToList();
            return doc;
        }
    }

    static void Save(BibleDoc doc)
    {
        doc.Updated = NowIso();
        Paths.WriteText(FilePath, JsonSerializer.Serialize(doc, Opts));
    }

    /// <summary>Loads, lets the change run, and saves when it reports a change.</summary>
    static T Change<T>(Func<BibleDoc, (bool changed, T result)> change)
    {
        // Holding Gate from load to save stops two changes in this process from saving over each
        // other's edits; an edit reporting false leaves the file and Updated as they were.
        lock (Gate)
        {
            var doc = Load(forChange: true);
            var (changed, result) = change(doc);
            if (changed) Save(doc);
            return result;
        }
    }

    public static AddResult Add(string url, string? title, string? folder, IEnumerable<string>? tags, string? note, string source)
        => Change(doc =>
        {
            var norm = Normalize(url);
            var existing = doc.Records.FirstOrDefault(r => r.Url == norm);
            if (existing != null) return (false, new AddResult("exists", existing));
            // Id is "bm_" plus the first 10 hex digits of a new GUID; a blank title becomes the
            // normalized URL.
            var rec = new Bookmark
            {
                Id = "bm_" + Guid.NewGuid().ToString("N")[..10],
                Url = norm,
                Title = string.IsNullOrWhiteSpace(title) ? norm : title.Trim(),
                Domain = Bookmark.DomainOf(norm),
                Folder = CanonFolder(folder),
                Tags = CleanTags(tags),
                Note = note ?? "",
                Added = NowIso(),
                Source = source,
            };
            doc.Records.Add(rec);
            return (true, new AddResult("added", rec));
        });

    /// <summary>Changes the fields given; a blank folder keeps the record's own. Null when no record has the id.</summary>
    public static Bookmark? Update(string id, string? title, string? folder, string? tags, string? note, string? status)
        => Change(doc =>
        {
            var rec = doc.Records.FirstOrDefault(r => r.Id == id);
            if (rec == null) return (false, (Bookmark?)null);
            // Null keeps a field, while an empty string clears title or note; tags arrive as one
            // comma-separated string, so "" clears them all.
            if (title != null) rec.Title = title.Trim();
            if (!string.IsNullOrWhiteSpace(folder)) rec.Folder = CanonFolder(folder);
            if (tags != null) rec.Tags = CleanTags(tags.Split(','));
            if (note != null) rec.Note = note;
            // Status is not checked against any list; any value but "active" hides the record from
            // Search and Stats.
            if (!string.IsNullOrWhiteSpace(status)) rec.Status = status.Trim();
            return (true, rec);
        });

    /// <summary>Live records holding every term, best first: a title hit weighs most.</summary>
    public static List<(int Score, Bookmark Record)> Search(string query, int limit)
    {
        var terms = (query ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0) return new List<(int, Bookmark)>();
        var hits = new List<(int Score, Bookmark Record)>();
        foreach (var r in Load().Records.Where(r => r.Status == "active"))
        {
            int score = 0;
            foreach (var t in terms)
            {
                int s = (r.Title.ToLowerInvariant().Contains(t) ? 4 : 0)
                      + (r.Url.ToLowerInvariant().Contains(t) ? 2 : 0)
                      + (r.Tags.Any(g => g.Contains(t)) ? 2 : 0)
                      + (r.Folder.ToLowerInvariant().Contains(t) || r.Note.ToLowerInvariant().Contains(t) ? 1 : 0);
                // A term found nowhere drops the record, so every term must match.
                if (s == 0) { score = 0; break; }
                score += s;
            }
            if (score > 0) hits.Add((score, r));
        }
        // Ties on score go to more visits; a limit below 1 still returns one hit.
        return hits.OrderByDescending(h => h.Score).ThenByDescending(h => h.Record.Visits)
                   .Take(Math.Max(limit, 1)).ToList();
    }

    public static object Stats()
    {
        // Folder counts use the exact canonical name, so a record whose folder is spelt
        // differently in the file is counted in no folder.
        var live = Load().Records.Where(r => r.Status == "active").ToList();
        return new
        {
            total = live.Count,
            archived = live.Count(r => r.IsArchived),
            favourites = live.Count(r => r.Tags.Contains("fav")),
            visits = live.Sum(r => r.Visits),
            folders = CanonFolders.ToDictionary(f => f.Name, f => live.Count(r => r.Folder == f.Name)),
        };
    }

    /// <summary>Pins or unpins a page. Pinning a page with no record files one. Returns whether the record existed.</summary>
    public static bool SetFavourite(string url, string? title, bool on)
    {
        // Held around both the lookup and the Add, so no other call in this process can file the
        // page in between.
        lock (Gate)
        {
            var norm = Normalize(url);
            var exists = Change(doc =>
            {
                var rec = doc.Records.FirstOrDefault(r => r.Url == norm);
                if (rec == null) return (false, false);
                if (on && !rec.Tags.Contains("fav")) rec.Tags.Add("fav");
                if (!on) rec.Tags.Remove("fav");
                return (true, true);
            });
            // An unknown page being pinned is filed in Inbox with tag "fav" and source "pin"; the
            // method still returns false.
            if (!exists && on) Add(url, title, "", new[] { "fav" }, "", "pin");
            return exists;
        }
    }

    /// <summary>
    /// Qualified because inside this class Favourites alone names this method, not the type.
    /// </summary>
    public static List<Bookmark> Favourites(int n) => TelviNia.Favourites.Ordered().Take(n).ToList();

    /// <summary>Counts a visit on the record of a page, if it has one.</summary>
    public static void CountVisit(string url)
    {
        var norm = Normalize(url);
        Change(doc =>
        {
            var rec = doc.Records.FirstOrDefault(r => r.Url == norm);
            if (rec != null) rec.Visits++;
            // Only a known page rewrites the file; 0 is a placeholder result that Change requires.
            return (rec != null, 0);
        });
    }

    /// <summary>Keeps the archive copy's state on its record.</summary>
    public static void SetArchive(string id, ArchiveState state) => Change(doc =>
    {
        var rec = doc.Records.FirstOrDefault(r => r.Id == id);
        if (rec != null) rec.Archive = state;
        return (rec != null, 0);
    });
}
