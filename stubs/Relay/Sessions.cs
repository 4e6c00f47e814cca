// Stand-in for the maker's relay, licence and entitlement service: in-memory pairing sessions and
// chunked relay transfers (session, join, details, meta, chunks, complete, delete); not the real service.
using System.Text.Json;

namespace ZenlaNex.Relay;

public sealed partial class RelayServer
{
    // Upper-case letters and digits without the look-alikes I, L, O, 0 and 1.
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int MaxChunks = 100_000;
    private static readonly TimeSpan SessionLife = TimeSpan.FromHours(1);
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.OrdinalIgnoreCase);

    private sealed class Session
    {
        public string Code = "", DestinationToken = "", DestinationKey = "";
        public string? SourceToken, SourceKey, Name;
        public DateTime Expires;
        public long Size;
        public int Chunks;
        public bool HasMeta, Ready, Completed;
        public readonly Dictionary<int, byte[]> Data = new();

        public string State => Completed ? "completed" : Ready ? "ready" : HasMeta ? "uploading"
            : SourceToken != null ? "source_joined" : "waiting_for_source";
    }

    private (int, object) CreateSession(Dictionary<string, JsonElement> body)
    {
        var key = Required(body, "destinationPublicKey");
        lock (_gate)
        {
            string code;
            do code = RandomCode(); while (_sessions.ContainsKey(code));
            var session = new Session { Code = code, DestinationToken = RandomToken(), DestinationKey = key, Expires = DateTime.UtcNow + SessionLife };
            _sessions[code] = session;
            return (200, new { code, token = session.DestinationToken, transport = "relay", expires_in = (int)SessionLife.TotalSeconds });
        }
    }

    private (int, object) Join(Dictionary<string, JsonElement> body)
    {
        var code = Required(body, "code");
        if (Str(body, "role") != "source") throw new RelayError(400, "role must be \"source\"");
        var key = Required(body, "publicKey");
        lock (_gate)
        {
            var s = Find(code);
            if (s.SourceToken != null) throw new RelayError(409, "a source has already joined this session");
            (s.SourceToken, s.SourceKey) = (RandomToken(), key);
            return (200, new { token = s.SourceToken, destination_public_key = s.DestinationKey });
        }
    }

    private (int, object) Details(string code, string? token)
    {
        lock (_gate)
        {
            var s = Authorize(code, token, destination: true);
            return (200, new
            {
                code = s.Code, state = s.State, source_joined = s.SourceToken != null ? 1 : 0, source_public_key = s.SourceKey,
                transfer_name = s.Name, transfer_size = s.Size, transfer_chunks = s.Chunks, transfer_received = s.Data.Count,
                transfer_ready = s.Ready ? 1 : 0, completed = s.Completed ? 1 : 0,
            });
        }
    }

    private (int, object) Meta(string code, string? token, Dictionary<string, JsonElement> body)
    {
        var size = Number(body, "size", long.MaxValue);
        var chunks = (int)Number(body, "chunks", MaxChunks);
        lock (_gate)
        {
            var s = Authorize(code, token, destination: false);
            if (s.Completed) throw new RelayError(409, "transfer already completed");
            // New metadata starts the upload over.
            (s.Name, s.Size, s.Chunks, s.HasMeta, s.Ready) = (Str(body, "name"), size, chunks, true, false);
            s.Data.Clear();
            return (200, new { ok = true });
        }
    }

    private (int, object) PutChunk(string code, string? token, int index, byte[] payload)
    {
        lock (_gate)
        {
            var s = Authorize(code, token, destination: false);
            if (s.Completed) throw new RelayError(409, "transfer already completed");
            if (!s.HasMeta) throw new RelayError(409, "transfer metadata not set");
            if (index < 0 || index >= s.Chunks) throw new RelayError(400, $"chunk index must be 0..{s.Chunks - 1}");
            s.Data[index] = payload;
            return (200, new { ok = true, index, received = s.Data.Count });
        }
    }

    private (int, object) Complete(string code, string? token)
    {
        lock (_gate)
        {
            var s = Authorize(code, token, destination: false);
            if (s.Completed) throw new RelayError(409, "transfer already completed");
            if (!s.HasMeta || s.Data.Count != s.Chunks) throw new RelayError(409, $"{s.Data.Count} of {s.Chunks} chunks stored");
            s.Ready = true;
            return (200, new { ok = true });
        }
    }

    private (int, object) GetChunk(string code, string? token, int index)
    {
        lock (_gate)
        {
            var s = Authorize(code, token, destination: true);
            return s.Data.TryGetValue(index, out var bytes) ? (200, bytes) : throw new RelayError(404, "chunk not found");
        }
    }

    private (int, object) Finish(string code, string? token)
    {
        lock (_gate)
        {
            // Deleting drops every stored chunk; later chunk reads get 404.
            var s = Authorize(code, token, destination: true);
            s.Data.Clear();
            s.Completed = true;
            return (200, new { ok = true });
        }
    }

    /// <summary>Unknown or expired code is a 404; a missing or wrong token for the role is a 403. Call under the lock.</summary>
    private Session Authorize(string code, string? token, bool destination)
    {
        var s = Find(code);
        if (token == null || token != (destination ? s.DestinationToken : s.SourceToken)) throw new RelayError(403, "missing or wrong session token");
        return s;
    }

    private Session Find(string code)
        => _sessions.TryGetValue(code.Trim(), out var s) && s.Expires >= DateTime.UtcNow ? s : throw new RelayError(404, "unknown session code");

    private static string RandomCode()
    {
        var bytes = new byte[8];
        Rng.GetBytes(bytes);
        return string.Concat(bytes.Select(b => CodeAlphabet[b % CodeAlphabet.Length]));
    }
}
