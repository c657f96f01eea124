/*
 * Starts the WPF application. It installs handlers that log unhandled exceptions, reads the
 * command-line arguments for an --omni flag and a startup URL, and tries to pass that request to
 * an instance that is already running before it opens a window of its own. Both forwarding paths
 * first probe a local health endpoint and then send an authenticated POST with the token from
 * Paths.Token(). If the running instance accepts, this process shuts down. Otherwise a new
 * MainWindow gets the URL and the flag. The URL is forwarded before omni is tried, so a launch
 * with both that forwards its URL never asks for omni.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace TelviNia;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error("dispatcher: " + args.Exception);
            // Marking the exception handled keeps the UI thread alive instead of ending the
            // process.
            args.Handled = true;
        };
        // Only the exception message is logged here, without the stack trace that the dispatcher
        // handler keeps.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Error("domain: " + (args.ExceptionObject as Exception)?.Message);

        var omni = EnumerableContains(e.Args ?? Array.Empty<string>(), "--omni");
        var startUrl = StartupUrl(e.Args);

        // single-instance-ish behavior: if ELDAVAN is already running, forward this startup
        // navigation to that instance (it spawns a new window) and leave this process
        if (startUrl is not null && ForwardToRunning(startUrl))
        {
            // The return skips creating a window and skips base.OnStartup, so this process only
            // exits.
            Shutdown();
            return;
        }
        if (omni && OpenOmniInRunning())
        {
            Shutdown();
            return;
        }

        // Reached when there was nothing to forward or no running instance accepted it.
        var window = new MainWindow(startUrl, omni);
        MainWindow = window;
        window.Show();
        base.OnStartup(e);
    }

    // the first URL/file among the command-line args, if the user asked for one
    private static string? StartupUrl(string[]? args)
    {
        foreach (var raw in args ?? Array.Empty<string>())
        {
            // Surrounding whitespace is trimmed before quotes, so an argument like  "C:\a b.html"
            // ends up as C:\a b.html.
            var a = (raw ?? "").Trim().Trim('"');
            if (a.Length == 0 || a.StartsWith("--")) continue;
            // An argument in the app's own scheme ends the scan with null, even if a later
            // argument would have matched.
            if (a.StartsWith("eldavan://", StringComparison.OrdinalIgnoreCase)) return null; // protocol-only launches carry no startup url
            if (a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                a.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                a.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return a;
            if (File.Exists(a) || Path.IsPathRooted(a))
            {
                try { return new Uri(Path.GetFullPath(a)).AbsoluteUri; } catch { /* keep trying */ }
            }
            if (a.Contains('.') && !a.Contains(' ')) return "https://" + a.TrimStart('/'); // bare host
        }
        return null;
    }

    private static bool BridgeIsUp()
    {
        try
        {
            // The short timeout keeps startup delayed only briefly when nothing is listening. A
            // timeout or a refused connection lands in the catch and yields false.
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(700) };
            using var response = http.GetAsync("http://127.0.0.1:9337/api/health").GetAwaiter().GetResult();
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private static bool OpenOmniInRunning()
    {
        if (!BridgeIsUp()) return false;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "http://127.0.0.1:9337/api/omni/open");
            request.Headers.TryAddWithoutValidation("X-ELDAVAN-Token", Paths.Token());
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var response = http.Send(request);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Log.Warn("omni forward failed: " + ex.Message);
            return false;
        }
    }

    private static bool ForwardToRunning(string url)
    {
        if (!BridgeIsUp()) return false;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "http://127.0.0.1:9337/api/agent/open");
            request.Headers.TryAddWithoutValidation("X-ELDAVAN-Token", Paths.Token());
            // The body is {"url": ..., "newWindow": true}, because anonymous-type property names
            // serialize as written.
            request.Content = new StringContent(JsonSerializer.Serialize(new { url, newWindow = true }), Encoding.UTF8, "application/json");
            using var response = http.Send(request);
            Log.Info($"forwarded to running instance: {url} -> {(int)response.StatusCode}");
            // A non-success status returns false, so this process goes on to open its own window.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Log.Warn("forward failed: " + ex.Message);
            return false;
        }
    }

    private static bool EnumerableContains(IEnumerable<string> args, string value)
    {
        foreach (var arg in args)
        {
            // Matching ignores case and surrounding whitespace, and a null argument is compared as
            // empty.
            if (string.Equals((arg ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
