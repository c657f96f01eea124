/*
 * Runs a loopback HTTP server whose one callback, Route, checks each request's Host header and
 * control token. Route then hands the request to Dispatch, which maps the trimmed path to a JSON
 * handler or falls back to serving files from the web, archive, snapshot and model folders.
 * Handlers read JSON bodies through Parse, Str, StrOrNull and TabId. They call either the browser
 * host given to the constructor or static stores such as BibleStore, VaultStore, HistoryStore and
 * SnapshotStore, and the host's asynchronous calls are waited on with GetAwaiter().GetResult(), so
 * a handler returns only once the browser work is done. Start must be called after construction
 * before requests are served, and any exception escaping a handler is logged and returned as a 500
 * carrying its message.
 */
using System.IO;
using System.Text.Json;

namespace TelviNia;

/// <summary>
/// ELDAVAN localhost service: serves the browser's own pages and the JSON API
/// for bookmarks, archives, vault, history, downloads, settings and agent control.
/// </summary>
public sealed class EldavanService : IDisposable
{
    /// <summary>
    /// Browser host that handles tab, cookie, download, history, settings and agent operations; the
    /// Dispose method below does not dispose it.
    /// </summary>
    private readonly IBrowserHost _host;
    private readonly HttpServer _server;
    /// <summary>
    /// Read once at construction and compared by Authorized, while ServeFile calls Paths.Token()
    /// again each time it injects the token into a page.
    /// </summary>
    private readonly string _token;
    public int Port { get; }

    /// <summary>
    /// Origins echoed back in Access-Control-Allow-Origin, compared case-insensitively in Route; an
    /// Origin not in this list gets no allow header, only Vary.
    /// </summary>
    private static readonly string[] AllowedOrigins =
    {
        "http://127.0.0.1:8790",
        "http://localhost:8790",
        "http://127.0.0.1:8796",
        "http://localhost:8796",
        "http://127.0.0.1:9641",
        "http://localhost:9641"
    };

    /// <summary>
    /// Default port is 9337; the HttpServer is bound to Route as its request callback here but does
    /// not listen until Start is called.
    /// </summary>
    public EldavanService(IBrowserHost host, int port = 9337)
    {
        _host = host;
        Port = port;
        _token = Paths.Token();
        _server = new HttpServer(port, Route);
    }

    public void Start()
    {
        _server.Start();
        // Logs the loopback URL with the configured Port once the server has been started.
        Log.Info($"bridge listening http://127.0.0.1:{Port}/");
    }

    public void Dispose() => _server.Dispose();

    /// DNS-rebinding defence: only loopback Host headers are accepted.
    private static bool HostAllowed(HttpRequest req)
    {
        // A request with no Host header, or a blank one, is let through; only a present, non-blank
        // Host is checked.
        if (!req.Headers.TryGetValue("Host", out var h) || string.IsNullOrWhiteSpace(h)) return true;
        // Keeps the text before the first colon, trimmed and lowercased, so 'LocalHost:9337'
        // becomes 'localhost'.
        var host = h.Split(':')[0].Trim().ToLowerInvariant();
        return host is "127.0.0.1" or "localhost" or "[::1]" or "::1";
    }

    /// Routes a GET may read without the token; every other request must carry it.
    private static readonly HashSet<string> ReadRoutes = new()
    {
        "/api/health", "/api/links", "/api/omni/state", "/api/favourites", "/api/snaps", "/api/cookies", "/api/bible",
        "/api/bible/search", "/api/bible/stats", "/api/bible/ai", "/api/archive", "/api/history", "/api/downloads",
        "/api/settings", "/api/vault", "/api/agent/status"
    };

    /// Requests other than a GET of a page, a file or a read route must carry the control token held in the user's own profile.
    private bool Authorized(HttpRequest req)
        => req.Headers.TryGetValue("X-ELDAVAN-Token", out var t) && string.Equals(t, _token, StringComparison.Ordinal);

    /// <summary>
    /// Steps run in a fixed order: Host check, token check, path trimming, dispatch, then CORS
    /// headers. Because the Host check comes first, a foreign Host is refused with 403 even when
    /// the request carries a valid token.
    /// </summary>
    private HttpResponse Route(HttpRequest req)
    {
        try
        {
            if (!HostAllowed(req)) return HttpResponse.Error("host not allowed", 403);

            // A request is open only when it is a GET and its path is either outside /api/ or,
            // minus trailing slashes, listed in ReadRoutes. So GET /api/history/ is open, while
            // GET /api/vault/reveal and every POST need the token.
            var open = req.Method == "GET" && (!req.Path.StartsWith("/api/") || ReadRoutes.Contains(req.Path.TrimEnd('/')));
            // Authorized compares ordinally, so the header must match the token exactly, including
            // case.
            if (!open && !Authorized(req)) return HttpResponse.Error("bad or missing X-ELDAVAN-Token", 401);

            // Trailing slashes are stripped for dispatch, and a path made only of slashes becomes
            // '/', which ServeFile maps to index.html.
            var path = req.Path.TrimEnd('/');
            if (path.Length == 0) path = "/";

            var response = Dispatch(req, path);
            // CORS headers are added only when the request sent Origin; Vary: Origin is set even
            // when the origin is not in the list.
            if (req.Headers.TryGetValue("Origin", out var origin))
            {
                var allowedOrigin = AllowedOrigins.FirstOrDefault(o => string.Equals(o, origin, StringComparison.OrdinalIgnoreCase));
                if (allowedOrigin != null) response.Headers["Access-Control-Allow-Origin"] = allowedOrigin;
                response.Headers["Vary"] = "Origin";
            }
            return response;
        }
        catch (Exception ex)
        {
            // Parse throws on a malformed JSON body, so such a body ends here as a 500 carrying
            // the parser's message.
            Log.Error("route " + req.Path + ": " + ex.Message);
            return HttpResponse.Error(ex.Message, 500);
        }
    }

    /// <summary>
    /// Exact match on the trimmed path, with no method check. SettingsRoute and FavouritesRoute
    /// branch on the method themselves, and any unmatched path, including an unknown /api/ path,
    /// falls through to ServeFile.
    /// </summary>
    private HttpResponse Dispatch(HttpRequest req, string path) => path switch
    {
        "/api/health" => HttpResponse.Json(Health()),
        "/api/links" => HttpResponse.Text(LinkProbe.Snapshot(), "application/json; charset=utf-8"),
        "/api/agent/chat" => AgentChat(req),
        "/api/omni/state" => HttpResponse.Json(Omni.State()),
        "/api/omni/limb" => OmniLimb(req),
        "/api/omni/mode" => OmniMode(req),
        "/api/omni/open" => OmniOpen(),
        "/api/bookmarks/open" => OrganizerOpen(),
        "/api/bible/ai" => BibleAi(req),
        "/api/favourites" => FavouritesRoute(req),
        "/api/snap" => Snap(req),
        "/api/snaps" => HttpResponse.Json(new { items = SnapshotStore.All() }),
        "/api/snaps/delete" => SnapDelete(req),
        "/api/cookies" => HttpResponse.Json(new { count = _host.CookieCountAsync().GetAwaiter().GetResult() }),
        "/api/cookies/clear" => HttpResponse.Json(new { ok = _host.ClearCookiesAsync().GetAwaiter().GetResult() }),
        "/api/bible" => HttpResponse.Json(new
        {
            folders = BibleStore.Load().Folders,
            records = BibleStore.Load().Records.Where(r => r.Status == "active").ToList()
        }),
        "/api/bible/search" => Search(req),
        "/api/bible/stats" => HttpResponse.Json(BibleStore.Stats()),
        "/api/bible/add" => BibleAdd(req),
        "/api/bible/update" => BibleUpdate(req),
        "/api/bible/archive" => BibleArchive(req),
        "/api/bible/fav" => BibleFav(req),
        "/api/archive" => HttpResponse.Json(new { items = ArchiveItems() }),
        "/api/history" => History(req),
        "/api/history/clear" => ClearHistory(),
        "/api/downloads" => HttpResponse.Json(new { items = _host.DownloadsList() }),
        "/api/settings" => SettingsRoute(req),
        "/api/page/pdf" => Pdf(req),
        "/api/vault" => HttpResponse.Json(new { items = VaultStore.List() }),
        "/api/vault/set" => VaultSet(req),
        "/api/vault/reveal" => VaultReveal(req),
        "/api/vault/remove" => VaultRemove(req),
        "/api/vault/fill" => VaultFill(req),
        "/api/agent/status" => HttpResponse.Json(new { tabs = _host.Tabs(), control = "9333", locatorEngine = _host.EngineVersion() }),
        "/api/agent/open" => AgentOpen(req),
        "/api/open" => AgentOpen(req), // bare alias for the library convention
        "/api/agent/snapshot" => AgentSnapshot(req),
        "/api/agent/screenshot" => AgentScreenshot(req),
        "/api/agent/html" => AgentHtml(req),
        "/api/agent/eval" => AgentEval(req),
        "/api/agent/click" => AgentClick(req),
        "/api/agent/type" => AgentType(req),
        "/api/agent/find" => AgentFind(req),
        "/api/agent/zoom" => AgentZoom(req),
        "/api/agent/close" => AgentClose(req),
        _ => ServeFile(req, path)
    };

    // --- route handlers ------------------------------------------------

    private object Health() => new
    {
        ok = true,
        app = "TelviNia",
        version = "2.0.0",
        control = "9333",
        service = Port.ToString(),
        archives = Directory.Exists(Paths.ArchiveDir) ? Directory.GetDirectories(Paths.ArchiveDir).Length : 0,
        vault = VaultStore.Count(),
        bible = BibleStore.Load().Records.Count(r => r.Status == "active"),
        history = HistoryStore.Count(),
        downloads = _host.DownloadsList().Count,
        locatorEngine = _host.EngineVersion(),
        root = Paths.Root
    };

    private HttpResponse History(HttpRequest req)
    {
        // A non-numeric limit falls back to 300, then the value is clamped to 1..5000, so limit=0
        // asks for 1 entry and limit=99999 for 5000.
        int limit = int.TryParse(req.QueryValue("limit", "300"), out var parsed) ? parsed : 300;
        var q = req.QueryValue("q", "");
        var entries = _host.HistoryEntries(Math.Clamp(limit, 1, 5000));
        if (!string.IsNullOrWhiteSpace(q))
        {
            // The query is split on spaces into lowercase terms, and every term must appear in the
            // URL or title: 'news bbc' keeps only entries containing both. The filter runs after
            // the limit, so it searches only the entries already fetched.
            var terms = q.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            entries = entries.Where(h => terms.All(t => (h.Url + " " + h.Title).ToLowerInvariant().Contains(t))).ToList();
        }
        // The list is sent in the reverse of the order HistoryEntries returned it.
        return HttpResponse.Json(new { items = entries.Reverse<HistoryEntry>().ToList() });
    }

    /// <summary>
    /// Clears the static HistoryStore directly rather than going through the host.
    /// </summary>
    private static HttpResponse ClearHistory()
    {
        HistoryStore.Clear();
        return HttpResponse.Json(new { ok = true });
    }

    private HttpResponse SettingsRoute(HttpRequest req)
    {
        // GET returns the host's current settings; any other method is treated as an update.
        if (req.Method == "GET") return HttpResponse.Json(_host.CurrentSettings());
        Settings incoming;
        try
        {
            // An empty body is read as '{}', and a literal JSON null gives a new Settings, so both
            // reach ApplySettings as a default object; property names match case-insensitively.
            incoming = JsonSerializer.Deserialize<Settings>(string.IsNullOrWhiteSpace(req.Body) ? "{}" : req.Body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new Settings();
        }
        catch (Exception ex)
        {
            // Only deserialisation errors become a 400; an exception from ApplySettings goes on to
            // Route's 500 handler.
            return HttpResponse.Error("bad settings: " + ex.Message, 400);
        }
        _host.ApplySettings(incoming);
        // The settings are read back from the host after applying, so the client sees what the
        // host holds rather than its own input.
        return HttpResponse.Json(new { ok = true, settings = _host.CurrentSettings() });
    }

    private HttpResponse Pdf(HttpRequest req)
    {
        // TabId takes 'tab' from the body or the query, and passes null on when neither holds an
        // integer.
        var tab = TabId(req);
        var path = _host.SavePdfAsync(tab).GetAwaiter().GetResult();
        // A null path from the host is reported as a 500.
        return path == null ? HttpResponse.Error("pdf export failed", 500) : HttpResponse.Json(new { ok = true, path });
    }

    private HttpResponse AgentHtml(HttpRequest req)
    {
        var tab = TabId(req);
        var html = _host.HtmlAsync(tab).GetAwaiter().GetResult();
        // length is the character count of the returned HTML string.
        return HttpResponse.Json(new { ok = true, html, length = html.Length });
    }

    private HttpResponse AgentEval(HttpRequest req)
    {
        using var doc = Parse(req);
        var js = Str(doc.RootElement, "js");
        // An absent, non-string or blank js property is rejected before any tab is looked up.
        if (string.IsNullOrWhiteSpace(js)) return HttpResponse.Error("js required", 400);
        var tab = TabId(req);
        // Only the script's length is logged, not its text.
        Log.Info("agent eval " + js.Length + " chars");
        var result = _host.EvalAsync(js, tab).GetAwaiter().GetResult();
        return HttpResponse.Json(new { ok = true, result });
    }

    private static HttpResponse Search(HttpRequest req)
    {
        var q = req.QueryValue("q", "");
        // The limit defaults to 40 when missing or non-numeric and is passed to BibleStore.Search
        // unclamped; only each hit's Record is returned.
        int limit = int.TryParse(req.QueryValue("limit", "40"), out var parsed) ? parsed : 40;
        var hits = BibleStore.Search(q, limit);
        return HttpResponse.Json(new { hits = hits.Select(h => h.Record).ToList() });
    }

    private static HttpResponse BibleAdd(HttpRequest req)
    {
        using var doc = Parse(req);
        var root = doc.RootElement;
        var url = Str(root, "url");
        // url must be a non-blank string; title, folder and note default to empty strings through
        // Str.
        if (string.IsNullOrWhiteSpace(url)) return HttpResponse.Error("url required", 400);
        var tags = Str(root, "tags");
        // Tags arrive as one comma-separated string and empty pieces are dropped, so 'a,,b' gives
        // ['a','b'] and '' gives an empty array; pieces are not trimmed. source becomes 'manual'
        // when it is blank.
        var result = BibleStore.Add(url, Str(root, "title"), Str(root, "folder"),
            tags.Split(',', StringSplitOptions.RemoveEmptyEntries),
            Str(root, "note"), string.IsNullOrWhiteSpace(Str(root, "source")) ? "manual" : Str(root, "source"));
        // status is whatever BibleStore.Add reports and is returned next to the record.
        return HttpResponse.Json(new { ok = true, status = result.Status, record = result.Record });
    }

    private static HttpResponse BibleUpdate(HttpRequest req)
    {
        using var doc = Parse(req);
        var root = doc.RootElement;
        // Title, tags, note and status go in as null when absent or not strings, but folder goes
        // in as an empty string in that case, so Update receives the two kinds of absence
        // differently. Tags here stay one raw string and are not split.
        var updated = BibleStore.Update(Str(root, "id"), StrOrNull(root, "title"), Str(root, "folder"),
            StrOrNull(root, "tags"), StrOrNull(root, "note"), StrOrNull(root, "status"));
        // A null result from Update is reported as 404.
        return updated == null ? HttpResponse.Error("no such record", 404) : HttpResponse.Json(new { ok = true, record = updated });
    }

    private HttpResponse BibleArchive(HttpRequest req)
    {
        using var doc = Parse(req);
        var root = doc.RootElement;
        var id = Str(root, "id");
        var url = Str(root, "url");
        // Looks up by id first, then compares stored Url values with the request URL after
        // BibleStore.Normalize; the store is loaded separately for each lookup.
        var record = BibleStore.Load().Records.FirstOrDefault(r => r.Id == id)
                     ?? BibleStore.Load().Records.FirstOrDefault(r => r.Url == BibleStore.Normalize(url));
        if (record == null) return HttpResponse.Error("record not found", 404);
        // Archives the stored record's URL and title, not the request's, and passes the record id;
        // ArchiveItems matches archive folder names against record ids.
        var capture = _host.ArchiveAsync(record.Url, record.Title, record.Id).GetAwaiter().GetResult();
        // A failed capture still answers 200, with ok=false in the body.
        return capture == null ? HttpResponse.Json(new { ok = false, error = "capture failed" }) : HttpResponse.Json(capture);
    }

    private static object[] ArchiveItems()
    {
        // A missing archive folder yields an empty list rather than an error.
        if (!Directory.Exists(Paths.ArchiveDir)) return Array.Empty<object>();
        // ToDictionary throws on duplicate record ids, which Route turns into a 500.
        var byId = BibleStore.Load().Records.ToDictionary(r => r.Id, r => r);
        var items = new List<object>();
        foreach (var dir in Directory.GetDirectories(Paths.ArchiveDir))
        {
            // Each subfolder's name is used as the archive id and looked up in the record map.
            var id = Path.GetFileName(dir);
            var metaPath = Path.Combine(dir, "meta.json");
            // Defaults used when meta.json is missing or unreadable: the title is the folder name,
            // the other strings are empty and bytes is zero.
            string title = id, source = "", at = "", sha = "";
            long bytes = 0;
            if (File.Exists(metaPath))
            {
                try
                {
                    // A parse error, or a property of the wrong type, throws and is swallowed;
                    // values assigned before the failure are kept.
                    using var doc = JsonDocument.Parse(File.ReadAllText(metaPath));
                    var root = doc.RootElement;
                    title = root.TryGetProperty("title", out var t) ? t.GetString() : title;
                    source = root.TryGetProperty("url", out var s) ? s.GetString() : "";
                    at = root.TryGetProperty("archived", out var a) ? a.GetString() : "";
                    sha = root.TryGetProperty("sha256", out var h) ? h.GetString() : "";
                    bytes = root.TryGetProperty("bytes", out var b) ? b.GetInt64() : 0;
                }
                catch { /* ignore unreadable meta */ }
            }
            var record = byId.TryGetValue(id, out var r) ? r : null;
            // Without meta.json the title stays the folder name, so the record's title is used
            // only when meta.json held a blank or null title; source likewise falls back to the
            // record's Url. The shot, md and html links are null for any file missing from the
            // folder.
            items.Add(new
            {
                id,
                title = !string.IsNullOrWhiteSpace(title) ? title : record?.Title ?? id,
                source = !string.IsNullOrWhiteSpace(source) ? source : record?.Url ?? "",
                at,
                bytes,
                sha256 = sha,
                shot = File.Exists(Path.Combine(dir, "shot.png")) ? $"archive/{id}/shot.png" : null,
                md = File.Exists(Path.Combine(dir, "page.md")) ? $"archive/{id}/page.md" : null,
                html = File.Exists(Path.Combine(dir, "page.html")) ? $"archive/{id}/page.html" : null
            });
        }
        // Sorts by the 'at' text in descending order through dynamic; entries with an empty 'at',
        // such as those without meta.json, end up last.
        return items.OrderByDescending(i => ((dynamic)i).at).ToArray();
    }

    private static HttpResponse VaultSet(HttpRequest req)
    {
        using var doc = Parse(req);
        var r = doc.RootElement;
        // Fields that are missing or not strings are passed as empty strings; the response carries
        // the id of the item VaultStore.Set returns.
        var v = VaultStore.Set(Str(r, "id"), Str(r, "label"), Str(r, "user"), Str(r, "url"), Str(r, "notes"), Str(r, "secret"));
        return HttpResponse.Json(new { ok = true, id = v.Id });
    }

    private static HttpResponse VaultReveal(HttpRequest req)
    {
        using var doc = Parse(req);
        var item = VaultStore.Get(Str(doc.RootElement, "id"));
        if (item == null) return HttpResponse.Error("no such credential", 404);
        // Logs only the item id, never the secret.
        Log.Info("vault reveal " + item.Id);
        return HttpResponse.Json(new { ok = true, secret = item.Secret });
    }

    private static HttpResponse VaultRemove(HttpRequest req)
    {
        using var doc = Parse(req);
        // ok is whatever VaultStore.Remove reports for the id.
        return HttpResponse.Json(new { ok = VaultStore.Remove(Str(doc.RootElement, "id")) });
    }

    private HttpResponse VaultFill(HttpRequest req)
    {
        using var doc = Parse(req);
        var item = VaultStore.Get(Str(doc.RootElement, "id"));
        if (item == null) return HttpResponse.Error("no such credential", 404);
        // An item with an empty secret is refused before any tab is touched.
        if (string.IsNullOrEmpty(item.Secret)) return HttpResponse.Error("no secret stored", 400);

        // force counts only when it is JSON true; the string 'true' or the number 1 leaves it off.
        bool force = doc.RootElement.TryGetProperty("force", out var f) && f.ValueKind == JsonValueKind.True;
        // Works on the first tab flagged Active, and refuses when there is none or its URL is not
        // http or https.
        var tab = _host.Tabs().FirstOrDefault(t => t.Active);
        if (tab == null || !(tab.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || tab.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            return HttpResponse.Json(new { ok = false, error = "no web page is active — open the site you want to sign in to first" });

        // Fill is refused across origins unless force is passed.
        if (!force && !string.IsNullOrWhiteSpace(item.Url))
        {
            // Compares the domains from Bookmark.DomainOf. A credential with no stored URL skips
            // this check, and so does an active tab whose domain comes back empty.
            var host = Bookmark.DomainOf(item.Url);
            var active = Bookmark.DomainOf(tab.Url);
            if (active.Length > 0 && active != host)
                return HttpResponse.Json(new { ok = false, error = $"active tab is {active}; this credential is for {host} (pass force to override)" });
        }

        // The script returns '1' when it set a user or password field and '0' otherwise; any
        // result containing a '1' counts as filled.
        var result = _host.EvalAsync(BuildFillScript(item.User, item.Secret), tab.Id).GetAwaiter().GetResult();
        bool filled = result != null && result.Contains('1');
        Log.Info($"vault fill {item.Id} filled={filled}");
        // ok mirrors filled, so a page with no password field answers 200 with ok=false.
        return HttpResponse.Json(new { ok = filled, filled, url = tab.Url });
    }

    /// <summary>
    /// User and secret are embedded through JsonSerializer.Serialize, which turns them into quoted,
    /// escaped JavaScript string literals. The script finds the first password input, then a
    /// username-like field within that input's form or else the whole document. It sets each field
    /// through 'set', which fires input and change events and skips a field whose value is empty.
    /// </summary>
    private static string BuildFillScript(string user, string secret)
    {
        var u = JsonSerializer.Serialize(user ?? "");
        var p = JsonSerializer.Serialize(secret ?? "");
        return "(function(){function set(el,v){if(!el||v==='')return false;el.focus();el.value=v;el.dispatchEvent(new Event('input',{bubbles:true}));el.dispatchEvent(new Event('change',{bubbles:true}));return true;}" +
               "var pw=document.querySelector('input[type=password]');if(!pw)return '0';" +
               "var form=pw.form||document;var uf=form.querySelector('input[type=email],input[autocomplete=username],input[name*=user i],input[name*=email i],input[id*=user i],input[type=text]');" +
               "var a=set(uf," + u + ");var b=set(pw," + p + ");return (a||b)?'1':'0';})()";
    }

    private HttpResponse AgentOpen(HttpRequest req)
    {
        using var doc = Parse(req);
        var url = Str(doc.RootElement, "url");
        if (string.IsNullOrWhiteSpace(url)) return HttpResponse.Error("url required", 400);
        // newTab defaults to true; only an explicit JSON false opens the URL in the current tab.
        bool newTab = !doc.RootElement.TryGetProperty("newTab", out var nt) || nt.ValueKind != JsonValueKind.False;
        var tab = _host.OpenAsync(url, newTab).GetAwaiter().GetResult();
        return HttpResponse.Json(new { ok = true, tab });
    }

    private HttpResponse AgentSnapshot(HttpRequest req)
    {
        // A null tab is passed on when neither the body nor the query gives one.
        int? tab = TabId(req);
        return HttpResponse.Json(new { ok = true, snapshot = _host.SnapshotAsync(tab).GetAwaiter().GetResult() });
    }

    private HttpResponse AgentScreenshot(HttpRequest req)
    {
        // A null screenshot path is reported as a 500.
        var path = _host.ScreenshotAsync(TabId(req)).GetAwaiter().GetResult();
        return path == null ? HttpResponse.Error("screenshot failed", 500) : HttpResponse.Json(new { ok = true, path });
    }

    private HttpResponse AgentClick(HttpRequest req)
    {
        using var doc = Parse(req);
        // selector is passed on as an empty string when it is missing; nothing here checks it.
        var ok = _host.ClickAsync(Str(doc.RootElement, "selector"), TabId(req)).GetAwaiter().GetResult();
        return HttpResponse.Json(new { ok });
    }

    private HttpResponse AgentType(HttpRequest req)
    {
        using var doc = Parse(req);
        var ok = _host.TypeAsync(Str(doc.RootElement, "selector"), Str(doc.RootElement, "text"), TabId(req)).GetAwaiter().GetResult();
        return HttpResponse.Json(new { ok });
    }

    /// body: { brain?, maxTokens?, messages: [{role, content}] }
    private HttpResponse AgentChat(HttpRequest req)
    {
        using var doc = Parse(req);
        var root = doc.RootElement;
        var brain = Str(root, "brain");
        // maxTokens defaults to 700 when absent or not an int32; no range is enforced here.
        int maxT = root.TryGetProperty("maxTokens", out var mt) && mt.TryGetInt32(out var n) ? n : 700;
        var msgs = new List<(string Role, string Content)>();
        if (root.TryGetProperty("messages", out var ms) && ms.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in ms.EnumerateArray())
            {
                var c = Str(m, "content");
                // Messages with empty or non-string content are dropped, and a missing role
                // becomes 'user'.
                if (c.Length == 0) continue;
                var role = Str(m, "role");
                msgs.Add((role.Length == 0 ? "user" : role, c));
            }
        }
        if (msgs.Count == 0) return HttpResponse.Error("messages[] required", 400);

        // The description from ChatProxy.Describe is inserted only after the empty check, so it
        // never satisfies messages[] on its own; any system message the client sent stays after
        // it.
        msgs.Insert(0, ("system", ChatProxy.Describe()));

        var r = ChatProxy.Ask(msgs, brain, maxT);
        // A failed ask still answers 200, with Ok and Error carried in the body.
        return HttpResponse.Json(new { r.Ok, r.Brain, r.Model, r.Reply, r.Ms, r.TotalMs, r.Receipt, r.Error, r.Tried, r.Note });
    }

    private HttpResponse Snap(HttpRequest req)
    {
        // Mode comes from the query, default 'viewport', and is then overridden by a string 'mode'
        // in the JSON body; a body that fails to parse keeps the query value.
        var mode = req.QueryValue("mode", "viewport");
        if (!string.IsNullOrWhiteSpace(req.Body))
        {
            try
            {
                using var doc = JsonDocument.Parse(req.Body);
                if (doc.RootElement.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String)
                    mode = m.GetString() ?? mode;
            }
            catch { /* ignore; default stays */ }
        }
        // TabId parses the body again, so the tab can come from the same JSON body as the mode.
        return HttpResponse.Json(_host.SnapAsync(mode, TabId(req)).GetAwaiter().GetResult());
    }

    private static HttpResponse SnapDelete(HttpRequest req)
    {
        using var doc = Parse(req);
        var ok = SnapshotStore.Remove(Str(doc.RootElement, "id"));
        return HttpResponse.Json(new { ok });
    }

    private HttpResponse BibleFav(HttpRequest req)
    {
        using var doc = Parse(req);
        var url = Str(doc.RootElement, "url");
        if (string.IsNullOrWhiteSpace(url)) return HttpResponse.Error("url required", 400);
        // on defaults to true; only an explicit JSON false unsets the favourite.
        bool on = !doc.RootElement.TryGetProperty("on", out var o) || o.ValueKind != JsonValueKind.False;
        var exists = BibleStore.SetFavourite(url, Str(doc.RootElement, "title"), on);
        // The host's bookmarks are refreshed after the store changes; count is taken from
        // BibleStore.Favourites(14).
        _host.RefreshBookmarks();
        return HttpResponse.Json(new { ok = true, exists, count = BibleStore.Favourites(14).Count });
    }

    private HttpResponse AgentFind(HttpRequest req)
    {
        using var doc = Parse(req);
        var text = Str(doc.RootElement, "text");
        if (string.IsNullOrWhiteSpace(text)) return HttpResponse.Error("text required", 400);
        // forward defaults to true; only an explicit JSON false searches backwards.
        bool fwd = !doc.RootElement.TryGetProperty("forward", out var f) || f.ValueKind != JsonValueKind.False;
        return HttpResponse.Json(_host.FindAsync(text, fwd, TabId(req)).GetAwaiter().GetResult());
    }

    private HttpResponse AgentZoom(HttpRequest req)
    {
        using var doc = Parse(req);
        // factor defaults to 1.0 when missing or not numeric; no bounds are checked before
        // SetZoomAsync.
        double factor = doc.RootElement.TryGetProperty("factor", out var f) && f.TryGetDouble(out var d) ? d : 1.0;
        return HttpResponse.Json(_host.SetZoomAsync(factor, TabId(req)).GetAwaiter().GetResult());
    }

    private HttpResponse AgentClose(HttpRequest req)
    {
        // A missing tab becomes -1, so the single test for tab <= 0 rejects a missing id as well
        // as zero and negative ids.
        int tab = TabId(req) ?? -1;
        if (tab <= 0) return HttpResponse.Error("tab required", 400);
        return HttpResponse.Json(new { ok = _host.CloseTabAsync(tab).GetAwaiter().GetResult() });
    }

    private static HttpResponse OmniOpen()
    {
        // shown reports whether MainWindow.Current was non-null, that is, whether there was a
        // window to show the panel in.
        MainWindow.Current?.ShowOmni();
        return HttpResponse.Json(new { ok = true, shown = MainWindow.Current != null });
    }

    private static HttpResponse OrganizerOpen()
    {
        MainWindow.Current?.ShowOrganizer();
        return HttpResponse.Json(new { ok = true, shown = MainWindow.Current != null });
    }

    private HttpResponse OmniMode(HttpRequest req)
    {
        using var doc = Parse(req);
        // Unlike the other flags, enabled defaults to true only when absent; when present,
        // anything but JSON true turns it off, so "enabled":"yes" selects LIGHT.
        bool on = !doc.RootElement.TryGetProperty("enabled", out var e) || e.ValueKind == JsonValueKind.True;
        // The choice is written to SettingsStore before the host is switched, so the stored value
        // is saved even if SetOmni then throws.
        var s = SettingsStore.Load();
        s.OmniEnabled = on;
        SettingsStore.Save(s);
        _host.SetOmni(on);
        Log.Info("omni mode => " + (on ? "FULL" : "LIGHT"));
        return HttpResponse.Json(new { ok = true, enabled = on });
    }

    private static HttpResponse OmniLimb(HttpRequest req)
    {
        using var doc = Parse(req);
        var name = Str(doc.RootElement, "name");
        if (string.IsNullOrWhiteSpace(name)) return HttpResponse.Error("name required", 400);
        // A missing args property passes a default JsonElement, whose ValueKind is Undefined.
        var args = doc.RootElement.TryGetProperty("args", out var a) ? a : default;
        var r = Omni.Call(name, args);
        // Omni status codes from 200 to 499 pass through unchanged; any other code, including 5xx
        // and anything below 200, is sent as 502. The body is Omni's text encoded as UTF-8.
        return new HttpResponse
        {
            Status = r.Status >= 200 && r.Status < 500 ? r.Status : 502,
            ContentType = "application/json; charset=utf-8",
            Body = System.Text.Encoding.UTF8.GetBytes(r.Body)
        };
    }

    private static HttpResponse BibleAi(HttpRequest req)
    {
        // The limit defaults to 240 and is clamped to 10..2000, so limit=5 still returns up to 10
        // records.
        int limit = int.TryParse(req.QueryValue("limit", "240"), out var parsed) ? parsed : 240;
        var all = BibleStore.Load();
        var recs = all.Records.Where(r => r.Status == "active").ToList();
        // Active records are sorted by folder, then title, before the slice is taken; notes longer
        // than 160 characters are cut to their first 160.
        var slice = recs
            .OrderBy(r => r.Folder).ThenBy(r => r.Title)
            .Take(Math.Clamp(limit, 10, 2000))
            .Select(r => new { id = r.Id, t = r.Title, u = r.Url, d = r.Domain, f = r.Folder, tags = r.Tags, n = r.Note.Length > 160 ? r.Note.Substring(0, 160) : r.Note, a = r.IsArchived, v = r.Visits })
            .ToList();
        // total counts every active record and shown counts only the slice. favourites lists up to
        // 40 titles of active records tagged 'fav', taken from all active records rather than the
        // slice.
        return HttpResponse.Json(new
        {
            ok = true,
            total = recs.Count,
            shown = slice.Count,
            favourites = recs.Where(r => r.Tags.Contains("fav")).Select(r => r.Title).Take(40).ToList(),
            folders = BibleStore.CanonFolders.Select(f => new { name = f.Name, purpose = f.Purpose }),
            records = slice
        });
    }

    private HttpResponse FavouritesRoute(HttpRequest req)
    {
        if (req.Method == "GET")
        {
            // GET returns the list from Favourites.Ordered, sending its ids as 'order' together
            // with the full entries.
            var favs = Favourites.Ordered();
            return HttpResponse.Json(new
            {
                ok = true,
                count = favs.Count,
                order = favs.Select(p => p.Id).ToList(),
                favourites = favs.Select(p => new { p.Id, p.Title, p.Url, p.Domain })
            });
        }
        // Any non-GET is treated as a move: id must be non-blank, and index defaults to 0 when
        // absent or not an int32.
        using var doc = Parse(req);
        var id = Str(doc.RootElement, "id");
        if (string.IsNullOrWhiteSpace(id)) return HttpResponse.Error("id required", 400);
        var index = doc.RootElement.TryGetProperty("index", out var ix) && ix.TryGetInt32(out var n) ? n : 0;
        Favourites.Move(id, index);
        _host.RefreshBookmarks();
        // The response's order comes from Favourites.Load, whereas the GET branch uses Ordered.
        return HttpResponse.Json(new { ok = true, order = Favourites.Load() });
    }

    private static HttpResponse ServeWeights(HttpRequest req, string path)
    {
        // Takes everything after the prefix by length; ServeFile matched the prefix
        // case-insensitively, and the slice works either way because the length is the same.
        var rel = path["/omni/weights/".Length..];
        // Only a single file name is accepted: an empty name, any slash or backslash, and any '..'
        // are refused before the disk is touched.
        if (rel.Length == 0 || rel.Contains('/') || rel.Contains('\\') || rel.Contains("..")) return HttpResponse.Error("bad weights path", 400);
        var root = Path.GetFullPath(Paths.ModelsDir);
        var file = Path.GetFullPath(Path.Combine(root, rel));
        // The resolved path must still start with the models folder; otherwise the request is
        // refused with 400.
        if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return HttpResponse.Error("bad weights path", 400);
        if (!File.Exists(file)) return HttpResponse.Error("weights not installed: " + rel, 404);

        // Range support: a requested byte range is passed on as slice hints.
        var r = HttpResponse.File(file, Mime(rel), true);
        // Only one 'bytes=START-END' range is read: 'bytes=100-199' sets __rangeStart=100 and
        // __rangeEnd=199, and 'bytes=100-' sets only the start. A suffix form such as 'bytes=-500'
        // sets nothing, because START does not parse.
        if (req.Headers.TryGetValue("Range", out var range) && !string.IsNullOrWhiteSpace(range))
        {
            // bytes=START-END (END optional)
            var spec = range.Replace("bytes=", "").Trim();
            var dash = spec.IndexOf('-');
            if (dash >= 0)
            {
                var a = spec[..dash];
                var b = spec[(dash + 1)..];
                if (long.TryParse(a, out var start))
                {
                    // The range goes out only as these response headers; the file is not sliced in
                    // this method.
                    r.Headers["__rangeStart"] = start.ToString();
                    if (long.TryParse(b, out var end)) r.Headers["__rangeEnd"] = end.ToString();
                }
            }
        }
        return r;
    }

    private static HttpResponse ServeFile(HttpRequest req, string path)
    {
        // The archive, shots and weights prefixes are checked first, case-insensitively, and each
        // has its own path rules.
        if (path.StartsWith("/archive/", StringComparison.OrdinalIgnoreCase)) return ServeArchive(path);
        if (path.StartsWith("/shots/", StringComparison.OrdinalIgnoreCase)) return ServeShot(path);
        if (path.StartsWith("/omni/weights/", StringComparison.OrdinalIgnoreCase)) return ServeWeights(req, path);

        // Named page paths map to fixed HTML files; any other path is taken relative to the web
        // folder, so '/css/app.css' becomes 'css/app.css'.
        var rel = path switch
        {
            "/" => "index.html",
            "/bible" => "bible.html",
            "/vault" => "vault.html",
            "/archive" => "archive.html",
            "/history" => "history.html",
            "/downloads" => "downloads.html",
            "/settings" => "settings.html",
            "/agent" => "agent.html",
            "/snaps" => "snaps.html",
            "/omni" => "omni.html",
            _ => path.TrimStart('/')
        };
        // Any '..' in the relative path is refused, even inside a file name such as 'a..b.js'.
        if (rel.Contains("..")) return HttpResponse.Error("bad path", 400);

        var root = Path.GetFullPath(Paths.WebDir);
        var file = Path.GetFullPath(Path.Combine(root, rel));
        // The resolved path must stay under the web folder and exist; both failures give the same
        // 404.
        if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
            return HttpResponse.Error("not found: " + rel, 404);

        var bytes = File.ReadAllBytes(file);
        var mime = Mime(rel);
        // Every HTML file served from the web folder gets the injection, not only the named pages.
        if (rel.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
        {
            // inject the control token and port before the first </head>
            var html = System.Text.Encoding.UTF8.GetString(bytes);
            // The token and the fixed '9333' value are JSON-serialised, so they land in the script
            // as quoted strings.
            var inject = $"<script>window.ELDAVAN_TOKEN={JsonSerializer.Serialize(Paths.Token())};" +
                         $"window.ELDAVAN_CDP={JsonSerializer.Serialize("9333")};</script></head>";
            // Only the first '</head>' is replaced, matched case-insensitively; a page without one
            // gets the script put in front of the whole document.
            var headAt = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            html = headAt < 0 ? inject + html : html.Substring(0, headAt) + inject + html.Substring(headAt + "</head>".Length);
            return HttpResponse.Text(html, "text/html; charset=utf-8");
        }
        return HttpResponse.Bytes(bytes, mime);
    }

    private static HttpResponse ServeArchive(string path)
    {
        // /archive/bm_…/page.html
        var parts = path.TrimStart('/').Split('/');
        // Exactly three segments are expected: 'archive', the id and a file name; a nested path
        // such as '/archive/id/a/b' is refused.
        if (parts.Length != 3) return HttpResponse.Error("bad archive path", 400);
        var id = parts[1];
        var name = parts[2];
        // The id must be 'bm_' followed by exactly ten lowercase hex digits.
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, @"^bm_[0-9a-f]{10}$")) return HttpResponse.Error("bad id", 400);
        // After the split the name cannot hold '/'; '..' is refused here, and the resolved path
        // must also fall inside the archive folder.
        if (name.Contains("..")) return HttpResponse.Error("bad file", 400);
        var full = Path.GetFullPath(Path.Combine(Paths.ArchiveDir, id, name));
        if (!full.StartsWith(Path.GetFullPath(Paths.ArchiveDir), StringComparison.OrdinalIgnoreCase)) return HttpResponse.Error("bad path", 400);
        if (!File.Exists(full)) return HttpResponse.Error("not archived: " + name, 404);
        // an archived page runs in a sandbox of its own, never as the bridge's origin
        var archived = HttpResponse.Bytes(File.ReadAllBytes(full), Mime(name));
        // The sandbox header is set on every file type served from an archive, not only HTML.
        archived.Headers["Content-Security-Policy"] = "sandbox";
        return archived;
    }

    private static HttpResponse ServeShot(string path)
    {
        var parts = path.TrimStart('/').Split('/');
        if (parts.Length != 3) return HttpResponse.Error("bad shot path", 400);
        var day = parts[1];
        var name = parts[2];
        // The day segment must match the digit pattern NNNN-NN-NN; month and day values are not
        // range-checked.
        if (!System.Text.RegularExpressions.Regex.IsMatch(day, @"^\d{4}-\d{2}-\d{2}$")) return HttpResponse.Error("bad day", 400);
        if (name.Contains("..") || name.Contains('/') || name.Contains('\\')) return HttpResponse.Error("bad file", 400);
        var root = Path.GetFullPath(SnapshotStore.Root);
        var full = Path.GetFullPath(Path.Combine(root, day, name));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return HttpResponse.Error("bad path", 400);
        if (!File.Exists(full)) return HttpResponse.Error("no such shot", 404);
        // Unlike archive files, shots are served without a sandbox header.
        return HttpResponse.Bytes(File.ReadAllBytes(full), Mime(name));
    }

    /// <summary>
    /// Looks up the lowercased extension, so 'PAGE.HTML' maps to text/html; unknown extensions get
    /// application/octet-stream, as .gguf does.
    /// </summary>
    private static string Mime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "application/javascript; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".svg" => "image/svg+xml",
        ".ico" => "image/x-icon",
        ".md" => "text/markdown; charset=utf-8",
        ".txt" => "text/plain; charset=utf-8",
        ".csv" => "text/csv; charset=utf-8",
        ".woff2" => "font/woff2",
        ".mjs" => "application/javascript; charset=utf-8",
        ".wasm" => "application/wasm",
        ".gguf" => "application/octet-stream",
        _ => "application/octet-stream"
    };

    // --- JSON helpers ---------------------------------------------------

    private static JsonDocument Parse(HttpRequest req) => JsonDocument.Parse(string.IsNullOrWhiteSpace(req.Body) ? "{}" : req.Body);

    /// <summary>
    /// Returns '' for a missing property, a non-string value or a JSON null, so {"id":5} yields ''
    /// and callers need only test for empty. TryGetProperty throws when the element is not an
    /// object, so a body such as '[]' ends in Route's 500 handler.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Same tests as Str, but gives null in those cases, which lets BibleUpdate tell an absent
    /// field from an empty string.
    /// </summary>
    private static string? StrOrNull(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static int? TabId(HttpRequest req)
    {
        // The body's 'tab' wins over the query: a JSON number or a numeric string is accepted, so
        // {"tab":3} and {"tab":"3"} both give 3, while 3.5 fails. A body that fails to parse, or
        // has no usable tab, falls back to ?tab=, and with neither the result is null.
        if (!string.IsNullOrWhiteSpace(req.Body))
        {
            try
            {
                // The body is parsed again here even when the calling handler has already parsed
                // it.
                using var doc = JsonDocument.Parse(req.Body);
                if (doc.RootElement.TryGetProperty("tab", out var t) && int.TryParse(t.ValueKind == JsonValueKind.String ? t.GetString() : t.GetRawText(), out int n)) return n;
            }
            catch { /* fall through to query value */ }
        }
        return int.TryParse(req.QueryValue("tab", ""), out int q) ? q : null;
    }
}
