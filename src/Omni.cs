using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TelviNia;

/// <summary>
/// Omni: the named capabilities ("limbs") the browser can run against its local backends.
/// </summary>
public static class Omni
{
    /// <summary>Forge — the studio backend.</summary>
    public const string ForgeBase = "http://127.0.0.1:8796";
    /// <summary>Console — the agent backend.</summary>
    public const string ConsoleBase = "http://127.0.0.1:9641";

    /// <summary>
    /// One client serves every limb, so the 120 s timeout covers console.chat too. Get and Post
    /// block their thread for up to that long.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>
    /// The capabilities, named the way Omni speaks about them.
    /// </summary>
    public static readonly (string Name, string System, string Purpose)[] Limbs =
    {
        ("forge.status",        "FORGE",   "engine, project count and job state"),
        ("forge.projects",      "FORGE",   "the studio project board"),
        ("forge.video.engines", "FORGE",   "video engines and whether each can run"),
        ("forge.video.library", "FORGE",   "every rendered video, newest first"),
        ("forge.image.render",  "FORGE",   "start an image render (prompt required)"),
        ("forge.image.job",     "FORGE",   "poll one image render job"),
        ("console.status",      "CONSOLE", "console health and uptime"),
        ("console.models",      "CONSOLE", "installed local models"),
        ("console.skills",      "CONSOLE", "skills enabled in the console"),
        ("console.chat",        "CONSOLE", "ask the console brain directly"),
        ("board.list",          "BOARD",   "every card on a project board"),
        ("board.next",          "BOARD",   "the next card an agent may take (human cards are skipped)"),
        ("board.claim",         "BOARD",   "take a card: project + id, records who took it"),
        ("board.move",          "BOARD",   "move a card: project + id + status"),
        ("board.note",          "BOARD",   "append a note to a card's evidence"),
        ("board.human",         "BOARD",   "reserve a card for the steward, or release it"),
        ("vault.list",          "VAULT",   "the skill vault: what exists, what is balanced"),
        ("vault.read",          "VAULT",   "one skill's SKILL.md, verbatim, by id"),
    };

    public static IEnumerable<string> Names => Limbs.Select(l => l.Name);

    /// <summary>The self-knowledge Omni injects — ground truth, not a hope.</summary>
    public static object State()
    {
        // The two probes run one after the other, so State can block for about 1.2 s before the
        // model scan even starts.
        var s = SettingsStore.Load();
        var (forgeUp, forgeMs)       = Probe(ForgeBase + "/api/status");
        var (consoleUp, consoleMs)   = Probe(ConsoleBase + "/api/health");
        return new {
            online  = true,                      // the browser answers, whatever else is down
            brain   = s.OmniEnabled,
            model   = s.OmniModel,
            models_dir = Paths.ModelsDir,
            models   = InstalledModels(),
            limbs   = Limbs.Select(l => new { name = l.Name, system = l.System, purpose = l.Purpose }),
            forge   = new { url = ForgeBase,   up = forgeUp,   ms = forgeMs },
            console = new { url = ConsoleBase, up = consoleUp, ms = consoleMs },
            browser = "http://127.0.0.1:9337",
            root    = Paths.Root,
        };
    }

    /// <summary>
    /// Every model file set the user has: the models folder itself and each of its direct
    /// subfolders, counting the *.gguf and *.onnx files at their top level. Largest first.
    /// </summary>
    public static List<object> InstalledModels()
    {
        var found = new List<(string Name, int Files, long Bytes, string Path)>();
        try
        {
            var root = Paths.ModelsDir;
            if (!Directory.Exists(root)) return new List<object>();

            // The root is scanned first, then each direct subfolder. Deeper folders are never
            // looked at.
            var dirs = new List<string> { root };
            dirs.AddRange(Directory.GetDirectories(root));

            foreach (var dir in dirs)
            {
                var models = Directory.GetFiles(dir, "*.gguf", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.GetFiles(dir, "*.onnx", SearchOption.TopDirectoryOnly))
                    .ToArray();
                if (models.Length == 0) continue;
                // A set's size is the sum of its .gguf and .onnx files only.
                var bytes = models.Sum(file => new FileInfo(file).Length);
                // the root's own files are named after the root folder
                var name = string.Equals(dir, root, StringComparison.OrdinalIgnoreCase)
                    ? new DirectoryInfo(dir).Name
                    : Path.GetFileName(dir);
                found.Add((name, models.Length, bytes, dir));
            }
        }
        catch (Exception e) { Log.Warn("omni models: " + e.Message); }

        // An exception mid-scan is logged, and the sets found before it are still returned.
        return found.OrderByDescending(entry => entry.Bytes)
            .Select(entry => (object)new {
                name = entry.Name, files = entry.Files, bytes = entry.Bytes, path = entry.Path,
            })
            .ToList();
    }

    /// <summary>TCP-probe a service with a short budget. This blocks its caller,
    /// so never call it on a thread that must stay responsive.</summary>
    private static (bool up, long ms) Probe(string url)
    {
        var stopwatch = Stopwatch.StartNew();
        try {
            var u = new Uri(url);
            using var tcp = new TcpClient();
            // Wait(600) returns false on a timeout. A refused connection faults the task, so Wait
            // throws and the catch reports down. The elapsed ms is returned either way.
            var ok = tcp.ConnectAsync(u.Host, u.Port).Wait(600);
            return (ok && tcp.Connected, stopwatch.ElapsedMilliseconds);
        } catch { return (false, stopwatch.ElapsedMilliseconds); }
    }

    /// <summary>Execute one limb. Unknown names come back as an error body, not a throw.</summary>
    public static LimbResult Call(string name, JsonElement args)
    {
        try
        {
            // Any exception here, such as a timeout or an unreachable backend, becomes a 500
            // LimbResult carrying the exception message as a JSON string.
            return name switch {
                "forge.status"         => Get(ForgeBase + "/api/status"),
                "forge.projects"       => Get(ForgeBase + "/api/projects"),
                "forge.video.engines"  => Get(ForgeBase + "/api/video/engines"),
                "forge.video.library"  => Get(ForgeBase + "/api/video/library"),
                "forge.image.render"   => Post(ForgeBase + "/api/image/render",
                                               Payload(args, ("prompt","prompt"), ("preset","preset"),
                                                             ("engine","engine"), ("width","width"),
                                                             ("height","height"), ("steps","steps"),
                                                             ("negative","negative"))),
                "forge.image.job"      => Get(ForgeBase + "/api/image/jobs/" + Uri.EscapeDataString(Str(args, "id"))),
                "console.status"       => Get(ConsoleBase + "/api/health"),
                "console.models"       => Get(ConsoleBase + "/api/models"),
                "console.skills"       => Get(ConsoleBase + "/api/skills"),
                "console.chat"         => Post(ConsoleBase + "/api/chat", ChatPayload(args)),
                "board.list"           => Mcp("board_list",    args),
                "board.next"           => Mcp("board_next",    args),
                "board.claim"          => Mcp("board_claim",   args),
                "board.move"           => Mcp("board_move",    args),
                "board.note"           => Mcp("board_comment", args),
                "board.human"          => Mcp("board_human",   args),
                "vault.list"           => Get(ForgeBase + "/api/vault"),
                "vault.read"           => Get(ForgeBase + "/api/vault/" + Uri.EscapeDataString(Str(args, "id"))),
                _ => new LimbResult(false, "{\"error\":" + JsonSerializer.Serialize("unknown limb: " + name) + "}", 404),
            };
        } catch (Exception e) {
            return new LimbResult(false, "{\"error\":" + JsonSerializer.Serialize(e.Message) + "}", 500);
        }
    }

    // ---- MCP: the board moves through MCP, not through a second implementation ----

    /// <summary>
    /// Only the fields the caller actually filled in are forwarded to the board tool.
    /// </summary>
    private static Dictionary<string, object?> BuildMcpArgs(string tool, JsonElement args)
    {
        var map = new Dictionary<string, object?>();
        // Only these five keys are forwarded. Anything else the caller sends, e.g. "stray", is
        // dropped.
        foreach (var key in new[] { "project", "task_id", "status", "text", "title" })
        {
            var value = Str(args, key);
            // Empty or non-scalar values count as absent and are not sent.
            if (value.Length > 0) map[key] = value;
        }
        var human = Str(args, "human");       // "true"/"false" arrives as a string from a browser
        // A JSON true or false works too, because Str turns them into "true"/"false". Any other
        // spelling, like "TRUE", is ignored.
        if (human == "true" || human == "false") map["human"] = human == "true";

        // The board records who took a card, and an anonymous take is no take.
        if (tool == "board_claim") map.TryAdd("agent", "omni");
        // Without an explicit flag, board_human reserves the card for the steward.
        if (tool == "board_human") map.TryAdd("human", true);
        // "agent" is never among the forwarded keys, so claims always carry "omni". For
        // board_human, an explicit human flag set above wins over the TryAdd default.
        return map;
    }

    /// <summary>
    /// MCP tools/call wraps the result as { content:[{type,text}], isError }. This frees
    /// the caller from re-parsing the wrapper.
    /// </summary>
    private static LimbResult UnwrapMcpResult(LimbResult result)
    {
        try
        {
            using var doc = JsonDocument.Parse(result.Body);
            if (!doc.RootElement.TryGetProperty("result", out var body)) return result;   // JSON-RPC error
            if (!body.TryGetProperty("content", out var content) || content.GetArrayLength() == 0)
                return result;
            // Only the first content item's text is returned. If it has no "text", the catch hands
            // back the raw wrapper.
            var text = content[0].GetProperty("text").GetString() ?? "";
            // Only a literal true for isError counts as a refusal.
            var refused = body.TryGetProperty("isError", out var flag) && flag.ValueKind == JsonValueKind.True;
            // A refusal becomes 400 with the tool's own text, e.g. "no card gone".
            return new LimbResult(!refused, text, refused ? 400 : 200);
        }
        catch (Exception e) { Log.Warn("omni mcp: " + e.Message); return result; }
    }

    // ---- argument plumbing: tolerant, an absent field is never an error ----

    private static LimbResult Mcp(string tool, JsonElement args)
    {
        // @params is the identifier params, so it serializes as "params". The id is fixed because
        // each call is its own POST.
        var call = new
        {
            jsonrpc = "2.0", id = 1, method = "tools/call",
            @params = new { name = tool, arguments = BuildMcpArgs(tool, args) },
        };
        // Board limbs go to Forge's /mcp endpoint, so the board needs Forge up.
        var result = Post(ForgeBase + "/mcp", call);
        // A non-2xx answer passes through unchanged. Only a successful answer is unwrapped.
        return result.Ok ? UnwrapMcpResult(result) : result;
    }

    private static string Str(JsonElement args, string key)
    {
        // Non-object args (e.g. null or an array) behave like an empty object, so every field
        // reads "".
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(key, out var v))
            return "";
        // Numbers keep their raw JSON text, so 1e3 stays "1e3". Null, arrays and objects read as
        // "".
        return v.ValueKind switch {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            JsonValueKind.True   => "true",
            JsonValueKind.False  => "false",
            _ => "",
        };
    }

    /// <summary>Only send what the caller actually gave; numbers stay numbers.</summary>
    private static Dictionary<string, object?> Payload(JsonElement args, params (string from, string to)[] keys)
    {
        var map = new Dictionary<string, object?>();
        foreach (var (from, to) in keys)
        {
            var v = Str(args, from);
            if (v.Length == 0) continue;
            // "512" and 512 both go out as the number 512. "1.5" and "512px" stay strings. A
            // prompt of "42" would also be sent as a number.
            map[to] = long.TryParse(v, out var n) ? n : v;
        }
        return map;
    }

    private static Dictionary<string, object?> ChatPayload(JsonElement args)
    {
        var map = new Dictionary<string, object?>();
        // messages array wins; otherwise prompt becomes one user turn.
        var messages = new List<object?>();
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("messages", out var arr)
            && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in arr.EnumerateArray())
            {
                // Turns with empty content are skipped, and a missing role becomes "user".
                var content = Str(m, "content");
                if (content.Length == 0) continue;
                var role = Str(m, "role");
                messages.Add(new { role = role.Length == 0 ? "user" : role, content });
            }
        }
        // "prompt" is used only when no usable turn came in, and "message" only when prompt is
        // empty too.
        if (messages.Count == 0)
        {
            var prompt = Str(args, "prompt");
            if (prompt.Length == 0) prompt = Str(args, "message");
            if (prompt.Length > 0) messages.Add(new { role = "user", content = prompt });
        }
        // "messages" is always sent, as an empty array if nothing was given.
        map["messages"] = messages;
        return map;
    }

    // ---- the limb reports outcome, not liveness: a failed status is not ok ----

    private static LimbResult Get(string url)
    {
        using var r = Http.GetAsync(url).GetAwaiter().GetResult();
        var body = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Ok is true only for a 2xx status. The body is returned whatever the status.
        return new LimbResult(r.IsSuccessStatusCode, body, (int)r.StatusCode);
    }

    private static LimbResult Post(string url, object payload)
    {
        // Default serializer options keep keys as written, so MCP names like task_id reach the
        // backend unchanged.
        using var c = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var r = Http.PostAsync(url, c).GetAwaiter().GetResult();
        var body = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return new LimbResult(r.IsSuccessStatusCode, body, (int)r.StatusCode);
    }

    /// <summary>A call's answer: did it succeed, what came back, and the HTTP status.</summary>
    public sealed record LimbResult(bool Ok, string Body, int Status);
}
