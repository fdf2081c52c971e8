/*
 * Keeps the stored license key current by asking the cloud service to renew it for this machine.
 * TryRefreshAsync reads the saved credential, posts the hardware id with its bearer token,
 * validates the returned key against the account, machine, expiry and local state, and stores it
 * through the save delegate. Attempts are throttled by a next-attempt time and a busy flag kept on
 * the instance, though the moment a key first turns invalid bypasses the throttle.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using DaltaVo.Models;
using System.IO;

namespace DaltaVo.Services;

public sealed class CloudLicenseRenewalService : IDisposable
{
    private readonly AppSettings _settings;
    private readonly string _hwid;
    private readonly Action _save;
    private readonly Func<Credential?> _credential;
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Earliest time of the next network attempt: five minutes ahead before each request, one hour
    /// ahead after a successful renewal.
    /// </summary>
    private DateTimeOffset _next;
    private bool _busy;
    private bool _wasExpired;

    /// <summary>
    /// The production constructor saves through SettingsService, rereads the credential file on
    /// every attempt, and turns off redirects and cookies.
    /// </summary>
    public CloudLicenseRenewalService(string basePath, AppSettings settings, string hwid)
        : this(settings, hwid, () => SettingsService.Save(settings, basePath), () => ReadCredential(basePath),
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { }

    public CloudLicenseRenewalService(AppSettings settings, string hwid, Action save,
        Func<Credential?> credential, HttpMessageHandler handler, Func<DateTimeOffset>? now = null)
    {
        _settings = settings; _hwid = hwid; _save = save; _credential = credential;
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    private static Credential? ReadCredential(string basePath)
    {
        var path = Path.Combine(basePath, "private", "cloud", "connection.dpapi");
        if (!File.Exists(path)) return null;
        var bytes = CloudCredentialProtection.Unprotect(Convert.FromBase64String(AtomicFile.ReadAllText(path)));
        try
        {
            var json = JObject.Parse(Encoding.UTF8.GetString(bytes));
            var origin = (string?)json["Origin"]; var id = (string?)json["AccountId"]; var token = (string?)json["Token"];
            // Accepts only one of the two listed origins, a decimal account id of 1 to 20 digits
            // with no leading zero, and a 43-character token of letters, digits, '_' and '-';
            // anything else yields null and no request is made.
            return origin is "https://stream-hub.example" or "https://relay-backup.example" &&
                   System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "^[1-9][0-9]{0,19}$") &&
                   System.Text.RegularExpressions.Regex.IsMatch(token ?? "", "^[A-Za-z0-9_-]{43}$")
                ? new Credential(id!, token!) : null;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// The key must be exactly 18 characters and its first 8 must parse as hex, e.g. a key starting
    /// 0000003C gives 60; otherwise returns false with seconds 0.
    /// </summary>
    private static bool Expiry(string? key, out uint seconds)
    {
        seconds = 0;
        return key?.Length == 18 && uint.TryParse(key.AsSpan(0, 8), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out seconds);
    }

    public async Task<bool> TryRefreshAsync()
    {
        if (_busy) return false;
        var previous = _settings.LicenseKey;
        var expired = !LicenseService.CheckLicenseKey(_hwid, previous).valid;
        // edge is true only on the first call that finds the key invalid after a call that found
        // it valid.
        var edge = expired && !_wasExpired; _wasExpired = expired;
        // A valid key whose expiry field is uint.MaxValue is never renewed.
        if (!expired && Expiry(previous, out var expiry) && expiry == uint.MaxValue) return false;
        if (_now() < _next && !edge) return false;
        // The backoff is set before the request, so every failure path below waits at least five
        // minutes.
        _busy = true; _next = _now().AddMinutes(5);
        try
        {
            var owner = _credential(); if (owner is null) return false;
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://stream-hub.example/api/desktop/license/renew");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", owner.Token);
            request.Content = new StringContent(new JObject { ["hwid"] = _hwid }.ToString(), Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) return false;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            // The body read gets its own six-second budget, since ResponseHeadersRead returns
            // before the body arrives.
            using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            // Filling all 8193 bytes means the body exceeds 8192 bytes and is rejected below.
            var buffer = new byte[8193]; var length = 0;
            while (length < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length), timeout.Token);
                if (read == 0) break; length += read;
            }
            if (length > 8192) return false;
            var value = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, length));
            var key = (string?)value["key"];
            // The key must belong to this account and machine, carry an expiry field equal to
            // expires_at, pass the local check for this hardware id, expire no earlier than the
            // previous key, and neither the stored key nor the credential may have changed during
            // the await.
            if ((string?)value["account_id"] != owner.AccountId || (string?)value["hwid"] != _hwid ||
                !Expiry(key, out var seconds) || value["expires_at"]?.Type != JTokenType.Integer ||
                (long)value["expires_at"]! != seconds || !LicenseService.CheckLicenseKey(_hwid, key!).valid ||
                (Expiry(previous, out var old) && seconds < old) || _settings.LicenseKey != previous ||
                _credential() != owner) return false;
            // If saving fails, the previous key is restored and the rethrown error ends in the
            // catch below, so the call returns false.
            if (key != previous) { _settings.LicenseKey = key; try { _save(); } catch { _settings.LicenseKey = previous; throw; } }
            _next = _now().AddHours(1); return true;
        }
        catch { return false; }
        finally { _busy = false; }
    }

    public void Dispose() => _http.Dispose();
    /// <summary>
    /// Record equality compares both values, which the unchanged-credential check depends on.
    /// </summary>
    public sealed record Credential(string AccountId, string Token);
}
