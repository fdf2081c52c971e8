/*
 * Runs a loopback HTTP listener that takes notifications posted from an iPhone, checks a bearer
 * key against a stored hash, and hands the requests it accepts on as donations. Each connection is
 * offered first to the setup handler, then to the Shortcut handler, and only then treated as a
 * notification whose reply is written back as JSON. Device settings and one receipt file per event
 * are kept under a private folder and reloaded at construction. Receipts that were saved but never
 * forwarded are queued again on the next Start. One lock, _gate, guards the device state, the
 * receipt map, the listener and the status fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DaltaVo.Models;

namespace DaltaVo.Services;

public sealed partial class IosIntegrationService : IDisposable
{
    public const string NotificationPath = "/api/integrations/ios/notifications";
    /// <summary>
    /// Built from the same host and port that Start registers as the listener prefix, so the two
    /// have to change together.
    /// </summary>
    public const string LocalEndpoint = "http://127.0.0.1:10001" + NotificationPath;
    /// <summary>
    /// 16 * 1024 = 16384 bytes.
    /// </summary>
    private const int MaximumBodyBytes = 16 * 1024;
    private const int MaximumReceipts = 50_000;
    private readonly string _privatePath;
    private readonly DonationService _donations;
    private readonly DonationQueueService _queue;
    private readonly BankIntegrationService _banks;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the event ID in 32-digit "N" form without hyphens, which is the form Validate
    /// returns and the constructor requires.
    /// </summary>
    private readonly Dictionary<string, Receipt> _receipts = new(StringComparer.Ordinal);
    /// <summary>
    /// Allows four requests in flight: RunAsync takes a slot before accepting a connection and
    /// HandleConnectionAsync gives it back in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _connections = new(4);
    private string StatePath => Path.Combine(_privatePath, "device.json");
    private string ReceiptPath(string id) => Path.Combine(_privatePath, "receipts", id + ".json");
    private HttpListener? _listener;
    private CancellationTokenSource? _stop;
    /// <summary>
    /// SetReceiving only lets this be true while the device is enabled; SetEnabled(false) and Stop
    /// clear it.
    /// </summary>
    private bool _receiving;
    private bool _disposed;
    private DeviceState _device = new();
    private DateTime? _lastReceivedUtc;
    private string _lastOutcome = "none";
    private string? _lastError;

    public bool Enabled { get { lock (_gate) return _device.Enabled; } }
    public bool ShortcutTestMode { get { lock (_gate) return _device.ShortcutTestMode; } }
    public IosSetupService Setup { get; }

    internal bool IsSetupAuthorized(string? authorization)
    {
        lock (_gate) return !_disposed && _device.Enabled && Authorized(authorization);
    }

    /// <summary>
    /// The action runs while _gate is held, so the enabled flag and key hash cannot change between
    /// the check and the action. The lock is re-entrant, so the action may call members that lock
    /// _gate again.
    /// </summary>
    internal bool WithSetupAuthorization(string? authorization, Action action)
    {
        lock (_gate)
        {
            if (_disposed || !_device.Enabled || !Authorized(authorization)) return false;
            action();
            return true;
        }
    }

    public IosIntegrationService(string basePath, AppSettings settings, DonationService donationService,
        DonationQueueService queue, BankIntegrationService? banks = null)
        : this(basePath, settings, donationService, queue, banks, null, null) { }

    /// <summary>
    /// A null clock falls back to DateTime.UtcNow. Setup is built before the saved state is read
    /// and is handed this instance.
    /// </summary>
    internal IosIntegrationService(string basePath, AppSettings settings, DonationService donationService,
        DonationQueueService queue, BankIntegrationService? banks, Func<DateTime>? utcNow,
        HttpMessageHandler? setupHandler)
    {
        _privatePath = Path.Combine(basePath, "private", "ios");
        _donations = donationService;
        _queue = queue;
        _banks = banks ?? new BankIntegrationService(basePath, settings, queue);
        Setup = new IosSetupService(basePath, this, _banks, utcNow ?? (() => DateTime.UtcNow), setupHandler);
        // With no file, the default DeviceState applies: disabled, Shortcut test mode on, no key.
        // A file that deserializes to null stops construction.
        if (File.Exists(StatePath))
            _device = JsonConvert.DeserializeObject<DeviceState>(AtomicFile.ReadAllText(StatePath))
                ?? throw new InvalidDataException("Invalid iPhone integration configuration.");
        string receipts = Path.Combine(_privatePath, "receipts");
        if (Directory.Exists(receipts))
            foreach (string path in Directory.EnumerateFiles(receipts, "*.json"))
            {
                Receipt receipt = JsonConvert.DeserializeObject<Receipt>(AtomicFile.ReadAllText(path))
                    ?? throw new InvalidDataException("Invalid iPhone receipt.");
                // Any malformed receipt file aborts construction. Two files holding the same
                // EventId make Add throw.
                if (!Guid.TryParseExact(receipt.EventId, "N", out _)) throw new InvalidDataException("Invalid iPhone receipt ID.");
                _receipts.Add(receipt.EventId, receipt);
                // Status is rebuilt from the receipt with the latest ReceivedUtc. A test receipt
                // with outcome X is shown as "test_X". An error text is kept only when that
                // receipt's outcome is "unknown".
                if (_lastReceivedUtc is null || receipt.ReceivedUtc > _lastReceivedUtc)
                {
                    _lastReceivedUtc = receipt.ReceivedUtc;
                    _lastOutcome = receipt.Test ? "test_" + receipt.Outcome : receipt.Outcome;
                    _lastError = receipt.Outcome == "unknown" ? receipt.Reason : null;
                }
            }
    }

    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // SaveDevice writes the file before replacing _device, so a failed write leaves the
            // in-memory state as it was.
            SaveDevice(_device with { Enabled = enabled });
            if (!enabled) { _receiving = false; Setup.InvalidateKey(); }
        }
        // The tunnel stop runs after the lock is released and is not awaited.
        if (!enabled) Setup.Tunnel.StopAsync();
    }

    public void SetReceiving(bool receiving)
    {
        lock (_gate) _receiving = receiving && _device.Enabled;
    }
    public void SetShortcutTestMode(bool testMode)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            SaveDevice(_device with { ShortcutTestMode = testMode });
        }
    }

    public IosIntegrationStatus GetStatus()
    {
        lock (_gate) return new IosIntegrationStatus(_device.Enabled, _receiving, _device.KeyHash is not null,
            _lastReceivedUtc, _lastOutcome, _lastError, _listener?.IsListening ?? false);
    }

    public string RotateKey()
    {
        // 32 random bytes give 44 Base64 characters with one "=" of padding. Trimming leaves 43
        // URL-safe characters, and with the 7-character prefix the key is 50 characters long. Only
        // its hash is stored, so this return value is the one place the key exists.
        string key = "dx_ios_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=')
            .Replace('+', '-').Replace('/', '_');
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            SaveDevice(_device with { KeyHash = Hash(key) });
            Setup.InvalidateKey();
        }
        return key;
    }

    public void RevokeKey()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // With no hash, Authorized rejects every header.
            SaveDevice(_device with { KeyHash = null });
            Setup.InvalidateKey();
        }
    }

    public void PreviewTest()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_device.Enabled) throw new InvalidOperationException("iPhone integration is disabled.");
            // 10_000 minor units. A fresh GUID gives each preview its own ID.
            _donations.PublishTestDonation(new StructuredDonation { AmountMinor = 10_000, Name = "Тест iPhone",
                Comment = "Проверка алерта. Сбор не увеличивается." }, "ios-test-" + Guid.NewGuid().ToString("N"));
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Repeated calls are no-ops while the listener is running.
            if (_listener?.IsListening == true) return;
            // Untested receipts that were saved but not yet queued are replayed before the port is
            // bound. If Forward throws, Start fails without listening.
            foreach (Receipt receipt in _receipts.Values.Where(x => !x.Forwarded && !x.Test && x.Donation is not null).ToArray())
                Forward(receipt);
            HttpListener listener = new();
            listener.Prefixes.Add("http://127.0.0.1:10001/");
            try { listener.Start(); }
            catch { listener.Close(); _lastError = "listener_unavailable"; throw; }
            _listener = listener;
            // Only listener errors are cleared; an error loaded from a receipt stays.
            if (_lastError is "listener_unavailable" or "listener_failed") _lastError = null;
            _stop = new CancellationTokenSource();
            // Runs in the background without being awaited; RunAsync records its own failures.
            _ = RunAsync(listener, _stop.Token);
        }
    }

    private async Task RunAsync(HttpListener listener, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await _connections.WaitAsync(cancellationToken);
                HttpListenerContext context;
                // If accepting fails, the slot taken just before is released, since no handler
                // will run to release it.
                try { context = await listener.GetContextAsync().WaitAsync(cancellationToken); }
                catch { _connections.Release(); throw; }
                // The handler is not awaited, so up to four connections are served at the same
                // time.
                _ = HandleConnectionAsync(context, cancellationToken);
            }
        }
        catch when (cancellationToken.IsCancellationRequested) { }
        catch { lock (_gate) _lastError = "listener_failed"; }
    }

    private async Task HandleConnectionAsync(HttpListenerContext context, CancellationToken stop)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // Gives each request 10 seconds; the linked token also fires when the service stops.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            // Setup and Shortcut prepare requests are answered there and get no notification reply.
            if (await Setup.TryHandleAsync(context, timeout.Token)) return;
            if (await Setup.Shortcut.TryHandleAsync(context, timeout.Token)) return;
            var reply = await ReceiveAsync(context.Request, timeout.Token);
            // Written as {"outcome":…,"reason":…}, with field_errors added only when the reply
            // carries per-field messages.
            object payload = new { outcome = reply.Outcome, reason = reply.Error };
            if (reply.FieldErrors is not null)
                payload = new { outcome = reply.Outcome, reason = reply.Error,
                    field_errors = reply.FieldErrors };
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
            context.Response.StatusCode = reply.StatusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-store";
            // Tells the client to retry after 5 seconds on 423 and 503.
            if (reply.StatusCode is 423 or 503)
                context.Response.Headers["Retry-After"] = "5";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // A stop answers 503; the 10-second timeout answers 408. Setting the status may throw
            // once the response has started, so that error is ignored.
            try { context.Response.StatusCode = stop.IsCancellationRequested ? 503 : 408; } catch { }
        }
        catch (Exception)
        {
            lock (_gate) _lastError = "request_failed";
            try { context.Response.StatusCode = 503; } catch { }
        }
        finally
        {
            try { context.Response.Close(); } catch { }
            // Runs once per handled connection, which matches the single slot RunAsync took for
            // it.
            _connections.Release();
        }
    }

    /// <summary>
    /// Changes _receipts, so the caller must hold _gate. Receipts already forwarded or with no
    /// donation are skipped, which lets Start replay receipts repeatedly.
    /// </summary>
    private void Forward(Receipt receipt)
    {
        if (receipt.Forwarded || receipt.Donation is null) return;
        Receipt forwarded = receipt with { Forwarded = true };
        if (receipt.Test)
        {
            // A test receipt is marked forwarded before it is published, so if publishing throws
            // it is not tried again.
            SaveReceipt(forwarded);
            _receipts[receipt.EventId] = forwarded;
            _donations.PublishTestDonation(receipt.Donation, "ios-test-" + receipt.EventId);
            return;
        }
        // A normal receipt is queued first and saved afterwards. If the save fails, the next Start
        // queues it again with the same "ios-" key.
        _queue.Enqueue(receipt.Donation, "ios-" + receipt.EventId);
        SaveReceipt(forwarded);
        _receipts[receipt.EventId] = forwarded;
    }

    /// <summary>
    /// Reads _device, so it is called under _gate. The header is limited to 128 characters and must
    /// start with "Bearer " in any case. The remainder is hashed with SHA-256 and compared in fixed
    /// time with the stored hex hash. A stored hash that is not valid hex counts as no match.
    /// </summary>
    private bool Authorized(string? authorization)
    {
        if (_device.KeyHash is null || authorization is null || authorization.Length > 128 ||
            !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        byte[] actual = SHA256.HashData(Encoding.UTF8.GetBytes(authorization[7..]));
        try
        {
            return CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(_device.KeyHash));
        }
        catch (FormatException) { return false; }
    }

    private static Notification Validate(string text)
    {
        // Date strings are left as text, so triggered_at is parsed only by the checks below.
        // Nesting is limited to four levels.
        using var reader = new JsonTextReader(new StringReader(text))
        {
            DateParseHandling = DateParseHandling.None,
            MaxDepth = 4
        };
        JObject json = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        // Any token after the first object, for example a second object, rejects the body.
        if (reader.Read()) throw new ArgumentException("Trailing JSON.");

        // Errors from every field are collected before one PayloadValidationException is thrown,
        // so the client gets all messages at once.
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        string eventId = ReadString(json, "event_id", 36, errors, required: true);
        // Accepts only the hyphenated 36-character UUID form. The return line turns it into the
        // "N" form used for receipt names.
        if (!errors.ContainsKey("event_id") && !Guid.TryParseExact(eventId, "D", out _))
            errors["event_id"] = "Укажите UUID в формате xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx. Для нового уведомления нужен новый UUID.";
        string title = ReadString(json, "title", 500, errors);
        string subtitle = ReadString(json, "subtitle", 1_000, errors);
        string body = ReadString(json, "body", 8_000, errors);
        // The empty-text check runs only when none of the three fields has already failed.
        if (!errors.ContainsKey("title") && !errors.ContainsKey("subtitle") && !errors.ContainsKey("body")
            && string.IsNullOrWhiteSpace(title + subtitle + body))
            errors["body"] = "Передайте текст уведомления в body либо в title или subtitle. Все три поля пусты.";
        string triggeredAt = ReadString(json, "triggered_at", 64, errors, required: true);
        DateTimeOffset parsedTriggeredAt = default;
        // The regex requires an explicit Z or ±hh:mm offset. "2026-10-01T12:34:56" fails, while
        // "2026-10-01T12:34:56+05:00" passes.
        if (!errors.ContainsKey("triggered_at") && (!Regex.IsMatch(
                triggeredAt, @"^\d{4}-\d{2}-\d{2}T.+(?:Z|[+-]\d{2}:\d{2})$", RegexOptions.CultureInvariant)
                || !DateTimeOffset.TryParse(triggeredAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedTriggeredAt)))
            errors["triggered_at"] = "Укажите дату ISO 8601 с часовым поясом, например 2026-10-01T12:34:56+05:00.";
        if (json["test"] is not null && json["test"]!.Type != JTokenType.Boolean)
            errors["test"] = "Выберите тип «Логическое» и значение true или false; текст и null не подходят.";
        // A missing test field means false.
        bool test = json["test"]?.Type == JTokenType.Boolean && (bool)json["test"]!;
        string bankId = ReadString(json, "bank_id", 32, errors);
        // A missing or empty bank_id becomes "kaspi". The length limit of 32 matches the regex:
        // one letter plus up to 31 more characters.
        if (bankId.Length == 0) bankId = "kaspi";
        if (!errors.ContainsKey("bank_id") && !Regex.IsMatch(bankId, "^[a-z][a-z0-9_]{0,31}$"))
            errors["bank_id"] = "Укажите идентификатор банка строчными латинскими буквами, цифрами и знаком подчёркивания; начните с буквы.";
        if (errors.Count != 0) throw new PayloadValidationException(errors);
        // The event ID is not part of the hashed content, so two events with different IDs and the
        // same text share a fingerprint. The time is hashed in UTC, so 12:34:56+05:00 and
        // 07:34:56Z hash the same. For "kaspi" the hashed object has no bank_id field; other banks
        // add it.
        string fingerprint = bankId == "kaspi"
            ? Hash(JsonConvert.SerializeObject(new
            {
                title,
                subtitle,
                body,
                triggered_at = parsedTriggeredAt.ToUniversalTime(),
                test
            }))
            : Hash(JsonConvert.SerializeObject(new
            {
                title,
                subtitle,
                body,
                triggered_at = parsedTriggeredAt.ToUniversalTime(),
                test,
                bank_id = bankId
            }));
        return new(Guid.Parse(eventId).ToString("N"), title, subtitle, body, parsedTriggeredAt, test, fingerprint, bankId);
    }

    /// <summary>
    /// A missing field returns "" and is an error only if required. A non-string token, including
    /// JSON null, is always an error. Otherwise only the first failing check is recorded: an empty
    /// required value, then the length, then a NUL character. The value is returned even when an
    /// error is recorded.
    /// </summary>
    private static string ReadString(JObject json, string name, int maxLength,
        Dictionary<string, string> errors, bool required = false)
    {
        JToken? token = json[name];
        if (token is null)
        {
            if (required) errors[name] = "Добавьте обязательное поле и заполните его текстом.";
            return "";
        }
        if (token.Type != JTokenType.String)
        {
            errors[name] = "Выберите тип «Текст» и передайте строку; число, список, объект и null не подходят.";
            return "";
        }
        string value = (string)token!;
        if (required && value.Length == 0)
            errors[name] = "Заполните обязательное поле: сейчас передана пустая строка.";
        else if (value.Length > maxLength)
            errors[name] = "Текст превышает допустимую длину поля.";
        else if (value.Contains('\0')) errors[name] = "Удалите нулевой символ из текста поля.";
        return value;
    }
    /// <summary>
    /// SHA-256 of the UTF-8 bytes as 64 upper-case hex digits.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private void SaveDevice(DeviceState value)
    {
        AtomicFile.WriteAllText(StatePath, JsonConvert.SerializeObject(value));
        _device = value;
    }

    private void SaveReceipt(Receipt value) => AtomicFile.WriteAllText(ReceiptPath(value.EventId), JsonConvert.SerializeObject(value));

    /// <summary>
    /// Cancelling before closing lets RunAsync tell a stop from a real failure. Every field is
    /// guarded with a null check, so repeated calls do nothing more.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            _receiving = false;
            _stop?.Cancel(); _listener?.Close();
            _listener = null; _stop?.Dispose(); _stop = null;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Stop takes _gate again, which the re-entrant lock allows. Setup is disposed after
            // the lock is released, and only on the first call.
            Stop();
        }
        Setup.Dispose();
    }

    /// <summary>
    /// Loaded from device.json. A new record means disabled, Shortcut test mode on, and no key.
    /// </summary>
    private sealed record DeviceState
    {
        public bool Enabled { get; init; }
        public bool ShortcutTestMode { get; init; } = true;
        public string? KeyHash { get; init; }
    }

    /// <summary>
    /// Stored as receipts/{EventId}.json. Forwarded records whether the donation was handed on, and
    /// Start looks at it.
    /// </summary>
    private sealed record Receipt
    {
        public string EventId { get; init; } = "";
        public string Fingerprint { get; init; } = "";
        public DateTime ReceivedUtc { get; init; }
        public DateTimeOffset TriggeredAt { get; init; }
        public string Outcome { get; init; } = "";
        public string? Reason { get; init; } = "";
        public bool Test { get; init; }
        public bool Forwarded { get; init; }
        public StructuredDonation? Donation { get; init; }
    }

    private sealed record Notification(string EventId, string Title, string Subtitle, string Body,
        DateTimeOffset TriggeredAt, bool Test, string Fingerprint, string BankId);
    /// <summary>
    /// Carries the field-to-message map that Validate builds.
    /// </summary>
    private sealed class PayloadValidationException(IReadOnlyDictionary<string, string> fieldErrors)
        : Exception
    {
        public IReadOnlyDictionary<string, string> FieldErrors { get; } = fieldErrors;
    }
    /// <summary>
    /// StatusCode is written as the HTTP status. Outcome and Error become the outcome and reason
    /// JSON fields.
    /// </summary>
    private sealed record Reply(int StatusCode, string Outcome, string? Error,
        IReadOnlyDictionary<string, string>? FieldErrors = null);
}
