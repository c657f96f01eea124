using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TelviNia;

/// <summary>
/// The ELDAVAN agent, talking to the model ladder.
///
/// Order: the local console first, NVIDIA next, then local LM Studio.
///
/// All three are on localhost, so the browser never holds a key.
/// </summary>
public static class ChatProxy
{
    private const string ConsoleUrl = Omni.ConsoleBase + "/api/chat";
    private const string NvidiaUrl = "http://127.0.0.1:8082/v1/chat/completions";
    private const string LocalUrl = "http://127.0.0.1:8081/v1/chat/completions";

    /// <summary>
    /// One client serves every rung. Its 150 s timeout is the only limit on the nvidia and local
    /// rungs, which set no budget of their own.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(150) };

    /// <summary>How long the console is given before the browser stops waiting.</summary>
    private static readonly TimeSpan ConsoleBudget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a failed console is skipped after it fails, so every question does not
    /// pay a wait for a brain that is already known to be down. Auto only —
    /// a brain chosen by hand is always tried.
    /// </summary>
    private static readonly TimeSpan ConsoleCooldown = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The cooldown state is static, so it is shared by every Ask in the process.
    /// </summary>
    private static DateTime _consoleCoolUntil = DateTime.MinValue;
    private static string _consoleLastError = "";

    private static bool ConsoleCooling => DateTime.UtcNow < _consoleCoolUntil;

    /// <summary>Phrasings that mark a reply text as a provider failure rather than an answer.</summary>
    private static readonly string[] FailureMarkers =
    {
        "rejected your API key",
        "Invalid API Key",
        "HTTP 401",
        "was not processed"
    };

    /// <summary>What the agent is told it is, and where its facts are.</summary>
    public static string Describe()
    {
        try
        {
            var doc = BibleStore.Load();
            var live = doc.Records.Where(r => r.Status == "active").ToList();
            var archived = live.Count(r => r.IsArchived);
            var byFolder = string.Join(", ",
                BibleStore.CanonFolders.Select(f => $"{f.Name}={live.Count(r => r.Folder == f.Name)}"));
            return $"ELDAVAN CONTEXT (live from this machine, {DateTime.Now:yyyy-MM-dd HH:mm}):\n" +
                   $"- The Bookmark Bible is Sam Carter's LOCAL LINK ARCHIVE, not a " +
                   $"religious text: {live.Count} records across 10 folders, {archived} archived. " +
                   $"Folders: {byFolder}.\n" +
                   $"- It stores title, url, folder, tags, note, and an archive (raw HTML, " +
                   $"text, Markdown, PNG, SHA-256).\n" +
                   $"- Ports: console 9641 (local LLM runtime + 103 tools), Forge 8796 " +
                   $"(game studio), Manager 8790 (publish dashboard), browser bridge 9337 " +
                   $"(this chat), CDP 9333.\n" +
                   $"- Agents may open pages, read them, file links and archive them through " +
                   $"the bridge API.\n" +
                   $"- If something is not in this context and you cannot verify it, say so. " +
                   $"Do not guess.";
        }
        catch (Exception ex)
        {
            Log.Warn("chat context: " + ex.Message);
            return "You are the ELDAVAN agent inside the TelviNia. Answer factually; say " +
                   "when you do not know.";
        }
    }

    /// <summary>Tries the console, then NVIDIA, then local. Returns the first that answers.</summary>
    public static ChatReply Ask(List<(string Role, string Content)> messages, string brain, int maxTokens)
    {
        var tried = new List<string>();
        var overall = Stopwatch.StartNew();
        // The note is captured before the run, so it reports a cooldown left by an earlier call
        // and not one set during this call.
        var note = ConsoleCooling
            ? $"console cooling until {_consoleCoolUntil:HH:mm:ss} (last: {_consoleLastError})"
            : "";

        foreach (var candidate in Order(brain))
        {
            tried.Add(candidate);
            var sw = Stopwatch.StartNew();
            try
            {
                var result = candidate switch
                {
                    "console" => AskConsole(messages),
                    "nvidia" => AskOpenAi("nvidia", NvidiaUrl, Messages(messages), maxTokens),
                    _ => AskOpenAi("local", LocalUrl, Messages(messages), maxTokens)
                };
                sw.Stop();
                if (result.Ok)
                {
                    result.Tried.AddRange(tried);
                    return new ChatReply
                    {
                        Ok = true,
                        Brain = result.Brain,
                        Model = result.Model,
                        Reply = result.Reply,
                        Receipt = result.Receipt,
                        Ms = sw.ElapsedMilliseconds,
                        Note = note,
                        TotalMs = overall.ElapsedMilliseconds,
                        Tried = tried
                    };
                }
                Log.Warn($"chat {candidate}: {result.Error}");
                // Only console failures start a cooldown; nvidia and local are tried again on
                // every question.
                if (candidate == "console")
                {
                    // A failure starts the cooldown even when the console was chosen by hand.
                    // Order still tries a hand-chosen console during the cooldown.
                    _consoleCoolUntil = DateTime.UtcNow + ConsoleCooldown;
                    _consoleLastError = result.Error;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"chat {candidate}: {ex.GetType().Name} {ex.Message}");
                if (candidate == "console")
                {
                    _consoleCoolUntil = DateTime.UtcNow + ConsoleCooldown;
                    // A cancellation here means ConsoleBudget ran out, so the error is reported as
                    // a timeout.
                    _consoleLastError = ex is OperationCanceledException
                        ? $"timed out after {(int)ConsoleBudget.TotalSeconds}s" : ex.Message;
                }
            }
        }

        // This is reached only when every rung failed or threw. Tried lists them in order.
        return new ChatReply
        {
            Ok = false,
            Brain = "none",
            Error = "no brain answered — is the console or a bridge up?",
            TotalMs = overall.ElapsedMilliseconds,
            Tried = tried
        };
    }

    private static string[] Order(string brain)
    {
        // Any other value, including "" or an unknown name, takes the automatic ladder.
        return brain switch
        {
            "console" => new[] { "console" },
            "nvidia" => new[] { "nvidia" },
            "local" => new[] { "local" },
            // After a console failure a cooldown skips it, so the other brains are not
            // paying its wait on every question; an explicitly chosen brain is never skipped.
            _ => ConsoleCooling
                ? new[] { "nvidia", "local" }
                : new[] { "console", "nvidia", "local" }
        };
    }

    private static object Messages(List<(string Role, string Content)> messages)
        => messages.Select(m => new { role = m.Role, content = m.Content }).ToArray();

    /// <summary>
    /// The console endpoint replies with server-sent events, not a single JSON body,
    /// so the body here arrives one event per line. Accumulates the token deltas and
    /// reads the brain model and the closing receipt.
    /// </summary>
    private static ChatReply AskConsole(List<(string Role, string Content)> messages)
    {
        var body = JsonSerializer.Serialize(
            new { messages = Messages(messages), evidence = false, polish = false });

        // The budget covers both the post and the body read. Because the whole event stream is
        // read as one string, the reply has to finish within 30 s.
        using var cts = new CancellationTokenSource(ConsoleBudget);
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = Http.PostAsync(ConsoleUrl, content, cts.Token).GetAwaiter().GetResult();
        var raw = resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
        if (!resp.IsSuccessStatusCode)
            return Fail("console", "HTTP " + (int)resp.StatusCode);

        var reply = new StringBuilder();
        string model = "", receipt = "";
        foreach (var frame in SseFrames(raw))
        {
            switch (FrameType(frame))
            {
                case "token":
                    // A delta that is not a string is skipped.
                    if (frame.TryGetProperty("delta", out var d) && d.ValueKind == JsonValueKind.String)
                        reply.Append(d.GetString());
                    break;
                case "brain":
                    model = Str(frame, "model");
                    break;
                case "done":
                    receipt = Str(frame, "receipt");
                    // A model from a "brain" frame wins; the "done" frame fills it in only when
                    // none came.
                    if (model.Length == 0) model = Str(frame, "model");
                    break;
            }
        }

        var text = reply.ToString().Trim();
        // An empty reply is a failure, so the ladder moves on to the next brain.
        if (text.Length == 0) return Fail("console", "empty reply");

        // A provider error can arrive as the reply text of a successful response.
        // Staging that as an answer hides it from the router, so it is a failure here
        // and the ladder falls through to the next brain.
        if (FailureMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase)))
            return Fail("console", "provider error: " + Short(text, 90));

        return new ChatReply
        {
            Ok = true,
            Brain = "console",
            Model = model.Length > 0 ? model : "console",
            Reply = text,
            Receipt = receipt
        };
    }

    /// <summary>
    /// The console's event frames, parsed. Frames stay as raw JSON elements with
    /// their kind intact.
    /// </summary>
    private static IEnumerable<JsonElement> SseFrames(string body)
    {
        foreach (var line in body.Split('\n'))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("data:", StringComparison.Ordinal)) continue;
            var payload = trimmed[5..].Trim();
            // The "[DONE]" sentinel and payloads that fail to parse are skipped rather than
            // failing the reply.
            if (payload.Length == 0 || payload == "[DONE]") continue;
            JsonElement frame;
            // The clone is needed because the root element becomes unusable once the document is
            // disposed at the end of the using.
            try { using var doc = JsonDocument.Parse(payload); frame = doc.RootElement.Clone(); }
            catch { continue; }
            yield return frame;
        }
    }

    private static string FrameType(JsonElement frame) => Str(frame, "type");

    /// <summary>
    /// A string member of a parsed element, or "" when absent or not a string. The
    /// guard matters: GetString on the wrong kind throws.
    /// </summary>
    private static string Str(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>NVIDIA / local LM Studio: OpenAI-shaped chat/completions.</summary>
    private static ChatReply AskOpenAi(string brain, string url, object messages, int maxTokens)
    {
        // For example, a max of 100 is sent as 256, and 20000 is sent as 8192.
        var wire = new { model = "telvinia", messages, stream = false, max_tokens = Math.Clamp(maxTokens, 256, 8192) };
        var body = JsonSerializer.Serialize(wire);

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer local-bridge");

        using var resp = Http.Send(req);
        var raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (!resp.IsSuccessStatusCode)
            return Fail(brain, "HTTP " + (int)resp.StatusCode + " " + Short(raw, 120));

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var choices = root.GetProperty("choices");
            // A missing "choices" member or an empty array throws here and is reported as "bad
            // json".
            var message = choices[0].GetProperty("message");
            string reply = Str(message, "content");
            string model = Str(root, "model");
            if (string.IsNullOrWhiteSpace(reply))
                return Fail(brain, "empty reply");
            return new ChatReply { Ok = true, Brain = brain, Model = model.Length > 0 ? model : brain, Reply = reply.Trim() };
        }
        catch (Exception ex)
        {
            return Fail(brain, "bad json: " + ex.Message);
        }
    }

    private static ChatReply Fail(string brain, string error) => new()
    {
        Ok = false,
        Brain = brain,
        Error = error
    };

    private static string Short(string value, int max)
        => string.IsNullOrEmpty(value) ? "" : (value.Length > max ? value[..max] + "…" : value);

    /// <summary>Result of one ladder rung. Ms is its own wall time; TotalMs is the run.</summary>
    public sealed class ChatReply
    {
        public bool Ok { get; init; }
        public string Brain { get; init; } = "";
        public string Model { get; init; } = "";
        public string Reply { get; init; } = "";
        public string Receipt { get; init; } = "";
        public string Error { get; init; } = "";
        public long Ms { get; init; }
        public long TotalMs { get; init; }
        public string Note { get; init; } = "";
        /// <summary>Every rung that was tried, in order.</summary>
        public List<string> Tried { get; init; } = new();
    }
}
