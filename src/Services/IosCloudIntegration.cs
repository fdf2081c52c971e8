/*
 * Reads a small release descriptor for the iOS Shortcut and serves the local prepare endpoint that
 * turns a Shortcut's notification into a bank event payload. IosShortcutService loads the release
 * once at construction. For each request it checks, in order: path, loopback origin, POST, setup
 * authorization and JSON content type. It then reads the capped body, validates fields, and builds
 * the payload inside a second authorization check. Every reply is a JSON object written by Send,
 * with status "prepared" or "rejected".
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

public enum IosEndpointStatus { Invalid, ServerRisk, Reachable, V3Available }

public sealed record IosEndpointCheck(IosEndpointStatus Status, string Code);

public sealed class IosPairingLink
{
    public IosPairingLink(string url, DateTime expiresUtc)
    {
        Url = url;
        ExpiresUtc = expiresUtc;
    }

    public string Url { get; }
    public DateTime ExpiresUtc { get; }
}

/// <summary>
/// Verified public shortcut release.
/// </summary>
public sealed class IosShortcutRelease
{
    [JsonProperty("available")] public bool Available { get; init; }
    [JsonProperty("url")] public string? Url { get; init; }
    /// <summary>
    /// Name, Version and MinimumIos are fixed values that are serialized whatever the file says;
    /// only Available and Url come from the release file.
    /// </summary>
    [JsonProperty("name")] public string Name => "DaltaVo — уведомления";
    [JsonProperty("version")] public string Version => "1";
    [JsonProperty("minimum_ios")] public string MinimumIos => "27";
}

public sealed record IosTunnelStatus(
    string State,
    string? PublicBaseUrl = null,
    string? NotificationUrl = null,
    string? ErrorCode = null,
    long DownloadedBytes = 0,
    long? TotalBytes = null,
    string Provider = "cloudflare");

internal sealed record IosTunnelTool(
    Uri Url,
    string Version,
    long Size,
    string Sha256);

/// <summary>
/// Prepares notification payloads sent by the iOS Shortcut.
/// </summary>
public sealed class IosShortcutService
{
    public const string PreparePath = "/api/integrations/ios/shortcut/prepare";

    /// <summary>
    /// One limit serves two checks: the raw request body read in ReadObject, and the UTF-8 size of
    /// the serialized payload before it is returned.
    /// </summary>
    private const int MaximumBytes = 16_384;
    private readonly IosIntegrationService _ios;
    private readonly BankIntegrationService _banks;
    private readonly Func<DateTime> _utcNow;

    public IosShortcutRelease Release { get; }

    internal IosShortcutService(string basePath,
        IosIntegrationService ios,
        BankIntegrationService banks,
        Func<DateTime> utcNow)
    {
        _ios = ios;
        _banks = banks;
        _utcNow = utcNow;
        // The release is read only here, so edits to the file after construction are not seen by
        // this instance.
        Release = ReadRelease(Path.Combine(basePath, "ios-shortcut-release.json"));
    }

    internal static IosShortcutRelease ReadRelease(string path)
    {
        try
        {
            // A missing file or one over 4096 bytes yields an unavailable release without being
            // parsed.
            if (!File.Exists(path) || new FileInfo(path).Length > 4_096)
                return new IosShortcutRelease();
            // MaxDepth 2 allows only a flat object. Duplicate keys make JObject.Load throw
            // JsonException, which the catch below turns into an unavailable release.
            using var reader = new JsonTextReader(new StringReader(
                AtomicFile.ReadAllText(path))) { MaxDepth = 2, DateParseHandling = DateParseHandling.None };
            var load = new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            };
            var data = JObject.Load(reader, load);
            // reader.Read() returning true means content follows the object. schema_version must
            // be the integer 1, verified the boolean true, and icloud_url a string. An integer too
            // large for int throws OverflowException, which is caught.
            if (reader.Read() || data["schema_version"]?.Type != JTokenType.Integer ||
                (int?)data["schema_version"] != 1 ||
                data["verified"]?.Type != JTokenType.Boolean ||
                (bool?)data["verified"] != true ||
                data["icloud_url"]?.Type != JTokenType.String)
                return new IosShortcutRelease();
            var value = (string?)data["icloud_url"];
            // \A and \z anchor the whole string, so a trailing newline or extra path fails;
            // exactly 32 hex characters must follow /shortcuts/.
            if (value == null ||
                !Regex.IsMatch(value,
                    @"\Ahttps://www\.icloud\.com/shortcuts/[a-fA-F0-9]{32}\z",
                    RegexOptions.CultureInvariant))
                return new IosShortcutRelease();
            return new IosShortcutRelease { Available = true, Url = value };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            JsonException or ArgumentException or OverflowException)
        {
            return new IosShortcutRelease();
        }
    }

    /// <summary>Handles only the prepare endpoint.</summary>
    internal async Task<bool> TryHandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        var request = context.Request;
        // False is returned only for other paths so the caller can try other handlers; every other
        // outcome writes a response and returns true.
        if (request.Url?.AbsolutePath != PreparePath)
            return false;
        // A query string or non-loopback client gets the same 404 as an unknown route.
        if (request.Url.Query.Length != 0 ||
            request.RemoteEndPoint == null ||
            !IPAddress.IsLoopback(request.RemoteEndPoint.Address))
        {
            await Reply(context, 404, "not_found", cancellationToken);
            return true;
        }
        if (!string.Equals(request.HttpMethod, "POST", StringComparison.Ordinal))
        {
            await Reply(context, 405, "method_not_allowed", cancellationToken);
            return true;
        }
        var authorization = request.Headers["Authorization"];
        // Authorization is checked before the body is read, and again when the payload is built.
        if (!_ios.IsSetupAuthorized(authorization))
        {
            await Reply(context, 401, "invalid_key", cancellationToken);
            return true;
        }
        // Only the media type before ';' is compared, so "application/json; charset=utf-8" is
        // accepted.
        if (!string.Equals(request.ContentType?.Split(';')[0].Trim(), "application/json",
            StringComparison.OrdinalIgnoreCase))
        {
            await Reply(context, 415, "json_required", cancellationToken);
            return true;
        }
        JObject json;
        // An oversized body maps to 413. Malformed JSON, trailing data and invalid UTF-8 all map
        // to 400; the decoder's exception is an ArgumentException.
        try { json = await ReadObject(request, cancellationToken); }
        catch (System.IO.InvalidDataException) { await Reply(context, 413, "body_too_large", cancellationToken); return true; }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            await Reply(context, 400, "invalid_payload", cancellationToken,
                new { body = "Нужен JSON-объект с текстом уведомления." }); return true;
        }

        // Field errors are collected so one 400 reply reports every invalid field at once.
        var fields = new Dictionary<string, string>();
        var body = json["body"]?.Type == JTokenType.String ? (string?)json["body"] : null;
        if (string.IsNullOrWhiteSpace(body))
            fields["body"] = "Команда не передала текст уведомления. Проверьте её входные данные на iPhone.";
        else if (body.Length > 8_000 || body.Contains('\0'))
            fields["body"] = "Текст уведомления должен содержать не более 8000 символов без нулевого символа.";
        // A missing bank_id defaults to "kaspi". A present but non-string bank_id becomes null and
        // is rejected by the pattern check below.
        var bankId = json["bank_id"] != null ? (json["bank_id"]?.Type == JTokenType.String
            ? (string?)json["bank_id"] : null) : "kaspi";
        // With app present, the resolved source decides the bank. If bank_id is absent or "auto",
        // bankId becomes source.Id. An explicit bank_id that differs from source.Id is a mismatch
        // error.
        if (json["app"] != null)
        {
            var sourceValue = json["app"]?.Type == JTokenType.String ? (string?)json["app"] : null;
            var source = sourceValue is { Length: > 0 and <= 80 }
                ? _banks.Profiles.ResolveSource(sourceValue)
                : null;
            if (source == null)
                fields["app"] = "Не удалось определить банк. Передайте приложение-источник уведомления.";
            else if (json["bank_id"] != null && bankId != "auto" && bankId != source.Id)
                fields["bank_id"] = "Выбранный банк не совпадает с приложением уведомления.";
            else bankId = source.Id;
        }
        else if (bankId == "auto")
        {
            fields["app"] = "Для общей команды передайте приложение-источник уведомления.";
        }
        // Title is read only when app is present; otherwise it is "" and the profile name is used
        // instead. A present but non-string title becomes null and is rejected.
        var title = json["app"] != null && json["title"] != null
            ? (json["title"]?.Type == JTokenType.String ? (string?)json["title"] : null) : "";
        if (title == null || title.Length > 256 || title.Contains('\0'))
            fields["title"] = "Передайте заголовок уведомления длиной до 256 символов.";
        // The id must be a lowercase letter followed by up to 31 lowercase letters, digits or
        // underscores, so at most 32 characters.
        if (bankId == null || !Regex.IsMatch(bankId, @"\A[a-z][a-z0-9_]{0,31}\z",
            RegexOptions.CultureInvariant))
            fields["bank_id"] = "Повторите привязку команды к выбранному банку.";
        if (fields.Count > 0)
        {
            await Reply(context, 400, "invalid_payload", cancellationToken, fields); return true;
        }
        object? payload = null;
        string? error = null;
        // Results leave the callback through the captured payload and error variables. A false
        // return yields 401 whatever they hold.
        var authorized = _ios.WithSetupAuthorization(authorization, () =>
        {
            var profile = _banks.Profiles.Find(bankId);
            if (profile == null)
            {
                error = "unknown_bank";
                return;
            }
            if (!_banks.IsEnabled(profile.Id))
            {
                error = "bank_disabled";
                return;
            }
            // Each call gets a fresh GUID event id. app is always sent empty, and triggered_at
            // uses the round-trip "O" format in UTC.
            payload = new
            {
                event_id = Guid.NewGuid().ToString("D"),
                bank_id = profile.Id,
                title = string.IsNullOrEmpty(title) ? profile.Name : title,
                app = "",
                body,
                triggered_at = _utcNow().ToUniversalTime().ToString(
                    "O", CultureInfo.InvariantCulture),
                test = _ios.ShortcutTestMode
            };
        });
        // The payload is serialized once; that string is both size-checked and returned as the
        // body field.
        var serialized = payload == null ? null : JsonConvert.SerializeObject(payload);
        if (!authorized)
        {
            await Reply(context, 401, "invalid_key", cancellationToken);
            return true;
        }
        if (error != null)
            await Reply(context, error == "bank_disabled" ? 423 : 400, error, cancellationToken);
        else if (Encoding.UTF8.GetByteCount(serialized!) > MaximumBytes)
            await Reply(context, 413, "body_too_large", cancellationToken,
                new { body = "Текст уведомления слишком велик для отправки. Он не был обрезан или принят как донат." });
        else
            await Send(context, 200, new { status = "prepared", error = (string?)null, payload, body = serialized }, cancellationToken);
        return true;
    }

    private static async Task<JObject> ReadObject(HttpListenerRequest request, CancellationToken cancellationToken)
    {
        // A declared Content-Length over the limit is rejected before reading. A missing or
        // understated length is caught by the running total in the loop.
        if (request.ContentLength64 > MaximumBytes)
            throw new System.IO.InvalidDataException();
        using var memory = new MemoryStream();
        var buffer = new byte[2_048];
        while (true)
        {
            // WaitAsync lets cancellation end the wait even if the stream read does not observe
            // the token.
            var count = await request.InputStream.ReadAsync(buffer.AsMemory(), cancellationToken)
                .AsTask().WaitAsync(cancellationToken);
            if (count == 0) break;
            // For example, with 16000 bytes stored, a further 2048-byte chunk makes 18048, which
            // exceeds 16384 and throws.
            if (memory.Length + count > MaximumBytes) throw new System.IO.InvalidDataException();
            memory.Write(buffer, 0, count);
        }
        // The strict decoder throws on invalid byte sequences instead of substituting characters.
        // MaxDepth 3 bounds nesting.
        using var reader = new JsonTextReader(new StringReader(new UTF8Encoding(false, true)
            .GetString(memory.ToArray()))) { DateParseHandling = DateParseHandling.None, MaxDepth = 3 };
        var load = new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
        };
        var parsed = JObject.Load(reader, load);
        // Any token after the top-level object is treated as invalid input and becomes a 400 in
        // the caller.
        if (reader.Read()) throw new ArgumentException();
        return parsed;
    }

    /// <summary>
    /// The fields member is included only when supplied, so plain rejections carry just status and
    /// error.
    /// </summary>
    private static Task Reply(HttpListenerContext context,
        int status, string error, CancellationToken token, object? fields = null) =>
        Send(context, status, fields == null
            ? new { status = "rejected", error }
            : new { status = "rejected", error, fields }, token);

    /// <summary>
    /// Content-Length is set from the encoded bytes before writing. no-store and nosniff apply to
    /// every reply, successes included.
    /// </summary>
    private static async Task Send(HttpListenerContext context, int status, object data, CancellationToken token)
    {
        var response = context.Response;
        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.Headers["Cache-Control"] = "no-store";
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, token);
    }
}
