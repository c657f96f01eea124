/*
 * Starts one EldavanService for the test assembly and sends test requests to it over loopback
 * HTTP, with TestHost answering the service's calls back into the window. The service is created
 * on the first call to Url. At that point a listener bound to port 0 gets a free port from the OS,
 * releases it and hands the number to the service. Send adds the token header by default and
 * returns the status and the body as text, and Get and Post parse that body as JSON. Parallel test
 * runs are switched off because every test shares this service, the TestHost fields and the state
 * on disk.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TelviNia.Tests;

/// <summary>
/// One EldavanService on a free loopback port, driven over HTTP as the window drives it,
/// with a small host of the tests' own standing in for the window.
/// </summary>
public static class Bridge
{
    /// <summary>
    /// This is public so tests can set ActiveUrl and read Evals and Opened between requests.
    /// </summary>
    public static readonly TestHost Host = new();
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// The Lazy wrapper makes sure only one service is built, even if two callers reach Url at the
    /// same time.
    /// </summary>
    static readonly Lazy<EldavanService> Service = new(() =>
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var service = new EldavanService(Host, port);
        service.Start();
        return service;
    });

    public static string Url(string path) => $"http://127.0.0.1:{Service.Value.Port}{path}";

    /// <summary>
    /// A string body is sent as it is, which lets tests post malformed JSON. tweak runs last, so it
    /// can add headers on top of the defaults, such as a wrong token when token is false.
    /// </summary>
    public static (HttpStatusCode Status, string Body) Send(HttpMethod method, string path, object? body = null,
        bool token = true, Action<HttpRequestMessage>? tweak = null)
    {
        using var req = new HttpRequestMessage(method, Url(path));
        if (body != null) req.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (token) req.Headers.Add("X-ELDAVAN-Token", Paths.Token());
        tweak?.Invoke(req);
        using var resp = Http.Send(req);
        return (resp.StatusCode, resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>
    /// Get and Post ignore the status. A body that is not JSON makes JsonDocument.Parse throw, so
    /// tests that expect a failure call Send instead.
    /// </summary>
    public static JsonElement Get(string path) => Json(Send(HttpMethod.Get, path));
    public static JsonElement Post(string path, object body) => Json(Send(HttpMethod.Post, path, body));

    static JsonElement Json((HttpStatusCode Status, string Body) r)
    {
        using var doc = JsonDocument.Parse(r.Body);
        // Clone is needed because the document is disposed when the using ends; the cloned element
        // stays readable after that.
        return doc.RootElement.Clone();
    }
}

/// <summary>The window's part, as far as the routes under test call it.</summary>
public sealed class TestHost : IBrowserHost
{
    /// <summary>
    /// This becomes the URL of tab 7. The vault fill checks compare its host with the saved site's
    /// host.
    /// </summary>
    public string ActiveUrl = "https://example.com/login";
    /// <summary>
    /// Evals records each script the service runs and the tab it targets. Every call answers with
    /// the JSON string "1".
    /// </summary>
    public readonly List<(string Js, int? Tab)> Evals = new();
    static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

    /// <summary>
    /// There is a single active tab with id 7, the id that the fill and close tests expect to see
    /// back.
    /// </summary>
    public List<TabInfo> Tabs() => new() { new TabInfo { Id = 7, Url = ActiveUrl, Title = "active", Active = true } };
    public Task<string> EvalAsync(string js, int? tabId)
    {
        Evals.Add((js, tabId));
        return Task.FromResult("\"1\"");
    }
    /// <summary>
    /// Snapshots are written for real through SnapshotStore, so the list, serve and delete routes
    /// work on actual files.
    /// </summary>
    public Task<object> SnapAsync(string mode, int? tabId) => Task.FromResult<object>(new { ok = true, snap = SnapshotStore.Save(Png, mode) });
    public List<HistoryEntry> HistoryEntries(int limit) => HistoryStore.Entries(limit);
    public List<DownloadEntry> DownloadsList() => new() { new DownloadEntry { Url = "https://example.com/f.zip", State = "completed", Bytes = 5 } };
    public Settings CurrentSettings() => SettingsStore.Load();
    public void ApplySettings(Settings s) => SettingsStore.Save(s);
    public string EngineVersion() => "test";
    public void RefreshBookmarks() { }
    public void SetOmni(bool on) { }

    /// <summary>
    /// Opened holds the most recent OpenAsync arguments, and the call returns "7" as the new tab's
    /// id in text form.
    /// </summary>
    public (string Url, bool NewTab) Opened;
    public Task<string> OpenAsync(string url, bool newTab)
    {
        Opened = (url, newTab);
        return Task.FromResult("7");
    }
    /// <summary>
    /// The URL, title and id are echoed back so that the archive test can see which record the
    /// route picked.
    /// </summary>
    public Task<object> ArchiveAsync(string url, string title, string id) => Task.FromResult<object>(new { ok = true, url, title, id });
    public Task<object> SetZoomAsync(double factor, int? tabId) => Task.FromResult<object>(new { factor, tabId });
    /// <summary>
    /// Only tab 7 exists, so only id 7 closes.
    /// </summary>
    public Task<bool> CloseTabAsync(int tabId) => Task.FromResult(tabId == 7);
    public Task<int> CookieCountAsync() => Task.FromResult(3);
    /// <summary>
    /// The members from here down throw, because these tests are not expected to reach them.
    /// </summary>
    public Task<string> GetTextAsync(int? tabId) => throw new NotSupportedException();
    public Task<object> SnapshotAsync(int? tabId) => throw new NotSupportedException();
    public Task<string> HtmlAsync(int? tabId) => throw new NotSupportedException();
    public Task<string> ScreenshotAsync(int? tabId) => throw new NotSupportedException();
    public Task<bool> ClickAsync(string selector, int? tabId) => throw new NotSupportedException();
    public Task<bool> TypeAsync(string selector, string text, int? tabId) => throw new NotSupportedException();
    public Task<object> FindAsync(string text, bool forward, int? tabId) => throw new NotSupportedException();
    public Task<bool> ClearCookiesAsync() => throw new NotSupportedException();
    public Task<string> SavePdfAsync(int? tabId) => throw new NotSupportedException();
}
