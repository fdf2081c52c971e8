/*
 * Lets a phone pair with this computer through a public HTTPS endpoint. CheckEndpointAsync fetches
 * the probe path through that endpoint, and TryHandleAsync answers the probe with a fresh nonce,
 * so a matching nonce shows the endpoint routes back here. BeginPairing then requires a check from
 * the last five minutes and returns a link whose one-time token is kept only as a hash. The phone
 * posts that token to the claim path, which records a hash of the device key, the origin and the
 * bank, and the test path then accepts that key as a Bearer token. All mutable state sits under
 * one lock, and a generation counter makes claims for cancelled or replaced pairings fail.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;
public sealed record IosSetupBank(string Id, string Name, bool Enabled, bool Experimental, string Currency = "KZT");
public sealed record IosSetupStatus(DateTime? PairingExpiresUtc, bool PairingAvailable,
    DateTime? PhoneLinkedUtc, DateTime? PhoneTestUtc, DateTime? ShortcutTestUtc, string? ShortcutOutcome);
public sealed partial class IosSetupService : IDisposable
{
    public const string PagePath = "/ios/connect";
    public const string ClaimPath = "/api/integrations/ios/setup/claim";
    public const string TestPath = "/api/integrations/ios/setup/test";
    public const string ProbePath = "/api/integrations/ios/setup/probe";
    /// <summary>
    /// Guards every mutable field below; _checking separately limits CheckEndpointAsync to one
    /// probe at a time.
    /// </summary>
    private readonly object _gate = new();
    private readonly IosIntegrationService _ios;
    private readonly BankIntegrationService _banks;
    private readonly Func<DateTime> _utcNow;
    private readonly SemaphoreSlim _checking = new(1);
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _stop = new();
    private Pairing? _pairing;
    /// <summary>
    /// _probeNonce is the nonce from the newest probe request only, since each probe overwrites it;
    /// _claimedKeyHash holds the SHA-256 hex of the device key, never the key itself.
    /// </summary>
    private string? _probeNonce, _probeAnswer, _claimedKeyHash, _claimedOrigin, _claimedBank;
    private DateTime _probeExpiry;
    /// <summary>
    /// Incremented by BeginPairing, CancelPairing and InvalidateKey; a claim succeeds only if it
    /// still matches its pairing's generation.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Set only by a verified check; BeginPairing requires this exact endpoint string and a
    /// _checkedAt within five minutes.
    /// </summary>
    private string? _checkedEndpoint;
    private DateTime _checkedAt;
    private DateTime? _phoneLinked, _phoneTest, _shortcutTest;
    private string? _shortcutOutcome;
    private bool _disposed;

    public IosSetupService(string basePath, IosIntegrationService ios, BankIntegrationService banks)
        : this(basePath, ios, banks, () => DateTime.UtcNow, null) { }
    internal IosSetupService(string basePath, IosIntegrationService ios, BankIntegrationService banks,
        Func<DateTime> utcNow, HttpMessageHandler? handler)
    {
        _ios = ios;
        _banks = banks;
        _utcNow = utcNow;
        Shortcut = new IosShortcutService(basePath, ios, banks, utcNow);
        Tunnel = new IosTunnelService(basePath);
        // Redirects are not followed, so the probe answer must come from the endpoint's own host;
        // the buffered body is capped at 4096 bytes and the request at 12 seconds.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 4096 };
    }
    public IosTunnelService Tunnel { get; }
    public IosShortcutService Shortcut { get; }
    public IReadOnlyList<IosSetupBank> Banks => _banks.Profiles.All.Select(x => new IosSetupBank(
        x.Id, x.Name, _banks.IsEnabled(x.Id), x.Experimental, x.Currency)).ToArray();
    public static bool ValidEndpoint(string value)
    {
        if (value.Length > 2048) return false;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0 && uri.UserInfo.Length == 0
            && uri.AbsolutePath == "/api/integrations/ios/notifications" && uri.Query.Length == 0 && uri.Fragment.Length == 0;
    }
    public IosSetupStatus GetStatus()
    {
        // Expiring first means an expired pairing is never reported as available.
        lock (_gate) { ExpirePairing(); return new(_pairing?.ExpiresUtc, _pairing != null, _phoneLinked, _phoneTest, _shortcutTest, _shortcutOutcome); }
    }
    public async Task<IosEndpointCheck> CheckEndpointAsync(string endpoint, CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        if (!ValidEndpoint(endpoint)) return new(IosEndpointStatus.Invalid, "use the full endpoint with /api/integrations/ios/notifications");
        // Waiting happens before the try, so a cancelled wait never releases a slot it did not
        // take.
        await _checking.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            Uri probe = new(new Uri(endpoint), ProbePath);
            using HttpRequestMessage request = new(HttpMethod.Get, probe);
            using HttpResponseMessage response = await _http.SendAsync(request, linked.Token).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || text.Length > 2048) return new(IosEndpointStatus.Invalid, "HTTP " + (int)response.StatusCode);
            JObject json = JObject.Parse(text);
            string? nonce = ReadString(json, "nonce");
            // Token() yields 43 characters: 32 random bytes are 44 base64 characters with one '='
            // pad, trimmed to 43.
            if (nonce == null || nonce.Length != 43)
                return new(IosEndpointStatus.Invalid, "probe nonce is invalid");
            bool verified;
            lock (_gate)
            {
                // The nonce must equal the one this process issued within the last 60 seconds;
                // FixedTimeEquals returns false for unequal lengths.
                verified = _probeNonce != null && _utcNow() <= _probeExpiry
                    && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(nonce), Encoding.UTF8.GetBytes(_probeNonce));
                if (verified) { _checkedEndpoint = endpoint; _checkedAt = _utcNow(); }
            }
            if (!verified) return new(IosEndpointStatus.ServerRisk, "endpoint does not lead to this computer");
            // Only a JSON boolean true at bank.v3 counts as V3Available; any other shape is
            // reported as merely reachable.
            bool v3 = json["bank"] is JObject bank && bank["v3"]?.Type == JTokenType.Boolean && (bool)bank["v3"]!;
            return new(v3 ? IosEndpointStatus.V3Available : IosEndpointStatus.Reachable, "endpoint is reachable");
        }
        catch (OperationCanceledException) when (!linked.Token.IsCancellationRequested)
        {
            return new(IosEndpointStatus.Invalid, "endpoint timed out");
        }
        catch (JsonException)
        {
            return new(IosEndpointStatus.Invalid, "probe response is invalid");
        }
        catch (HttpRequestException)
        {
            return new(IosEndpointStatus.Invalid, "endpoint is unreachable");
        }
        finally { _checking.Release(); }
    }
    public IosPairingLink BeginPairing(string endpoint, string bankId, string deviceKey)
    {
        if (!ValidEndpoint(endpoint) || !_banks.IsEnabled(bankId)) throw new ArgumentException("Invalid setup selection.");
        IosPairingLink link = null!;
        // link is assigned only inside the callback; a false result from WithSetupAuthorization
        // becomes the "Device key is unavailable" error.
        if (!_ios.WithSetupAuthorization("Bearer " + deviceKey, () => { lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_checkedEndpoint != endpoint || _utcNow() - _checkedAt > TimeSpan.FromMinutes(5))
                throw new InvalidOperationException("Check this endpoint before pairing.");
            // The raw token leaves only in the returned link; the pairing stores its hash and
            // lives ten minutes.
            string token = Token(); DateTime expires = _utcNow().AddMinutes(10);
            // Replaces any earlier pairing, and the new generation makes in-flight claims for the
            // old one fail.
            _pairing = new Pairing(Hash(token), deviceKey, endpoint, bankId, expires, ++_generation);
            // Clearing the previous claim stops the old device key passing the test path.
            _claimedKeyHash = _claimedOrigin = _claimedBank = null; _shortcutTest = _phoneTest = _phoneLinked = null; _shortcutOutcome = null;
            // The token travels in the fragment, which browsers do not send to the server in HTTP
            // requests.
            link = new IosPairingLink(new Uri(new Uri(endpoint), PagePath).AbsoluteUri + "#" + token, expires);
        } })) throw new InvalidOperationException("Device key is unavailable.");
        return link;
    }
    /// <summary>
    /// Only the pending pairing is dropped; an already claimed key keeps passing the test path.
    /// </summary>
    public void CancelPairing() { lock (_gate) { _pairing = null; _generation++; } }
    internal void InvalidateKey()
    {
        lock (_gate) { _pairing = null; _claimedKeyHash = _claimedOrigin = _claimedBank = null; _generation++;
            _phoneLinked = _phoneTest = _shortcutTest = null; _shortcutOutcome = null; }
    }
    internal void ObserveShortcut(bool test, string outcome, string bankId)
    {
        lock (_gate)
        {
            // Test outcomes count only for the claimed bank, or the pending pairing's bank before
            // a claim; non-test outcomes are always recorded.
            if (test && bankId != (_claimedBank ?? _pairing?.BankId)) return;
            _shortcutTest = _utcNow();
            _shortcutOutcome = outcome;
        }
    }
    /// <summary>
    /// Returns false for paths it does not own, so the caller can route the request elsewhere.
    /// </summary>
    internal async Task<bool> TryHandleAsync(HttpListenerContext context, CancellationToken token)
    {
        string path = context.Request.Url?.AbsolutePath ?? "";
        if (path == PagePath)
        {
            await Send(context, 200, "text/html", Encoding.UTF8.GetBytes(Html()), token);
            return true;
        }
        if (path == ClaimPath)
        {
            if (context.Request.HttpMethod != "POST") { await Json(context, 405, new { error = "method not allowed" }, token); return true; }
            try
            {
                JObject json = await ReadJson(context.Request, token);
                string? pairingToken = ReadString(json, "token");
                Pairing? pairing;
                // The pairing is snapshotted under the lock and compared outside it; the
                // generation check below catches changes in between.
                lock (_gate) { ExpirePairing(); pairing = _pairing; }
                if (pairing == null || pairingToken == null || !EqualHash(pairing.TokenHash, pairingToken))
                { await Json(context, 403, new { error = "pairing unavailable" }, token); return true; }
                bool claimed = false;
                // If the pairing was cancelled or replaced after the snapshot, the generation
                // differs, claimed stays false and the phone gets 403.
                bool accepted = _ios.WithSetupAuthorization("Bearer " + pairing.Key, () => { lock (_gate)
                {
                    if (_generation != pairing.Generation) return;
                    // The pairing is not cleared here, so the same token can be claimed again
                    // until expiry, refreshing _phoneLinked.
                    _claimedKeyHash = Hash(pairing.Key); _claimedOrigin = pairing.Endpoint;
                    _claimedBank = pairing.BankId; _phoneLinked = _utcNow(); claimed = true;
                } });
                if (!accepted) { await Json(context, 403, new { error = "device key unavailable" }, token); return true; }
                if (!claimed) { await Json(context, 403, new { error = "pairing unavailable" }, token); return true; }
                await Json(context, 201, new { origin = pairing.Endpoint, bank_id = pairing.BankId }, token);
            }
            catch { await Json(context, 400, new { error = "invalid request" }, token); }
            return true;
        }
        if (path == TestPath)
        {
            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "POST") { await Json(context, 405, new { error = "method not allowed" }, token); return true; }
            string? authorization = context.Request.Headers["Authorization"];
            bool paired;
            lock (_gate)
            {
                // authorization[7..] drops the "Bearer " prefix; a missing Origin header is
                // accepted, otherwise it must match the claimed endpoint's authority.
                paired = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true && _claimedKeyHash != null
                    && EqualHash(_claimedKeyHash, authorization[7..]) && _claimedOrigin != null
                    && ValidOrigin(context.Request.Headers["Origin"], _claimedOrigin);
                if (paired) _phoneTest = _utcNow();
            }
            if (!paired) { await Json(context, 401, new { error = "pairing Bearer token required" }, token); return true; }
            DateTime timestamp = DateTime.UtcNow;
            await Json(context, 200, new { result = true, errorMessage = (object?)null, timestampMs = new DateTimeOffset(timestamp).ToUnixTimeMilliseconds() }, token);
            return true;
        }
        // Unknown paths fall through here to the probe check, the last route.
        if (path != ProbePath) return false;
        if (context.Request.HttpMethod != "GET") { await Json(context, 405, new { error = "method not allowed" }, token); return true; }
        string nonceValue;
        lock (_gate)
        {
            // Each probe replaces the previous nonce, so only the newest one can verify a check,
            // for 60 seconds.
            _probeNonce = Token(); _probeAnswer = null; _probeExpiry = _utcNow().AddSeconds(60); nonceValue = _probeNonce;
        }
        await Json(context, 200, new { challenge = "nonce", nonce = nonceValue, bank = new { v3 = _ios.Status.Bank?.V3Supported == true } }, token);
        return true;
    }
    /// <summary>
    /// Missing keys and non-string values both give null, so numbers or objects are never coerced
    /// to strings.
    /// </summary>
    private static string? ReadString(JObject json, string key) =>
        json[key] is JToken value && value.Type == JTokenType.String ? (string?)json[key] : null;
    private static bool ValidOrigin(string? origin, string endpoint) => string.IsNullOrEmpty(origin) ||
        string.Equals(origin, new Uri(endpoint).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Callers must hold _gate, as every call here does.
    /// </summary>
    private void ExpirePairing() { if (_pairing != null && _utcNow() >= _pairing.ExpiresUtc) _pairing = null; }
    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Values over 128 characters are rejected before hashing; the stored hex is decoded back to
    /// the 32-byte digest for a fixed-time compare.
    /// </summary>
    private static bool EqualHash(string hash, string value) => value.Length <= 128 && CryptographicOperations.FixedTimeEquals(
        Convert.FromHexString(hash), SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static async Task<JObject> ReadJson(HttpListenerRequest request, CancellationToken token)
    {
        // A declared length is checked up front, and the running count below also covers bodies
        // without a declared length.
        if (request.ContentLength64 > 2048) throw new InvalidDataException();
        using MemoryStream memory = new();
        byte[] buffer = new byte[1024];
        while (true) { int count = await request.InputStream.ReadAsync(buffer, token).AsTask().WaitAsync(token); if (count == 0) break;
            if (memory.Length + count > 2048) throw new InvalidDataException();
            memory.Write(buffer, 0, count); }
        using JsonTextReader reader = new(new StringReader(new UTF8Encoding(false, true).GetString(memory.ToArray())))
        { MaxDepth = 3, DateParseHandling = DateParseHandling.None };
        JObject json = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        // Any token after the top-level object makes the body invalid.
        if (reader.Read()) throw new ArgumentException();
        return json;
    }
    private static Task Json(HttpListenerContext context, int status, object data, CancellationToken token) =>
        Send(context, status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)), token);
    private static async Task Send(HttpListenerContext context, int status, string type, byte[] data, CancellationToken token)
    {
        var response = context.Response;
        response.StatusCode = status;
        response.ContentType = type + "; charset=utf-8";
        response.Headers["Cache-Control"] = "no-store";
        response.Headers["Referrer-Policy"] = "no-referrer";
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.Headers["X-Frame-Options"] = "DENY";
        // Scripts, styles and connections are limited to this origin, and the page cannot be
        // framed or submit forms.
        response.Headers["Content-Security-Policy"] = "default-src 'none'; script-src 'self'; style-src 'self'; connect-src 'self'; img-src 'self' data:; base-uri 'none'; frame-ancestors 'none'; form-action 'none'";
        response.ContentLength64 = data.Length;
        await response.OutputStream.WriteAsync(data, token);
    }
    public void Dispose()
    {
        // Repeat calls return at once; claim and probe state are cleared under the lock, then
        // in-flight checks are cancelled and resources released outside it.
        lock (_gate) { if (_disposed) return; _disposed = true; _pairing = null; _claimedKeyHash = _claimedOrigin = _claimedBank = _probeNonce = _probeAnswer = null; }
        _stop.Cancel(); Tunnel.Dispose();
        _http.Dispose();
    }
    /// <summary>
    /// Key is the raw device key, kept so the claim can authorize with it and store its hash.
    /// </summary>
    private sealed class Pairing(string tokenHash, string key, string endpoint, string bankId, DateTime expiresUtc, long generation)
    { public string TokenHash { get; } = tokenHash; public string Key { get; } = key; public string Endpoint { get; } = endpoint; public string BankId { get; } = bankId; public DateTime ExpiresUtc { get; } = expiresUtc; public long Generation { get; } = generation; }
}
