/*
 * HttpRequest holds a request already split into method, path, query, headers and body, with
 * case-insensitive lookup of query and header keys. HttpResponse carries either an in-memory byte
 * body or a file path, and its static factories build JSON, text, raw-byte, file and error
 * responses.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TelviNia;

/// <summary>A request already split into the parts callers care about.</summary>
public sealed class HttpRequest
{
    public string Method { get; init; } = "GET";
    public string Path { get; init; } = "/";
    /// <summary>
    /// Keys compare without case, so "Q" and "q" find the same value.
    /// </summary>
    public Dictionary<string, string> Query { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string Body { get; init; } = "";

    /// <summary>
    /// A key that is absent gives the fallback, but a key that is present with an empty value gives
    /// "".
    /// </summary>
    public string QueryValue(string key, string fallback = "")
        => Query.TryGetValue(key, out var v) ? v : fallback;
}

/// <summary>
/// What a route hands back. Either a payload or a file on disk.
/// </summary>
public sealed class HttpResponse
{
    public int Status { get; set; } = 200;
    public string ContentType { get; set; } = "application/json; charset=utf-8";
    public byte[] Body { get; set; } = Array.Empty<byte>();
    public string? BodyFile { get; set; }
    public bool Cacheable { get; set; }
    public Dictionary<string, string> Headers { get; } = new();

    /// <summary>
    /// Property names go out in camelCase, and relaxed escaping leaves HTML-sensitive and non-ASCII
    /// characters unescaped in the output.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static HttpResponse Json(object payload, int status = 200)
    {
        var json = JsonSerializer.Serialize(payload, JsonOpts);
        return new HttpResponse
        {
            Status = status,
            ContentType = "application/json; charset=utf-8",
            Body = System.Text.Encoding.UTF8.GetBytes(json)
        };
    }

    public static HttpResponse Text(string text, string type = "text/plain; charset=utf-8", int status = 200)
        => new()
        {
            Status = status,
            ContentType = type,
            Body = System.Text.Encoding.UTF8.GetBytes(text)
        };

    public static HttpResponse Bytes(byte[] data, string type)
        => new() { Status = 200, ContentType = type, Body = data };

    /// <summary>
    /// Only the path, type and cache flag are set here, so Body stays empty and Status keeps its
    /// default of 200.
    /// </summary>
    public static HttpResponse File(string path, string type, bool cacheable = false)
        => new() { BodyFile = path, ContentType = type, Cacheable = cacheable };

    /// <summary>
    /// The body is JSON such as {"ok":false,"error":"…"}, with a default status of 400.
    /// </summary>
    public static HttpResponse Error(string message, int status = 400)
        => Json(new { ok = false, error = message }, status);
}
