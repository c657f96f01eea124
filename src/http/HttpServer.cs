/*
 * Serves HTTP/1.1 over a TCP listener bound to the loopback address, handling exactly one request
 * per connection. Start launches an accept loop that gives each accepted client its own task.
 * Handle reads the request head byte by byte, parses the request line, headers, query and a
 * Content-Length body into an HttpRequest, passes it to the injected handler, and writes the
 * response before the connection is disposed. Responses with a BodyFile are streamed from disk,
 * with an optional byte range taken from reserved "__rangeStart"/"__rangeEnd" response headers;
 * all other responses send an in-memory body. Dispose clears the running flag and stops the
 * listener, which ends the accept loop.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelviNia;

// Tiny HTTP/1.1 server on the loopback address for the local API and stored media.
// Every request is read to the end and answered with Connection: close — no
// keep-alive parsing, no pipelining edge cases. Fine for a single-user host.
public sealed class HttpServer : IDisposable
{
    readonly TcpListener _listener;
    readonly Func<HttpRequest, HttpResponse> _handler;
    /// <summary>
    /// Volatile because Dispose clears it on the caller's thread while AcceptLoop reads it on a
    /// pool thread.
    /// </summary>
    volatile bool _running;

    public HttpServer(int port, Func<HttpRequest, HttpResponse> handler)
    {
        _handler = handler;
        // Binding to IPAddress.Loopback accepts only connections from the same machine; nothing
        // listens until Start is called.
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public void Start()
    {
        _listener.Start();
        // The flag is set after the listener starts so the loop's first check passes; the loop
        // task is not awaited, so Start returns immediately.
        _running = true;
        _ = Task.Run(AcceptLoop);
    }

    async Task AcceptLoop()
    {
        while (_running)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch
            {
                // Stopping the listener in Dispose makes the pending accept throw; the flag is
                // then false and the loop exits, while any other accept failure is skipped and
                // retried.
                if (!_running) break;
                continue;
            }
            // Each client runs on its own pool task so a slow request does not hold up further
            // accepts.
            _ = Task.Run(() => Handle(client));
        }
    }

    void Handle(TcpClient client)
    {
        using (client)
        {
            try
            {
                // The 15-second timeouts bound blocking reads and writes, so a stalled client
                // cannot hold a pool thread indefinitely; a timeout surfaces as the IOException
                // caught below.
                client.ReceiveTimeout = 15_000;
                client.SendTimeout = 15_000;
                using var stream = client.GetStream();

                var request = ReadRequest(stream);
                // An empty, unreadable or malformed head closes the connection without sending any
                // response.
                if (request == null) return;

                HttpResponse response;
                try
                {
                    // A null handler result and a thrown exception both become 500 responses, and
                    // the exception message goes into the error text.
                    response = _handler(request) ?? HttpResponse.Error("no handler", 500);
                }
                catch (Exception ex)
                {
                    Log.Error("handler: " + ex);
                    response = HttpResponse.Error("internal error: " + ex.Message, 500);
                }

                WriteResponse(stream, response);
            }
            catch (IOException)
            {
                // client hung up — nothing to do
            }
            catch (Exception ex)
            {
                // For failures other than IOException, only the exception's type name is logged.
                Log.Warn("http connection: " + ex.GetType().Name);
            }
        }
    }

    static HttpRequest? ReadRequest(NetworkStream stream)
    {
        // Read header block byte-by-byte until CRLFCRLF (small cap, header only).
        var head = ReadHeaderBlock(stream, 65_536);
        if (head == null || head.Length == 0) return null;

        // lines[0] is the request line; the closing CRLFCRLF leaves empty trailing entries, which
        // ParseHeaders ignores because they have no colon.
        var lines = head.Split("\r\n");
        var (method, path, rawQuery) = ParseRequestLine(lines[0]);
        if (method == null) return null;

        var headers = ParseHeaders(lines);
        // The body is read only after the head, because ReadHeaderBlock stops exactly at the blank
        // line and leaves the body bytes unread in the stream.
        var body = ReadBody(stream, headers);

        var request = new HttpRequest { Method = method, Path = path, Body = body };
        foreach (var kv in headers) request.Headers[kv.Key] = kv.Value;
        ParseQuery(rawQuery, request);
        return request;
    }

    // Parses "METHOD /path?query HTTP/1.1". Returns nulls when malformed.
    static (string? method, string? path, string? rawQuery) ParseRequestLine(string line)
    {
        // Only the first two space-separated tokens are used and the protocol version is ignored;
        // for "get /a%20b?x=1 HTTP/1.1" this yields ("GET", "/a b", "x=1"), with the query left
        // raw for ParseQuery.
        var parts = line.Split(' ');
        if (parts.Length < 2) return (null, null, null);
        var target = parts[1];
        var q = target.IndexOf('?');
        var path = q >= 0 ? target[..q] : target;
        var rawQuery = q >= 0 ? target[(q + 1)..] : "";
        if (path.Contains('%')) path = Uri.UnescapeDataString(path);
        return (parts[0].ToUpperInvariant(), path, rawQuery);
    }

    // Header lines → dictionary (first line is the request line, skipped).
    static Dictionary<string, string> ParseHeaders(string[] lines)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            // colon > 0 skips lines with no colon or a leading colon; a repeated header name keeps
            // only its last value, matched case-insensitively.
            if (colon > 0) map[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return map;
    }

    // Reads the body by Content-Length (bounded). Empty string when absent.
    static string ReadBody(NetworkStream stream, Dictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Content-Length", out var lenText)) return "";
        // A missing, unparsable, zero, negative or 32 MiB-or-larger length yields an empty body,
        // and any body bytes are left unread.
        if (!int.TryParse(lenText, out int len) || len <= 0 || len >= 33_554_432) return "";
        var body = new byte[len];
        int got = 0;
        while (got < len)
        {
            // Read may return fewer bytes than requested, so the loop accumulates them; if the
            // client closes early, only the bytes received are decoded as UTF-8.
            int n = stream.Read(body, got, len - got);
            if (n <= 0) break;
            got += n;
        }
        return Encoding.UTF8.GetString(body, 0, got);
    }

    static void ParseQuery(string rawQuery, HttpRequest request)
    {
        // Empty pairs such as those from "&&" are dropped and a key without "=" gets an empty
        // value; '+' becomes a space only in values, before percent-decoding, so "q=a+b%2B" yields
        // q = "a b+". A repeated key keeps its last value.
        foreach (var pair in rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = eq >= 0 ? pair[..eq] : pair;
            var val = eq >= 0 ? pair[(eq + 1)..] : "";
            request.Query[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(val.Replace('+', ' '));
        }
    }

    static string? ReadHeaderBlock(NetworkStream stream, int cap)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (sb.Length < cap)
        {
            int n;
            // Reading one byte at a time ensures nothing past the blank line is consumed; each
            // byte is cast straight to a char rather than UTF-8-decoded.
            try { n = stream.Read(one, 0, 1); } catch { return null; }
            if (n <= 0) break;
            sb.Append((char)one[0]);
            // Headers end at an empty line: CRLF CRLF.
            if (sb.Length >= 4 && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n")
                return sb.ToString();
        }
        // If the client closes or the cap is reached before the blank line, whatever was read is
        // still returned and parsed.
        return sb.Length > 0 ? sb.ToString() : null;
    }

    static void WriteResponse(NetworkStream stream, HttpResponse response)
    {
        // File-backed responses take a separate path that supports byte ranges and streams from
        // disk.
        if (!string.IsNullOrEmpty(response.BodyFile)) { WriteFileResponse(stream, response); return; }
        var head = new StringBuilder();
        head.Append($"HTTP/1.1 {response.Status} {Reason(response.Status)}\r\n");
        head.Append($"Content-Type: {response.ContentType}\r\n");
        // Body is a byte array, so this length is exactly the number of bytes written after the
        // head.
        head.Append($"Content-Length: {response.Body.Length}\r\n");
        head.Append(response.Cacheable
            ? "Cache-Control: public, max-age=31536000, immutable\r\n"
            : "Cache-Control: no-store\r\n");
        head.Append("X-TelviNia: 1.0\r\n");
        // Handler-supplied headers are appended unfiltered here, unlike FileHead, which drops keys
        // starting with "__".
        foreach (var kv in response.Headers) head.Append($"{kv.Key}: {kv.Value}\r\n");
        head.Append("Connection: close\r\n\r\n");

        // Encoding.ASCII replaces any non-ASCII character in the head with '?'.
        var headBytes = Encoding.ASCII.GetBytes(head.ToString());
        stream.Write(headBytes, 0, headBytes.Length);
        if (response.Body.Length > 0)
            stream.Write(response.Body, 0, response.Body.Length);
        stream.Flush();
    }

    // ── disk-backed media: Range + streaming ────────────────────────

    static void WriteFileResponse(NetworkStream stream, HttpResponse response)
    {
        var file = new FileInfo(response.BodyFile!);
        if (!file.Exists)
        {
            // A missing file gets a bare 404 with no body, whatever status the handler set.
            var notFound = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            stream.Write(notFound, 0, notFound.Length);
            return;
        }
        var (start, end, partial) = ResolveRange(response, file.Length);
        var headBytes = Encoding.ASCII.GetBytes(FileHead(response, file.Length, start, end, partial));
        stream.Write(headBytes, 0, headBytes.Length);
        // end is inclusive, hence the +1; for a 1000-byte file with __rangeStart "100" and no
        // __rangeEnd, bytes 100..999 are sent as a 206 with Content-Length 900.
        CopyFileRange(stream, response.BodyFile!, start, end - start + 1);
    }

    static (long start, long end, bool partial) ResolveRange(HttpResponse response, long length)
    {
        long last = length - 1;
        // Without a usable start, the whole file is sent as a 200; an invalid or out-of-range end
        // falls back to the last byte. For an empty file, last is -1, so the count is 0 and only
        // the head is written.
        if (!response.Headers.TryGetValue("__rangeStart", out var s)) return (0, last, false);
        if (!long.TryParse(s, out var start) || start < 0 || start >= length) return (0, last, false);
        long end = last;
        if (response.Headers.TryGetValue("__rangeEnd", out var eText) &&
            long.TryParse(eText, out var parsedEnd) && parsedEnd >= start && parsedEnd < length)
            end = parsedEnd;
        return (start, end, true);
    }

    static string FileHead(HttpResponse response, long length, long start, long end, bool partial)
    {
        var status = partial ? 206 : 200;
        var count = end - start + 1;
        var head = new StringBuilder();
        head.Append($"HTTP/1.1 {status} {Reason(status)}\r\n");
        head.Append($"Content-Type: {response.ContentType}\r\n");
        head.Append($"Content-Length: {count}\r\n");
        head.Append("Accept-Ranges: bytes\r\n");
        if (partial) head.Append($"Content-Range: bytes {start}-{end}/{length}\r\n");
        head.Append(response.Cacheable
            ? "Cache-Control: public, max-age=31536000, immutable\r\n"
            : "Cache-Control: no-store\r\n");
        head.Append("X-TelviNia: 1.0\r\n");
        foreach (var kv in response.Headers)
            if (!kv.Key.StartsWith("__", StringComparison.Ordinal)) head.Append($"{kv.Key}: {kv.Value}\r\n");
        head.Append("Connection: close\r\n\r\n");
        return head.ToString();
    }

    static void CopyFileRange(NetworkStream stream, string path, long start, long count)
    {
        // FileShare.ReadWrite allows opening a file that another process holds open for writing;
        // the 256 KiB stream buffer matches the copy buffer below.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 18, FileOptions.SequentialScan);
        source.Seek(start, SeekOrigin.Begin);
        var buffer = new byte[1 << 18];
        var remaining = count;
        while (remaining > 0)
        {
            // take never exceeds remaining, so the copy stops at the inclusive end byte instead of
            // running to the end of the file.
            int take = (int)Math.Min(buffer.Length, remaining);
            int read = source.Read(buffer, 0, take);
            if (read <= 0) break;
            stream.Write(buffer, 0, read);
            remaining -= read;
        }
        stream.Flush();
    }

    /// <summary>
    /// Status codes not listed still get the reason phrase "OK".
    /// </summary>
    static string Reason(int status) => status switch
    {
        200 => "OK",
        201 => "Created",
        206 => "Partial Content",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        409 => "Conflict",
        500 => "Internal Server Error",
        _ => "OK",
    };

    public void Dispose()
    {
        // The flag is cleared before Stop so AcceptLoop can tell the resulting accept exception
        // apart from a transient failure.
        _running = false;
        try { _listener.Stop(); } catch { /* ignore */ }
    }
}
