/*
 * Saves a snapshot of the page shown in a WebView2 control into a folder named by id under
 * Paths.ArchiveDir. The snapshot holds the rendered HTML and body text read by script, a markdown
 * copy, an optional full-page PNG with a thumbnail, and a meta.json sidecar. Screenshots go
 * through DevTools Protocol calls whose JSON replies are parsed here. Failures in the screenshot
 * and thumbnail steps are logged and skipped, so archiving completes without the image. The
 * SHA-256 and byte count cover only the UTF-8 bytes of the HTML. The returned Result carries an
 * ArchiveState whose paths are relative, in the form archive/{id}/....
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TelviNia;

public static class ArchiveService
{
    public sealed class Result
    {
        public ArchiveState State { get; init; } = null!;
        public string Sha256 { get; init; } = null!;
        public List<string> Files { get; init; } = null!;
        public long Bytes { get; init; }
    }

    // capture the live page: rendered html of the document, rendered text, markdown copy,
    // full-page png screenshot, and a metadata sidecar with content hash
    public static async Task<Result> CaptureAsync(WebView2 view, string url, string title, string id)
    {
        // This throws when the control's core has not been initialized yet.
        var core = view.CoreWebView2 ?? throw new InvalidOperationException("webview not ready");

        var html = DecodeJsString(await core.ExecuteScriptAsync("document.documentElement.outerHTML"));
        var text = DecodeJsString(await core.ExecuteScriptAsync("document.body ? document.body.innerText : ''"));
        // The screenshot is null when the capture failed. Every later image step checks for that.
        var png = await CaptureFullPageAsync(core);

        var dir = Path.Combine(Paths.ArchiveDir, id);
        // CreateDirectory does nothing if the folder already exists, so archiving the same id
        // again overwrites its files.
        Directory.CreateDirectory(dir);
        var htmlPath = Path.Combine(dir, "page.html");
        var txtPath = Path.Combine(dir, "page.txt");
        var mdPath = Path.Combine(dir, "page.md");
        var shotPath = Path.Combine(dir, "shot.png");
        var metaPath = Path.Combine(dir, "meta.json");

        var htmlBytes = Encoding.UTF8.GetBytes(html);
        File.WriteAllBytes(htmlPath, htmlBytes);
        // UTF8Encoding(false) writes the text without a byte-order mark, as the other text files
        // here are written.
        await File.WriteAllTextAsync(txtPath, text ?? "", new UTF8Encoding(false));
        // The markdown holds the title as a heading, a source line with a UTC timestamp, then the
        // rendered text.
        await File.WriteAllTextAsync(mdPath,
            $"# {title}\n\n> archived from {url} on {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z\n" +
            $"> raw source: page.html · text: page.txt\n\n{text}\n",
            new UTF8Encoding(false));

        if (png is { Length: > 0 })
        {
            File.WriteAllBytes(shotPath, png);
            // The thumbnail is decoded 520 pixels wide.
            TryWriteThumb(shotPath, Path.Combine(dir, "thumb.png"), 520);
        }

        // This yields 64 lowercase hex characters.
        var sha = Convert.ToHexString(SHA256.HashData(htmlBytes)).ToLowerInvariant();
        // The sidecar's file list names thumb.png and omits meta.json. The list in Result below
        // does the reverse.
        var meta = new
        {
            id, url, title, sha256 = sha, bytes = htmlBytes.Length,
            archived = BibleStore.NowIso(), files = png is { Length: > 0 }
                ? new[] { "page.html", "page.txt", "page.md", "shot.png", "thumb.png" }
                : new[] { "page.html", "page.txt", "page.md" },
            layout = "WebView2"
        };
        await File.WriteAllTextAsync(metaPath, JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));

        // At is read again, so it can differ slightly from the sidecar's archived time.
        var state = new ArchiveState
        {
            At = BibleStore.NowIso(),
            Html = $"archive/{id}/page.html",
            Md = $"archive/{id}/page.md",
            Shot = png is { Length: > 0 } ? $"archive/{id}/shot.png" : null,
            Bytes = htmlBytes.Length
        };
        return new Result
        {
            State = state,
            Sha256 = sha,
            Bytes = htmlBytes.Length,
            Files = png is { Length: > 0 }
                ? new List<string> { "page.html", "page.txt", "page.md", "shot.png", "meta.json" }
                : new List<string> { "page.html", "page.txt", "page.md", "meta.json" }
        };
    }

    // generate a downscaled thumbnail from a saved png
    private static void TryWriteThumb(string sourcePng, string destPng, int width)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(sourcePng);
            // Only the width is set, so the decoder keeps the aspect ratio: 1280x6000 becomes
            // 520x2437.
            bitmap.DecodePixelWidth = width;
            // OnLoad reads the whole image during EndInit, so the source file is not held open
            // afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(destPng);
            encoder.Save(stream);
            bitmap.Freeze();
        }
        catch (Exception ex) { Log.Warn("thumb failed: " + ex.Message); }
    }

    // full-page capture via DevTools protocol; null on failure
    public static async Task<byte[]?> CaptureFullPageAsync(CoreWebView2 core)
    {
        try
        {
            // These defaults are used when the layout metrics have no cssContentSize.
            double w = 1280, h = 800;
            var metrics = await core.CallDevToolsProtocolMethodAsync("Page.getLayoutMetrics", "{}");
            using (var doc = JsonDocument.Parse(metrics))
            {
                if (doc.RootElement.TryGetProperty("cssContentSize", out var size))
                {
                    w = size.GetProperty("width").GetDouble();
                    h = size.GetProperty("height").GetDouble();
                }
            }
            // Clamping bounds the image size. A 1280x30000 page is captured as 1280x12000, and a
            // 150-wide page is widened to 200.
            w = Math.Clamp(w, 200, 4000);
            h = Math.Clamp(h, 200, 12000);

            var param = JsonSerializer.Serialize(new
            {
                format = "png",
                captureBeyondViewport = true,
                clip = new { x = 0, y = 0, width = w, height = h, scale = 1 }
            });
            var result = await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", param);
            // Bad base64 throws inside this try, so it also ends in the catch and returns null.
            return ExtractBase64(result);
        }
        catch (Exception ex)
        {
            Log.Warn("screenshot failed: " + ex.Message);
            return null;
        }
    }

    // viewport-only capture
    public static async Task<byte[]?> CaptureViewportAsync(CoreWebView2 core)
    {
        try
        {
            // No clip is given, so only the currently visible viewport is captured.
            var result = await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", "{\"format\":\"png\"}");
            return ExtractBase64(result);
        }
        catch (Exception ex)
        {
            Log.Warn("viewport shot failed: " + ex.Message);
            return null;
        }
    }

    private static byte[]? ExtractBase64(string cdpJson)
    {
        using var doc = JsonDocument.Parse(cdpJson);
        // A missing or empty data field gives null, which callers treat the same as a failed
        // capture.
        if (!doc.RootElement.TryGetProperty("data", out var data)) return null;
        var base64 = data.GetString();
        if (string.IsNullOrEmpty(base64)) return null;
        return Convert.FromBase64String(base64);
    }

    // ExecuteScript returns a JSON-encoded string ("\"...\"") — decode it
    private static string DecodeJsString(string? json)
    {
        if (string.IsNullOrEmpty(json)) return "";
        // "\"<p>\"" decodes to <p>, and a JSON null becomes "". Input that is not a JSON string
        // fails to deserialize and comes back as raw text.
        try { return JsonSerializer.Deserialize<string>(json) ?? ""; }
        catch { return json; }
    }
}
