// Stand-in for the maker's relay, licence and entitlement service: the HttpListener host, routing
// and JSON helpers for the in-memory stand-in used by local runs and tests; not the real service.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenlaNex.Relay;

public sealed partial class RelayServer : IDisposable
{
    private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();
    private readonly HttpListener _listener = new();
    private readonly string _basePath;
    // One lock guards all session and billing state.
    private readonly object _gate = new();

    public RelayServer(string prefix)
    {
        Prefix = prefix.EndsWith("/", StringComparison.Ordinal) ? prefix : prefix + "/";
        _basePath = new Uri(Prefix).AbsolutePath + "api/migrate/";
        _listener.Prefixes.Add(Prefix);
    }

    public string Prefix { get; }

    /// <summary>Base address the client's HttpClient must use (ends with a slash).</summary>
    public string ApiBase => Prefix + "api/migrate/";

    public void Start() { _listener.Start(); _ = Task.Run(AcceptLoopAsync); }

    public void Dispose() { try { _listener.Close(); } catch (ObjectDisposedException) { } }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { break; }
            catch (HttpListenerException) { continue; }
            // Each request runs on its own task so a slow chunk never blocks the others.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        int status;
        object reply;
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (!path.StartsWith(_basePath, StringComparison.Ordinal)) throw new RelayError(404, "unknown route");
            var parts = path.Substring(_basePath.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            var body = await ReadBodyAsync(ctx.Request);
            (status, reply) = Route(ctx.Request.HttpMethod, parts, ctx.Request.Headers["X-Sysazo-Token"], body);
        }
        catch (RelayError e) { (status, reply) = (e.Status, new { error = e.Message }); }
        catch (Exception e) { (status, reply) = (500, new { error = "stand-in failure: " + e.Message }); }
        await WriteAsync(ctx, status, reply);
    }

    private (int, object) Route(string method, string[] p, string? token, byte[] body)
    {
        var head = p.Length > 0 ? p[0] : "";
        return (method, head, p.Length) switch
        {
            ("POST", "session", 1) => CreateSession(Json(body)),
            ("POST", "join", 1) => Join(Json(body)),
            ("GET", "session", 3) when p[2] == "details" => Details(p[1], token),
            ("POST", "transfer", 3) when p[2] == "meta" => Meta(p[1], token, Json(body)),
            ("POST", "transfer", 3) when p[2] == "complete" => Complete(p[1], token),
            ("PUT", "transfer", 4) when p[2] == "chunk" => PutChunk(p[1], token, Index(p[3]), body),
            ("GET", "transfer", 4) when p[2] == "chunk" => GetChunk(p[1], token, Index(p[3])),
            ("DELETE", "transfer", 2) => Finish(p[1], token),
            // The licence server never accepts a key and never mints one.
            ("POST", "license", 2) when p[1] == "verify" => (403, new { error = "licence verification refused by the stand-in" }),
            ("POST", "free", 2) when p[1] == "register" => (403, new { error = "free registration refused by the stand-in; no key is minted" }),
            ("POST", "entitlement", 2) => Entitlement(p[1], Json(body)),
            _ => throw new RelayError(404, "unknown route"),
        };
    }

    private static async Task<byte[]> ReadBodyAsync(HttpListenerRequest req)
    {
        using var ms = new MemoryStream();
        await req.InputStream.CopyToAsync(ms);
        return ms.ToArray();
    }

    private static async Task WriteAsync(HttpListenerContext ctx, int status, object reply)
    {
        try
        {
            // A byte[] reply is a raw chunk; anything else goes out as JSON with the names as written.
            var bytes = reply as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(reply);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = reply is byte[] ? "application/octet-stream" : "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception)
        {
            // The client went away; nothing more to do for this request.
            try { ctx.Response.Abort(); } catch (Exception) { }
        }
    }

    /// <summary>Parses a JSON object body into a case-insensitive property map; anything else is a 400.</summary>
    private static Dictionary<string, JsonElement> Json(byte[] body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new RelayError(400, "JSON object body required");
            var map = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in doc.RootElement.EnumerateObject()) map[prop.Name] = prop.Value.Clone();
            return map;
        }
        catch (JsonException) { throw new RelayError(400, "invalid JSON body"); }
    }

    private static string? Str(Dictionary<string, JsonElement> body, string name)
        => body.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string Required(Dictionary<string, JsonElement> body, string name)
    {
        var value = Str(body, name);
        return string.IsNullOrWhiteSpace(value) ? throw new RelayError(400, name + " is required") : value!;
    }

    private static long Number(Dictionary<string, JsonElement> body, string name, long max)
    {
        if (!body.TryGetValue(name, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var n) || n < 0 || n > max)
            throw new RelayError(400, $"{name} must be a whole number between 0 and {max}");
        return n;
    }

    private static int Index(string text)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : throw new RelayError(400, "chunk index must be an integer");

    private static string RandomToken() { var bytes = new byte[32]; Rng.GetBytes(bytes); return string.Concat(bytes.Select(b => b.ToString("x2"))); }

    private sealed class RelayError(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }
}
