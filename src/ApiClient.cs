/*
 * Wraps the migration service's HTTP API for pairing, chunked transfer, licensing and entitlement
 * accounting. A single HttpClient, built once in the constructor, is shared by every call. The key
 * stored by SetLicense is added as a header by AddLicense on every request except the free
 * registration and license check. The transfer calls take a session code and token and address
 * paths under transfer/{code} for metadata, numbered chunks, completion and deletion. Every
 * failing response, except in VerifyLicenseAsync, is turned into an InvalidOperationException by
 * EnsureAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZenlaNex;

public sealed class ApiClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON from the service fill the PascalCase
    /// properties of the response types.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Holds the normalized key. An empty value means no license, so AddLicense sends no header and
    /// VerifyLicenseAsync returns false without making a request.
    /// </summary>
    private string _licenseKey = "";

    public ApiClient()
    {
        // The trailing slash on the base address matters: relative paths such as "session" resolve
        // under /api/migrate/, and without the slash they would replace the last segment. The
        // five-minute timeout covers whole-chunk uploads and downloads. ZENLANEX_API points it at
        // another service, such as the stand-in in stubs/Relay.
        _http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("ZENLANEX_API") is { Length: > 0 } api ? api : "https://migrate-service.example/api/migrate/"), Timeout = TimeSpan.FromMinutes(5) };
        // Requests ask for HTTP/1.1, and the policy allows a lower version but never a higher one,
        // so the client does not negotiate HTTP/2.
        _http.DefaultRequestVersion = System.Net.HttpVersion.Version11;
        _http.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenlaNex/0.5.4 (+https://migrate-service.example)");
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    public void SetLicense(string? licenseKey)
    {
        // Trimming and upper-casing make " ab-12 " and "AB-12" the same key, and null becomes the
        // empty string.
        _licenseKey = licenseKey?.Trim().ToUpperInvariant() ?? "";
    }

    public async Task<bool> VerifyLicenseAsync()
    {
        if (string.IsNullOrWhiteSpace(_licenseKey)) return false;
        // The key goes in the JSON body rather than the license header. Any non-success status
        // yields false instead of an exception, though transport failures still throw.
        using var res = await _http.PostAsJsonAsync("license/verify", new { key = _licenseKey });
        return res.IsSuccessStatusCode;
    }

    public async Task<SessionResponse> CreateSessionAsync(string destinationPublicKey)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "session")
        {
            Content = JsonContent.Create(new { destinationPublicKey })
        };
        AddLicense(req);
        using var res = await _http.SendAsync(req);
        await EnsureAsync(res);
        // A body that is the JSON literal null deserializes to null and is turned into an
        // exception here, so callers never receive a null result. The other deserializing methods
        // below follow the same pattern.
        return JsonSerializer.Deserialize<SessionResponse>(await res.Content.ReadAsStringAsync(), _json)
            ?? throw new InvalidOperationException("Empty session response.");
    }

    public async Task<JoinResponse> JoinSourceAsync(string code, string publicKey)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "join")
        {
            Content = JsonContent.Create(new { code = code.Trim().ToUpperInvariant(), role = "source", publicKey })
        };
        AddLicense(req);
        using var res = await _http.SendAsync(req);
        await EnsureAsync(res);
        return JsonSerializer.Deserialize<JoinResponse>(await res.Content.ReadAsStringAsync(), _json)
            ?? throw new InvalidOperationException("Empty pairing response.");
    }

    public async Task<SessionDetails> GetDetailsAsync(string code, string token)
    {
        // Escaping keeps characters such as '/' in the code from adding extra path segments.
        using var req = new HttpRequestMessage(HttpMethod.Get, "session/" + Uri.EscapeDataString(code.Trim().ToUpperInvariant()) + "/details");
        AddLicense(req);
        req.Headers.Add("X-Sysazo-Token", token);
        using var res = await _http.SendAsync(req);
        await EnsureAsync(res);
        return JsonSerializer.Deserialize<SessionDetails>(await res.Content.ReadAsStringAsync(), _json)
            ?? throw new InvalidOperationException("Empty session details.");
    }

    public async Task SetTransferMetaAsync(string code, string token, string name, long size, int chunks)
    {
        // Here and in the other transfer calls the code is only escaped, not trimmed or
        // upper-cased, so it must already be in the form the service stored.
        using var req = new HttpRequestMessage(HttpMethod.Post, "transfer/" + Uri.EscapeDataString(code) + "/meta");
        AddLicense(req);
        req.Headers.Add("X-Sysazo-Token", token);
        req.Content = JsonContent.Create(new { name, size, chunks });
        using var res = await _http.SendAsync(req);
        await EnsureAsync(res);
    }

    public async Task UploadChunkAsync(string code, string token, int index, byte[] payload)
    {
        // The index is appended as its decimal string, so chunk 3 of code AB12 goes to
        // transfer/AB12/chunk/3.
        using var req = new HttpRequestMessage(HttpMethod.Put, "transfer/" + Uri.EscapeDataString(code) + "/chunk/" + index);
        AddLicense(req);
        req.Headers.Add("X-Sysazo-Token", token);
        // The whole chunk is held in memory and sent as raw bytes, and the five-minute client
        // timeout bounds each upload.
        req.Content = new ByteArrayContent(payload);
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        using var res = await _http.SendAsync(req);
        await EnsureAsync(res);
    }

    public async Task CompleteTransferAsync(string code, string token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "transfer/" + Uri.EscapeDataString(code) + "/complete");
        AddLicense(req);
        req.Headers.Add("X-Sysazo-Token", token);
        using var res = await _http.SendAsync(req);
        await EnsureAsync(res);
    }

    public async Task<byte[]> DownloadChunkAsync(string code, string token, int index)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "transfer/" + Uri.EscapeDataString(code) + "/chunk/" + index);
        AddLicense(req);
        req.Headers.Add("X-Sysazo-Token", token);
        // Reading only the headers first lets EnsureAsync check the status before the body is
        // read. The next line then buffers the whole chunk into one array.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        await EnsureAsync(res);
        return await res.Content.ReadAsByteArrayAsync();
    }

    public async Task FinishTransferAsync(string code, string token)
    {
        // Sends DELETE for the whole transfer resource rather than for a single chunk.
        using var req = new HttpRequestMessage(HttpMethod.Delete, "transfer/" + Uri.EscapeDataString(code));
        AddLicense(req);
        req.Headers.Add("X-Sysazo-Token", token);
        using var res = await _http.SendAsync(req);
        await EnsureAsync(res);
    }

    public async Task<FreeRegistrationResponse> RegisterFreeAsync(string email)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "free/register")
        {
            Content = JsonContent.Create(new { email })
        };
        // No license header is added, so registration works before any key is set.
        using var res = await _http.SendAsync(req);
        await EnsureAsync(res);
        return JsonSerializer.Deserialize<FreeRegistrationResponse>(await res.Content.ReadAsStringAsync(), _json)
            ?? throw new InvalidOperationException("Empty free registration response.");
    }

    public async Task<EntitlementSummary> GetEntitlementAsync(string installationId)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "entitlement/status")
        {
            Content = JsonContent.Create(new { installationId })
        };
        AddLicense(req);
        using var res = await _http.SendAsync(req);
        await EnsureAsync(res);
        return JsonSerializer.Deserialize<EntitlementSummary>(await res.Content.ReadAsStringAsync(), _json)
            ?? throw new InvalidOperationException("Empty entitlement response.");
    }

    /// <summary>
    /// The three mutations differ only in the action segment. Reserve posts to entitlement/reserve
    /// with the same body shape that consume and release use.
    /// </summary>
    public async Task<EntitlementResponse> ReserveMigrationAsync(string installationId, string jobId, string? migrationCode = null)
        => await EntitlementMutationAsync("reserve", installationId, jobId, migrationCode);

    public async Task<EntitlementResponse> ConsumeMigrationAsync(string installationId, string jobId, string? migrationCode = null)
        => await EntitlementMutationAsync("consume", installationId, jobId, migrationCode);

    public async Task<EntitlementResponse> ReleaseMigrationAsync(string installationId, string jobId, string? migrationCode = null)
        => await EntitlementMutationAsync("release", installationId, jobId, migrationCode);

    private async Task<EntitlementResponse> EntitlementMutationAsync(string action, string installationId, string jobId, string? migrationCode)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "entitlement/" + action)
        {
            Content = JsonContent.Create(new { installationId, jobId, migrationCode })
        };
        AddLicense(req);
        using var res = await _http.SendAsync(req);
        await EnsureAsync(res);
        return JsonSerializer.Deserialize<EntitlementResponse>(await res.Content.ReadAsStringAsync(), _json)
            ?? throw new InvalidOperationException("Empty entitlement response.");
    }

    private void AddLicense(HttpRequestMessage req)
    {
        // A blank key means the header is left out entirely rather than sent empty.
        if (!string.IsNullOrWhiteSpace(_licenseKey)) req.Headers.Add("X-Sysazo-License", _licenseKey);
    }

    private static async Task EnsureAsync(HttpResponseMessage res)
    {
        if (res.IsSuccessStatusCode) return;
        // The body is read before the status check so it can be quoted in the error. For 402 it is
        // read but not used.
        var body = await res.Content.ReadAsStringAsync();
        // Payment Required maps to a fixed user-facing message. Any other failure, such as a 404
        // with body "gone", becomes a message ending "returned 404: gone".
        if (res.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            throw new InvalidOperationException("This migration allowance is exhausted or the paid plan is inactive. Open the ZenlaNex pricing page to upgrade, or activate a valid paid license key.");
        throw new InvalidOperationException($"Sysazo service returned {(int)res.StatusCode}: {body}");
    }
}
