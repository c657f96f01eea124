/*
 * Hosts browser tabs, each a WebView2, that all share one CoreWebView2 environment, created
 * lazily. RenderChrome keeps the tab strip, address box and star in step with the tabs, and
 * RefreshBookmarks also redraws the favourites bar. The window implements IBrowserHost, so the
 * EldavanService started in the constructor can open, read, script, capture and close tabs. Ui and
 * UiAsync pass that work through the Dispatcher, which keeps _tabs and _active on the UI thread.
 * Each tab's Ready task completes at its first NavigationCompleted, which ArchiveAsync waits on.
 * Downloads go into _downloads under a lock, because DownloadsList reads them without the
 * Dispatcher.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TelviNia;

/// <summary>
/// The browser window: tabs of WebView2, the address bar, the ★ pin and the favourites bar.
/// It starts the ELDAVAN bridge and is the IBrowserHost its routes drive; bridge calls arrive
/// on server threads and are marshalled onto the UI thread here.
/// </summary>
public partial class MainWindow : Window, IBrowserHost
{
    /// <summary>
    /// This is the default page for new tabs and the prefix of the omni page and of address-box
    /// searches.
    /// </summary>
    private const string Home = "http://127.0.0.1:9337/";

    /// <summary>
    /// This is set by the constructor, so it refers to the last window that was built.
    /// </summary>
    public static MainWindow? Current { get; private set; }

    /// <summary>
    /// Core throws until EnsureCoreWebView2Async has finished for this view; Url and Title give ""
    /// instead of throwing.
    /// </summary>
    private sealed class Tab
    {
        public int Id;
        public WebView2 View = null!;
        /// <summary>
        /// This starts as a completed task. NewTab replaces it with one that finishes at the tab's
        /// first NavigationCompleted.
        /// </summary>
        public Task Ready = Task.CompletedTask;
        public CoreWebView2 Core => View.CoreWebView2 ?? throw new InvalidOperationException("tab " + Id + " is not ready");
        public string Url => View.CoreWebView2?.Source ?? "";
        public string Title => View.CoreWebView2?.DocumentTitle ?? "";
    }

    private readonly List<Tab> _tabs = new();
    private readonly List<DownloadEntry> _downloads = new();
    private readonly EldavanService _bridge;
    /// <summary>
    /// One environment task serves all tabs. The first NewTab creates it with Paths.DataDir as the
    /// user data folder and remote debugging on port 9333; later tabs await the same task.
    /// </summary>
    private Task<CoreWebView2Environment>? _env;
    private Tab? _active;
    /// <summary>
    /// Ids start at 1 and only ever grow, so an id the bridge holds never points at a later tab.
    /// </summary>
    private int _nextId = 1;

    public MainWindow(string? startUrl, bool omni)
    {
        InitializeComponent();
        Current = this;
        Paths.EnsureDirs();
        _bridge = new EldavanService(this);
        // A failed bridge start is only logged, and the window still opens.
        try { _bridge.Start(); }
        catch (Exception ex) { Log.Error("bridge start: " + ex.Message); }

        // The first tab is opened on Loaded, after the XAML controls exist. The omni tab is opened
        // after it.
        Loaded += async (_, _) =>
        {
            await OpenAsync(startUrl ?? Home, true);
            if (omni) ShowOmni();
        };
        Closed += (_, _) =>
        {
            _bridge.Dispose();
            BookmarksWindow.CloseIfOpen();
        };
        // These make the omni button and the favourites bar show the saved state at startup.
        SetOmni(SettingsStore.Load().OmniEnabled);
        RefreshBookmarks();
    }

    // ── Tabs ─────────────────────────────────────────────────────────────

    private Task<T> UiAsync<T>(Func<Task<T>> work) => Dispatcher.InvokeAsync(work).Task.Unwrap();
    /// <summary>
    /// Ui blocks the caller until the work has run on the UI thread. UiAsync unwraps the inner
    /// task, so its caller waits for the whole async work, not just its start.
    /// </summary>
    private T Ui<T>(Func<T> work) => Dispatcher.Invoke(work);

    /// <summary>
    /// A null id means the active tab, and an unknown id gives null. Need turns that null into an
    /// exception.
    /// </summary>
    private Tab? Find(int? tabId) => tabId is int id ? _tabs.FirstOrDefault(t => t.Id == id) : _active;

    private Tab Need(int? tabId) => Find(tabId) ?? throw new InvalidOperationException("no such tab");

    /// <summary>
    /// This handler removes itself after the first NavigationCompleted and does not check
    /// IsSuccess, so the task also completes when a load fails.
    /// </summary>
    private static Task Navigated(CoreWebView2 core)
    {
        var done = new TaskCompletionSource();
        void Handler(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            core.NavigationCompleted -= Handler;
            done.TrySetResult();
        }
        core.NavigationCompleted += Handler;
        return done.Task;
    }

    /// <summary>
    /// The tab is added and shown before its core exists, so the strip first labels it "new tab".
    /// Its core handlers are wired only after EnsureCoreWebView2Async. A second tab opened
    /// meanwhile awaits the same _env task.
    /// </summary>
    private async Task<Tab> NewTab(string url)
    {
        var tab = new Tab { Id = _nextId++, View = new WebView2() };
        _tabs.Add(tab);
        Views.Children.Add(tab.View);
        Show(tab);

        _env ??= CoreWebView2Environment.CreateAsync(null, Paths.DataDir,
            new CoreWebView2EnvironmentOptions("--remote-debugging-port=9333"));
        await tab.View.EnsureCoreWebView2Async(await _env);
        var core = tab.Core;
        core.SourceChanged += (_, _) => RenderChrome();
        core.DocumentTitleChanged += (_, _) => RenderChrome();
        core.NavigationCompleted += (_, e) =>
        {
            // Only successful loads go into history and visit counts; the chrome is redrawn either
            // way.
            if (e.IsSuccess)
            {
                HistoryStore.Add(core.Source, core.DocumentTitle);
                BibleStore.CountVisit(core.Source);
            }
            RenderChrome();
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Handling the request stops WebView2 from opening its own popup window, and the page
            // opens as a tab here instead.
            e.Handled = true;
            _ = NewTab(e.Uri);
        };
        core.DownloadStarting += (_, e) =>
        {
            var op = e.DownloadOperation;
            var entry = new DownloadEntry { Url = op.Uri, Path = e.ResultFilePath, State = "in progress", At = BibleStore.NowIso() };
            lock (_downloads) _downloads.Add(entry);
            op.StateChanged += (_, _) =>
            {
                // After the first state change, the text is the enum name in lower case, such as
                // "completed", and no longer the initial "in progress".
                entry.State = op.State.ToString().ToLowerInvariant();
                entry.Bytes = op.BytesReceived;
            };
            op.BytesReceivedChanged += (_, _) => entry.Bytes = op.BytesReceived;
        };
        // Ready is set before Navigate, so the completion handler is attached before the
        // navigation can finish.
        tab.Ready = Navigated(core);
        core.Navigate(url);
        return tab;
    }

    private void Show(Tab tab)
    {
        _active = tab;
        // Only the active view stays visible; all other tabs are collapsed.
        foreach (var t in _tabs) t.View.Visibility = t == tab ? Visibility.Visible : Visibility.Collapsed;
        RenderChrome();
    }

    private void RenderChrome()
    {
        TabStrip.Children.Clear();
        foreach (var tab in _tabs)
        {
            // The label falls back from title to URL to "new tab". A 30-character title shows its
            // first 24 characters followed by "…".
            var title = tab.Title.Length > 0 ? tab.Title : tab.Url.Length > 0 ? tab.Url : "new tab";
            var b = new Button
            {
                Content = title.Length > 24 ? title[..24] + "…" : title, ToolTip = tab.Url,
                Style = (Style)FindResource("TextButton"),
                Foreground = (Brush)FindResource(tab == _active ? "Gold" : "Muted"),
            };
            b.Click += (_, _) => Show(tab);
            TabStrip.Children.Add(b);
        }
        var url = _active?.Url ?? "";
        // The box is left alone while the user is typing in it.
        if (!AddressBox.IsKeyboardFocused) AddressBox.Text = url;
        StarBtn.Content = IsPinned(url) ? "★" : "☆";
    }

    private static bool IsPinned(string url)
    {
        // The URL is compared after BibleStore.Normalize, against records tagged "fav". The store
        // is loaded on every call.
        var norm = BibleStore.Normalize(url);
        return BibleStore.Load().Records.Any(r => r.Url == norm && r.Tags.Contains("fav"));
    }

    private void RenderFavourites()
    {
        FavBar.Children.Clear();
        foreach (var pin in BibleStore.Favourites(14))
        {
            // A pin without a title shows its domain, cut to 22 characters.
            var title = string.IsNullOrWhiteSpace(pin.Title) ? pin.Domain : pin.Title;
            var b = new Button { Content = title.Length > 22 ? title[..22] + "…" : title, ToolTip = pin.Url, Style = (Style)FindResource("TextButton") };
            b.Click += (_, _) => Navigate(pin.Url);
            FavBar.Children.Add(b);
        }
    }

    private void Navigate(string url)
    {
        // The active tab is used once its core is ready; otherwise the URL opens in a new tab.
        if (_active?.View.CoreWebView2 is { } core) core.Navigate(url);
        else _ = NewTab(url);
    }

    // what the address box holds, as a URL
    private static string UrlOf(string text)
    {
        text = text.Trim();
        if (text.Contains("://")) return text;
        if (text.Contains('.') && !text.Contains(' ')) return "https://" + text;
        return Home + "bible?q=" + Uri.EscapeDataString(text);
    }

    // ── Chrome events ────────────────────────────────────────────────────

    private void NewTab_Click(object sender, RoutedEventArgs e) => _ = NewTab(Home);
    private void Back_Click(object sender, RoutedEventArgs e) { if (_active?.View.CanGoBack == true) _active.View.GoBack(); }
    private void Forward_Click(object sender, RoutedEventArgs e) { if (_active?.View.CanGoForward == true) _active.View.GoForward(); }
    private void Reload_Click(object sender, RoutedEventArgs e) => _active?.View.Reload();
    private void CloseTab_Click(object sender, RoutedEventArgs e) { if (_active != null) CloseTab(_active); }
    private void Bookmarks_Click(object sender, RoutedEventArgs e) => ShowOrganizer();
    private void Omni_Click(object sender, RoutedEventArgs e) => ShowOmni();

    private void AddressBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Blank input is ignored. Clearing focus afterwards lets RenderChrome write the real URL
        // back into the box.
        if (e.Key != Key.Enter || AddressBox.Text.Trim().Length == 0) return;
        Navigate(UrlOf(AddressBox.Text));
        Keyboard.ClearFocus();
    }

    private void Star_Click(object sender, RoutedEventArgs e)
    {
        if (_active == null || _active.Url.Length == 0) return;
        // This toggles the pin, so a pinned page is unpinned. The refresh then redraws both the
        // star and the favourites bar.
        BibleStore.SetFavourite(_active.Url, _active.Title, !IsPinned(_active.Url));
        RefreshBookmarks();
    }

    private bool CloseTab(Tab tab)
    {
        _tabs.Remove(tab);
        Views.Children.Remove(tab.View);
        tab.View.Dispose();
        // NewTab adds its tab before its first await, so after closing the last tab the list is
        // never empty. Closing the active tab makes the last tab in the list active.
        if (_tabs.Count == 0) _ = NewTab(Home);
        else if (_active == tab) Show(_tabs[^1]);
        else RenderChrome();
        // This always returns true, so CloseTabAsync's result only says whether the id was found.
        return true;
    }

    public void ShowOrganizer() => Dispatcher.Invoke(() =>
        BookmarksWindow.ShowOrFocus(this, () => (_active?.Url ?? "", _active?.Title ?? ""), url => _ = NewTab(url), RefreshBookmarks));

    public void ShowOmni() => Dispatcher.Invoke(() =>
    {
        // An open omni tab is reused, matched by URL prefix regardless of case; otherwise a new
        // one is opened.
        var tab = _tabs.FirstOrDefault(t => t.Url.StartsWith(Home + "omni", StringComparison.OrdinalIgnoreCase));
        if (tab != null) Show(tab);
        else _ = NewTab(Home + "omni");
        Activate();
    });

    // ── IBrowserHost ─────────────────────────────────────────────────────

    public Task<string> OpenAsync(string url, bool newTab) => UiAsync(async () =>
    {
        // A new tab is opened when newTab is false but no active tab is ready. The result is the
        // tab id as a string.
        if (!newTab && _active?.View.CoreWebView2 is { } core)
        {
            core.Navigate(url);
            return _active.Id.ToString();
        }
        return (await NewTab(url)).Id.ToString();
    });

    public List<TabInfo> Tabs() => Ui(() =>
        _tabs.Select(t => new TabInfo { Id = t.Id, Url = t.Url, Title = t.Title, Active = t == _active }).ToList());

    /// <summary>
    /// The result is the script's value as JSON text. Need runs on the UI thread and throws for a
    /// missing tab or one that is not ready.
    /// </summary>
    private Task<string> Script(string js, int? tabId) => UiAsync(() => Need(tabId).Core.ExecuteScriptAsync(js));

    // ExecuteScript answers in JSON: a string comes back quoted
    private async Task<string> ScriptText(string js, int? tabId)
        => JsonSerializer.Deserialize<string>(await Script(js, tabId)) ?? "";

    public Task<string> GetTextAsync(int? tabId) => ScriptText("document.body ? document.body.innerText : ''", tabId);

    public Task<string> HtmlAsync(int? tabId) => ScriptText("document.documentElement.outerHTML", tabId);

    public Task<string> EvalAsync(string js, int? tabId) => Script(js, tabId);

    public async Task<object> SnapshotAsync(int? tabId)
    {
        // URL and title are read in one UI call, but text and links come from separate scripts, so
        // the page can change in between. Links are capped at 300 and their text at 120
        // characters.
        var (url, title) = Ui(() => (Need(tabId).Url, Need(tabId).Title));
        var text = await GetTextAsync(tabId);
        var links = JsonDocument.Parse(await Script(
            "Array.from(document.links).slice(0,300).map(a=>({text:(a.innerText||'').trim().slice(0,120),href:a.href}))", tabId)).RootElement.Clone();
        return new { url, title, text, links };
    }

    /// <summary>
    /// The selector is serialised as a JSON string literal, so its quotes are escaped inside the
    /// script. Only a JSON true result counts as a click.
    /// </summary>
    public async Task<bool> ClickAsync(string selector, int? tabId)
        => await Script($"(function(){{var e=document.querySelector({JsonSerializer.Serialize(selector)});if(!e)return false;e.click();return true;}})()", tabId) == "true";

    /// <summary>
    /// The value is set directly, then input and change events are dispatched so the page's own
    /// listeners react.
    /// </summary>
    public async Task<bool> TypeAsync(string selector, string text, int? tabId)
        => await Script($"(function(){{var e=document.querySelector({JsonSerializer.Serialize(selector)});if(!e)return false;e.focus();e.value={JsonSerializer.Serialize(text)};" +
                        "e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));return true;})()", tabId) == "true";

    public Task<bool> CloseTabAsync(int tabId) => Task.FromResult(Ui(() => Find(tabId) is { } tab && CloseTab(tab)));

    /// <summary>
    /// The window.find arguments are text, caseSensitive false, backwards (the opposite of forward)
    /// and wrapAround true. ok is always true.
    /// </summary>
    public async Task<object> FindAsync(string text, bool forward, int? tabId)
        => new { ok = true, found = await Script($"window.find({JsonSerializer.Serialize(text)},false,{(!forward).ToString().ToLowerInvariant()},true)", tabId) == "true" };

    public Task<object> SetZoomAsync(double factor, int? tabId) => Task.FromResult(Ui(() =>
    {
        var tab = Need(tabId);
        // A factor of 10 becomes 5.0 and 0.1 becomes 0.25; the clamped value is the one reported.
        tab.View.ZoomFactor = Math.Clamp(factor, 0.25, 5.0);
        return (object)new { ok = true, tab = tab.Id, zoom = tab.View.ZoomFactor };
    }));

    // a file under data/{folder}/, named by the time
    private static string DataFile(string folder, string ext)
        => Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.DataDir, folder)).FullName, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.{ext}");

    /// <summary>
    /// A null capture is returned as null to the bridge.
    /// </summary>
    public Task<string> ScreenshotAsync(int? tabId) => UiAsync(async () =>
    {
        var tab = Need(tabId);
        Show(tab); // a collapsed WebView2 does not paint
        var png = await ArchiveService.CaptureViewportAsync(tab.Core);
        if (png == null) return null!;
        var path = DataFile("screens", "png");
        await File.WriteAllBytesAsync(path, png);
        return path;
    });

    public Task<string> SavePdfAsync(int? tabId) => UiAsync(async () =>
    {
        var path = DataFile("pdf", "pdf");
        // The path is chosen first; null is returned when PrintToPdfAsync reports failure.
        return await Need(tabId).Core.PrintToPdfAsync(path) ? path : null!;
    });

    public Task<object> ArchiveAsync(string url, string title, string id) => UiAsync<object>(async () =>
    {
        var norm = BibleStore.Normalize(url);
        // A tab whose normalised URL matches is reused, and its Ready is usually already done.
        // Otherwise a new tab is opened.
        var tab = _tabs.FirstOrDefault(t => BibleStore.Normalize(t.Url) == norm) ?? await NewTab(url);
        Show(tab);
        // The wait is capped at 30 seconds, and the capture runs even if the page has not finished
        // loading.
        await Task.WhenAny(tab.Ready, Task.Delay(TimeSpan.FromSeconds(30)));
        var result = await ArchiveService.CaptureAsync(tab.View, url, title, id);
        BibleStore.SetArchive(id, result.State);
        return new { ok = true, id, sha256 = result.Sha256, bytes = result.Bytes, files = result.Files, archive = result.State };
    });

    public Task<object> SnapAsync(string mode, int? tabId) => UiAsync<object>(async () =>
    {
        var tab = Need(tabId);
        Show(tab);
        var core = tab.Core;
        // Only the exact mode "full" captures the whole page; any other mode captures the
        // viewport.
        var full = mode == "full";
        var png = full ? await ArchiveService.CaptureFullPageAsync(core) : await ArchiveService.CaptureViewportAsync(core);
        if (png == null) return new { ok = false, error = "capture failed" };
        return new { ok = true, snap = SnapshotStore.Save(png, full ? "full" : "viewport") };
    });

    /// <summary>
    /// This takes the first tab whose core is ready. With none ready, the cookie count is 0 and
    /// clearing reports false.
    /// </summary>
    private CoreWebView2? AnyCore() => _tabs.Select(t => t.View.CoreWebView2).FirstOrDefault(c => c != null);

    public Task<int> CookieCountAsync() => UiAsync(async () =>
        AnyCore() is { } core ? (await core.CookieManager.GetCookiesAsync(null)).Count : 0);

    public Task<bool> ClearCookiesAsync() => Task.FromResult(Ui(() =>
    {
        if (AnyCore() is not { } core) return false;
        core.CookieManager.DeleteAllCookies();
        return true;
    }));

    public List<HistoryEntry> HistoryEntries(int limit) => HistoryStore.Entries(limit);

    public List<DownloadEntry> DownloadsList()
    {
        // This copies the list under the lock; the entries in it keep changing through download
        // events.
        lock (_downloads) return _downloads.ToList();
    }

    public Settings CurrentSettings() => SettingsStore.Load();

    public void ApplySettings(Settings s)
    {
        // The settings are saved first, then only the omni button is updated from them.
        SettingsStore.Save(s);
        SetOmni(s.OmniEnabled);
    }

    public string EngineVersion()
    {
        // If the runtime version cannot be read, plain "WebView2" is returned.
        try { return "WebView2 " + CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception ex) { Log.Warn("engine version: " + ex.Message); return "WebView2"; }
    }

    public void SetOmni(bool on) => Dispatcher.Invoke(() =>
    {
        OmniBtn.Foreground = (Brush)FindResource(on ? "Gold" : "Muted");
        OmniBtn.ToolTip = on ? "Omni: FULL" : "Omni: LIGHT";
    });

    /// <summary>
    /// This goes through Dispatcher.Invoke, so callers on other threads, such as the organizer's
    /// callback, can use it.
    /// </summary>
    public void RefreshBookmarks() => Dispatcher.Invoke(() =>
    {
        RenderFavourites();
        RenderChrome();
    });
}
