// STAND-IN: one process answering for the ELDAVAN console (9641), Forge with its MCP board (8796),
// Manager (8790), the local LM Studio bridge (8081) and the NVIDIA bridge (8082), on 127.0.0.1.
// It answers exactly the calls TelviNia makes (ChatProxy, Omni, LinkProbe), each computed from the
// request and from its own in-memory state. Its "brain" is no model: a reply restates the last user
// message. It renders no images: a render job only records its request.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

const string Console_ = "*:9641", Forge = "*:8796", Manager = "*:8790", Local = "*:8081", Nvidia = "*:8082";
var started = DateTime.UtcNow;
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:9641", "http://127.0.0.1:8796", "http://127.0.0.1:8790",
                        "http://127.0.0.1:8081", "http://127.0.0.1:8082");
var app = builder.Build();

// the skill vault and the board, in memory; seeded so that a fresh start has something to show
var skills = new ConcurrentDictionary<string, string>
{
    ["web-archive"] = "# web-archive\n\nKeep a page as HTML, text, Markdown and a screenshot.\n",
    ["bible-filing"] = "# bible-filing\n\nFile a link under one of the ten Bible folders.\n",
};
var board = new List<Card>
{
    new("telvinia", "t1", "Wire the status dots"), new("telvinia", "t2", "Archive the reading list"),
    new("telvinia", "t3", "Choose the Omni model") { Human = true },
};
var jobs = new ConcurrentDictionary<string, JsonObject>();
string modelsDir = Environment.GetEnvironmentVariable("ELDAVAN_MODELS") ?? Path.Combine(AppContext.BaseDirectory, "models");
string[] Models() => Directory.Exists(modelsDir)
    ? Directory.GetFiles(modelsDir).Where(f => f.EndsWith(".gguf") || f.EndsWith(".onnx")).Select(f => Path.GetFileName(f)).ToArray()
    : Array.Empty<string>();
string Uptime() => $"{(int)(DateTime.UtcNow - started).TotalSeconds}s";

// a reply drawn from the conversation: the last user turn, restated
static string ReplyTo(JsonNode? messages, string brain)
{
    var turns = messages?.AsArray() ?? new JsonArray();
    var last = turns.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.ToString() ?? "";
    var words = last.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
    return $"[{brain}] You said: \"{last}\" ({words} words, {turns.Count} turns so far).";
}
static async Task<JsonNode> Body(HttpRequest req) => await JsonNode.ParseAsync(req.Body) ?? new JsonObject();

// ── console ─────────────────────────────────────────────────────────
app.MapGet("/api/health", () => new { build = "stand-in", brain = "echo", selected = Models().FirstOrDefault() ?? "echo", uptime = Uptime() }).RequireHost(Console_);
app.MapGet("/api/models", () => new { dir = modelsDir, models = Models() }).RequireHost(Console_);
app.MapGet("/api/skills", () => new { skills = skills.Keys.Order() }).RequireHost(Console_);
app.MapPost("/api/chat", async (HttpRequest req, HttpResponse resp) =>
{
    var body = await Body(req);
    var reply = ReplyTo(body["messages"], "console");
    var sse = new StringBuilder();
    void Frame(object f) => sse.Append("data: ").Append(JsonSerializer.Serialize(f)).Append("\n\n");
    Frame(new { type = "brain", model = "echo" });
    foreach (var word in reply.Split(' ')) Frame(new { type = "token", delta = word + " " });
    Frame(new { type = "done", receipt = "rcpt_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reply)))[..12].ToLowerInvariant() });
    resp.ContentType = "text/event-stream";
    await resp.WriteAsync(sse.ToString());
}).RequireHost(Console_);

// ── the two model bridges ───────────────────────────────────────────
foreach (var (host, name) in new[] { (Local, "local"), (Nvidia, "nvidia") })
{
    app.MapGet("/health", () => new { status = $"{name} stand-in up {Uptime()}" }).RequireHost(host);
    app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
    {
        var body = await Body(req);
        return Results.Json(new
        {
            model = $"{body["model"]}@{name}",
            choices = new[] { new { index = 0, message = new { role = "assistant", content = ReplyTo(body["messages"], name) } } },
        });
    }).RequireHost(host);
}

// ── Manager ─────────────────────────────────────────────────────────
app.MapGet("/", () => new { status = $"manager stand-in up {Uptime()}" }).RequireHost(Manager);

// ── Forge ───────────────────────────────────────────────────────────
app.MapGet("/api/status", () =>
{
    bool consoleUp;
    try { using var tcp = new TcpClient(); consoleUp = tcp.ConnectAsync("127.0.0.1", 9641).Wait(600); } catch { consoleUp = false; }
    return new { version = "stand-in", console = new { up = consoleUp }, projects = board.Select(c => c.Project).Distinct().Count(), jobs = jobs.Count };
}).RequireHost(Forge);
app.MapGet("/api/projects", () => board.GroupBy(c => c.Project).Select(g => new { name = g.Key, cards = g.Count(), done = g.Count(c => c.Status == "done") })).RequireHost(Forge);
app.MapGet("/api/video/engines", () => new[] { "ffmpeg", "melt" }.Select(e => new
{
    name = e,
    runnable = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, e))),
})).RequireHost(Forge);
app.MapGet("/api/video/library", () => new { videos = Array.Empty<object>() }).RequireHost(Forge);
app.MapPost("/api/image/render", async (HttpRequest req) =>
{
    var body = (JsonObject)await Body(req);
    if (string.IsNullOrWhiteSpace(body["prompt"]?.ToString())) return Results.Json(new { error = "prompt required" }, statusCode: 400);
    var id = "job_" + Guid.NewGuid().ToString("N")[..8];
    jobs[id] = new JsonObject { ["id"] = id, ["status"] = "queued", ["request"] = body.DeepClone(), ["at"] = DateTime.UtcNow.ToString("o") };
    return Results.Json(jobs[id]);
}).RequireHost(Forge);
app.MapGet("/api/image/jobs/{id}", (string id) => jobs.TryGetValue(id, out var j) ? Results.Json(j) : Results.Json(new { error = "no such job: " + id }, statusCode: 404)).RequireHost(Forge);
app.MapGet("/api/vault", () => new { skills = skills.Select(s => new { id = s.Key, bytes = s.Value.Length, balanced = s.Value.Contains("\n\n") }) }).RequireHost(Forge);
app.MapGet("/api/vault/{id}", (string id) => skills.TryGetValue(id, out var md) ? Results.Text(md, "text/markdown") : Results.Json(new { error = "no such skill: " + id }, statusCode: 404)).RequireHost(Forge);

// the MCP board: JSON-RPC tools/call, answered in MCP's { content: [{ type, text }], isError } wrapping
app.MapPost("/mcp", async (HttpRequest req) =>
{
    var call = await Body(req);
    var a = call["params"]?["arguments"] as JsonObject ?? new JsonObject();
    string Arg(string k) => a[k]?.ToString() ?? "";
    object Result(object payload, bool error = false) => new
    {
        jsonrpc = "2.0", id = call["id"]?.GetValue<int>(),
        result = new { content = new[] { new { type = "text", text = payload as string ?? JsonSerializer.Serialize(payload, JsonSerializerOptions.Web) } }, isError = error },
    };
    // A real MCP server also answers initialize and tools/list; this stub answers only tools/call
    // and gives JSON-RPC error -32601 for every other method, initialize included.
    if ((string?)call["method"] != "tools/call") return Results.Json(new { jsonrpc = "2.0", id = call["id"]?.GetValue<int>(), error = new { code = -32601, message = "method not found" } });

    lock (board)
    {
        var cards = board.Where(c => Arg("project") == "" || c.Project == Arg("project")).ToList();
        var tool = (string?)call["params"]?["name"];
        if (tool == "board_list") return Results.Json(Result(cards));
        if (tool == "board_next")
        {
            var next = cards.FirstOrDefault(c => !c.Human && c.Status == "todo" && c.ClaimedBy == null);
            return Results.Json(Result(next ?? (object)"no card is free"));
        }
        var card = cards.FirstOrDefault(c => c.Id == Arg("task_id"));
        if (card == null) return Results.Json(Result($"no card {Arg("task_id")} in {Arg("project")}", true));
        switch (tool)
        {
            case "board_claim":
                if (card.Human) return Results.Json(Result($"{card.Id} is kept for the steward", true));
                if (card.ClaimedBy != null) return Results.Json(Result($"{card.Id} is taken by {card.ClaimedBy}", true));
                card.ClaimedBy = Arg("agent"); card.Status = "doing"; break;
            case "board_move":
                if (Arg("status") == "") return Results.Json(Result("status required", true));
                card.Status = Arg("status"); break;
            case "board_comment":
                if (Arg("text") == "") return Results.Json(Result("text required", true));
                card.Notes.Add(Arg("text")); break;
            case "board_human":
                card.Human = a["human"]?.GetValue<bool>() ?? true; break;
            default:
                return Results.Json(Result("unknown tool: " + tool, true));
        }
        return Results.Json(Result(card));
    }
}).RequireHost(Forge);

app.Run();

sealed record Card(string Project, string Id, string Title)
{
    public string Status { get; set; } = "todo";
    public bool Human { get; set; }
    public string? ClaimedBy { get; set; }
    public List<string> Notes { get; } = new();
}
