/*
 * Probes a fixed list of local HTTP endpoints concurrently and combines the results into one JSON
 * status snapshot. Snapshot returns the cached string if it is under 2.5 seconds old; otherwise it
 * runs ProbeAsync for every endpoint, waits for all of them, adds a fixed entry for the browser,
 * serializes the set and stores it under the Gate lock. Each probe reports up or down, a short
 * detail line and the elapsed milliseconds, and Detail reads the response JSON according to the
 * endpoint's Kind.
 */
using System.Net.Http;
using System.Text.Json;

namespace TelviNia;

public sealed class LinkProbeResult
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public bool Up { get; init; }
    public string Detail { get; init; } = "";
    public string Url { get; init; } = "";
    public long Ms { get; init; }

    public LinkProbeResult(string id, string label, bool up, string detail, string url, long ms)
    {
        Id = id;
        Label = label;
        Up = up;
        Detail = detail;
        Url = url;
        Ms = ms;
    }
}

// Concurrent local probes for the chrome status dots. Results are cached briefly
// so the client can poll cheaply without hammering ELDAVAN services.
public static class LinkProbe
{
    /// <summary>
    /// One HttpClient is shared by all probes; its 12-second timeout is an outer bound, while each
    /// endpoint's shorter TimeoutMs is enforced by a cancellation token.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    static readonly object Gate = new();
    /// <summary>
    /// _cached and _cachedAt are read and written only under Gate.
    /// </summary>
    static string? _cached;
    static DateTime _cachedAt = DateTime.MinValue;

    sealed record Endpoint(string Id, string Label, string Url, string Kind, int TimeoutMs);

    // Kind selects how the detail line is derived from a successful response.
    static readonly Endpoint[] Endpoints =
    {
        new("console", "CONSOLE", Omni.ConsoleBase + "/api/health", "console", 3000),
        new("forge", "FORGE", Omni.ForgeBase + "/api/status", "forge", 8000),
        new("manager", "MANAGER", "http://127.0.0.1:8790/", "plain", 2500),
        new("bridge", "BRIDGE", "http://127.0.0.1:8081/health", "plain", 2000),
        new("nvidia", "NVIDIA", "http://127.0.0.1:8082/health", "plain", 2000),
    };

    public static string Snapshot(bool force = false)
    {
        lock (Gate)
        {
            // The lock is released during probing, so concurrent callers that see a stale cache
            // each run their own round, and the last one to finish sets the cache.
            if (!force && _cached != null && (DateTime.UtcNow - _cachedAt).TotalSeconds < 2.5)
                return _cached;
        }

        var items = new Dictionary<string, object>();
        var tasks = Endpoints.Select(e => ProbeAsync(e)).ToArray();
        // WaitAll blocks the calling thread; probe failures do not make it throw, because
        // ProbeAsync turns every exception into a down result.
        Task.WaitAll(tasks);
        foreach (var t in tasks)
        {
            var r = t.Result;
            // Results are keyed by endpoint id, so items serializes as one property per endpoint.
            items[r.Id] = r;
        }

        // The browser itself — always up when this answers.
        items["browser"] = new
        {
            up = true, label = "BROWSER", detail = "2.0.0 · engine WebView2",
            url = "http://127.0.0.1:9337/", ms = 0
        };

        // online counts the probe results that are up, plus one for the browser entry, which is an
        // anonymous object and not a LinkProbeResult; with three of five endpoints up, online is
        // 4.
        var json = JsonSerializer.Serialize(new
        {
            now = BibleStore.NowIso(),
            items,
            online = items.Values.Count(v => v is LinkProbeResult r && r.Up) + 1,
        }, HttpResponse.JsonOpts);

        lock (Gate)
        {
            _cached = json;
            _cachedAt = DateTime.UtcNow;
        }

        return json;
    }

    static async Task<LinkProbeResult> ProbeAsync(Endpoint endpoint)
    {
        var started = DateTime.UtcNow;
        try
        {
            using var cts = new CancellationTokenSource(endpoint.TimeoutMs);
            // GetAsync buffers the whole body by default, so the token's deadline also covers the
            // body, and ms includes that read.
            using var response = await Http.GetAsync(endpoint.Url, cts.Token);
            var body = await response.Content.ReadAsStringAsync();
            var ms = (long)(DateTime.UtcNow - started).TotalMilliseconds;

            // A non-success status is reported as down, with the numeric code as the detail.
            if (!response.IsSuccessStatusCode)
                return new LinkProbeResult(endpoint.Id, endpoint.Label, false, $"HTTP {(int)response.StatusCode}", endpoint.Url, ms);

            return new LinkProbeResult(endpoint.Id, endpoint.Label, true, Detail(endpoint.Kind, body), endpoint.Url, ms);
        }
        catch (Exception ex)
        {
            var ms = (long)(DateTime.UtcNow - started).TotalMilliseconds;
            return new LinkProbeResult(endpoint.Id, endpoint.Label, false,
                ex is TaskCanceledException or OperationCanceledException ? "timeout" : "offline",
                endpoint.Url, ms);
        }
    }

    static string Detail(string kind, string body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // For example, a console body {"build":"b7","brain":"x"} gives "b7 · brain x";
            // selected is appended only when it is a non-empty string.
            if (kind == "console")
            {
                var build = Str(root, "build", "?");
                var brain = Str(root, "brain", "?");
                var selected = Str(root, "selected", "");
                return $"{build} · brain {brain}" + (selected.Length > 0 ? $" · {selected}" : "");
            }
            if (kind == "forge")
            {
                var version = Str(root, "version", "?");
                // console counts as up only when console.up is the JSON literal true.
                var consoleUp = root.TryGetProperty("console", out var c) &&
                                c.TryGetProperty("up", out var cu) && cu.ValueKind == JsonValueKind.True;
                return $"{version} · console {(consoleUp ? "up" : "down")}";
            }
            // For other kinds, a string "status" property is shown; a non-string status falls back
            // to "ok".
            if (root.TryGetProperty("status", out _)) return Str(root, "status", "ok");
            return "ok";
        }
        catch
        {
            // A body that is not valid JSON, or whose root is not an object, still came with a
            // success status, so it is reported as "up".
            return "up";
        }
    }

    static string Str(JsonElement element, string name, string fallback)
    {
        // Missing or non-string properties yield the fallback, so numbers and nulls are never
        // shown.
        return element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? fallback : fallback;
    }
}
