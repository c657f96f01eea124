/*
 * xUnit tests that start small HTTP listeners on the fixed ports of the console (9641), the NVIDIA
 * bridge (8082) and Forge (8796), then drive ChatProxy and Bridge against them to check chat
 * fallback, Omni board calls and link status. Tests in one xUnit class run one after another, but
 * nothing else may hold those ports while they run.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace TelviNia.Tests;

/// <summary>Chat, Omni and the status dots against listeners of the tests' own on the fixed ports.</summary>
public class BackendTests
{
    /// <summary>
    /// Returns the running server so each test can dispose it in a using block and free the port.
    /// </summary>
    static HttpServer Serve(int port, Func<HttpRequest, HttpResponse> answer)
    {
        var server = new HttpServer(port, answer);
        server.Start();
        return server;
    }

    /// <summary>
    /// Sets ChatProxy's private _consoleCoolUntil to the earliest time through reflection, so a
    /// console failure from an earlier step does not make the next Ask skip the console.
    /// </summary>
    static void ForgetConsoleFailure()
        => typeof(ChatProxy).GetField("_consoleCoolUntil", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);

    static readonly List<(string Role, string Content)> Question = new() { ("user", "hi") };

    /// <summary>
    /// Builds one text/event-stream body from the frames, ended by a "data: [DONE]" frame.
    /// </summary>
    static HttpResponse Sse(params object[] frames)
        => HttpResponse.Text(string.Concat(frames.Select(f => "data: " + JsonSerializer.Serialize(f) + "\n\n")) + "data: [DONE]\n\n", "text/event-stream");

    [Fact]
    public void Chat_assembles_the_console_falls_through_on_a_provider_failure_and_reports_every_rung()
    {
        ForgetConsoleFailure();
        // With no listener up, all three rungs are tried in order console, nvidia, local, and the
        // error begins "no brain answered".
        var none = ChatProxy.Ask(Question, "", 300);
        Assert.False(none.Ok);
        Assert.StartsWith("no brain answered", none.Error);
        Assert.Equal(new[] { "console", "nvidia", "local" }, none.Tried);

        string sent = "";
        // The fake console streams "Hel" and "lo", which must come back joined as "Hello" with
        // model and receipt; sent keeps the request body so the ELDAVAN CONTEXT it carries can be
        // checked.
        using (Serve(9641, req => { sent = req.Body; return Sse(new { type = "brain", model = "m1" }, new { type = "token", delta = "Hel" }, new { type = "token", delta = "lo" }, new { type = "done", receipt = "r9" }); }))
        {
            var r = Bridge.Post("/api/agent/chat", new { brain = "console", messages = new[] { new { role = "user", content = "hi" } } });
            Assert.Equal(("Hello", "m1", "r9"), (r.GetProperty("reply").GetString(), r.GetProperty("model").GetString(), r.GetProperty("receipt").GetString()));
            Assert.Contains("ELDAVAN CONTEXT", sent);
        }

        ForgetConsoleFailure();
        // A console stream whose text is a provider error counts as a failure, so the answer comes
        // from the NVIDIA bridge with its content trimmed.
        using (Serve(9641, _ => Sse(new { type = "token", delta = "The provider rejected your API key." })))
        using (Serve(8082, _ => HttpResponse.Json(new { model = "n1", choices = new[] { new { message = new { content = " from nvidia " } } } })))
        {
            var r = ChatProxy.Ask(Question, "", 300);
            Assert.Equal((true, "nvidia", "n1", "from nvidia"), (r.Ok, r.Brain, r.Model, r.Reply));
            Assert.Equal(new[] { "console", "nvidia" }, r.Tried);

            // Without ForgetConsoleFailure in between, the next Ask skips the console and says why
            // in Note.
            var next = ChatProxy.Ask(Question, "", 300);
            Assert.Equal(new[] { "nvidia" }, next.Tried);
            Assert.Contains("provider error", next.Note);
        }
        // An empty message list is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, Bridge.Send(HttpMethod.Post, "/api/agent/chat", new { messages = Array.Empty<object>() }).Status);
    }

    [Fact]
    public void Omni_limbs_reach_the_board_through_mcp_unwrap_its_answer_and_pass_on_failures()
    {
        (HttpStatusCode Status, string Body) Limb(string name, object args) => Bridge.Send(HttpMethod.Post, "/api/omni/limb", new { name, args });

        // An unknown limb gives 404, and a Forge limb with nothing listening on 8796 gives 502.
        Assert.Equal(HttpStatusCode.NotFound, Limb("no.such", new { }).Status);
        Assert.Equal(HttpStatusCode.BadGateway, Limb("forge.status", new { }).Status);

        var tools = new List<string>();
        // The fake Forge logs each tool name, echoes the arguments as its text, and sets isError
        // for task_id "gone".
        using var forge = Serve(8796, req =>
        {
            if (req.Path != "/mcp") return HttpResponse.Error("no " + req.Path, 404);
            using var call = JsonDocument.Parse(req.Body);
            var p = call.RootElement.GetProperty("params");
            tools.Add(p.GetProperty("name").GetString()!);
            var refused = p.GetProperty("arguments").TryGetProperty("task_id", out var t) && t.GetString() == "gone";
            var text = refused ? "no card gone" : p.GetProperty("arguments").GetRawText();
            return HttpResponse.Json(new { jsonrpc = "2.0", id = 1, result = new { content = new[] { new { type = "text", text } }, isError = refused } });
        });

        var claim = Limb("board.claim", new { project = "p", task_id = "t1", stray = "x" });
        Assert.Equal(HttpStatusCode.OK, claim.Status);
        // The stray argument is dropped and agent "omni" added, in this key order.
        Assert.Equal("{\"project\":\"p\",\"task_id\":\"t1\",\"agent\":\"omni\"}", claim.Body);
        Assert.Equal("{\"project\":\"p\",\"task_id\":\"t2\",\"human\":true}", Limb("board.human", new { project = "p", task_id = "t2" }).Body);
        // The string "false" reaches the board as boolean false; with no human argument, true is
        // sent.
        Assert.Equal("{\"project\":\"p\",\"task_id\":\"t2\",\"human\":false}", Limb("board.human", new { project = "p", task_id = "t2", human = "false" }).Body);
        // An isError answer becomes 400 with its text unwrapped; board.note is sent as the tool
        // board_comment.
        Assert.Equal((HttpStatusCode.BadRequest, "no card gone"), Limb("board.note", new { project = "p", task_id = "gone", text = "hi" }));
        Assert.Equal(new[] { "board_claim", "board_human", "board_human", "board_comment" }, tools);
        Assert.Equal(HttpStatusCode.NotFound, Limb("vault.read", new { id = "x" }).Status);
    }

    [Fact]
    public void Links_list_a_down_service_offline_and_an_up_console_with_its_build()
    {
        // Only the console listens, so manager reads offline, the console detail joins build and
        // brain, and browser is up.
        using var console = Serve(9641, _ => HttpResponse.Json(new { build = "b7", brain = "qwen", selected = "" }));
        var items = Bridge.Get("/api/links").GetProperty("items");
        Assert.False(items.GetProperty("manager").GetProperty("up").GetBoolean());
        Assert.Equal("offline", items.GetProperty("manager").GetProperty("detail").GetString());
        Assert.True(items.GetProperty("console").GetProperty("up").GetBoolean());
        Assert.Equal("b7 · brain qwen", items.GetProperty("console").GetProperty("detail").GetString());
        Assert.True(items.GetProperty("browser").GetProperty("up").GetBoolean());
    }
}
