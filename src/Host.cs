/*
 * Declares the browser operations the application calls: opening pages and managing tabs, reading
 * or changing page content, finding text, archiving, cookies, zoom, PDF export, history,
 * downloads, settings and the omni toggle. Most page methods take a nullable tab id, while
 * CloseTabAsync always needs an explicit one.
 */
namespace TelviNia;

/// <summary>The browser operations the application delegates to.</summary>
public interface IBrowserHost
{
    Task<string> OpenAsync(string url, bool newTab);
    List<TabInfo> Tabs();
    Task<string> GetTextAsync(int? tabId);
    Task<object> SnapshotAsync(int? tabId);
    Task<string> HtmlAsync(int? tabId);
    Task<string> EvalAsync(string js, int? tabId);
    Task<string> ScreenshotAsync(int? tabId);
    Task<bool> ClickAsync(string selector, int? tabId);
    Task<bool> TypeAsync(string selector, string text, int? tabId);
    Task<bool> CloseTabAsync(int tabId);
    Task<object> ArchiveAsync(string url, string title, string id);
    Task<object> FindAsync(string text, bool forward, int? tabId);
    Task<object> SnapAsync(string mode, int? tabId);
    void RefreshBookmarks();

    Task<int> CookieCountAsync();
    Task<bool> ClearCookiesAsync();
    Task<object> SetZoomAsync(double factor, int? tabId);
    Task<string> SavePdfAsync(int? tabId);
    List<HistoryEntry> HistoryEntries(int limit);

    List<DownloadEntry> DownloadsList();
    Settings CurrentSettings();
    void ApplySettings(Settings s);
    string EngineVersion();
    void SetOmni(bool on);
}
