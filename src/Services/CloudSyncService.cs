/*
 * Keeps this PC and a cloud account in step over authenticated JSON calls. A background loop
 * started by Start syncs settings sections every 30 seconds or when RequestSync signals; in the
 * cloud mode it also pulls donations and game statistics. ConnectAsync, SyncAsync and
 * ResolveSectionAsync run one at a time under _sync. _gate guards the status, the sync state and
 * the credential swap, and Publish raises Changed after each status change. Local donations leave
 * through the queue's relay callback, while donation sends, chat saves and TikTok sends are
 * refused once the connected account differs from the one they were made for.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DaltaVo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

/// <summary>
/// The link between this PC and the cloud account: the connection made with the code from the
/// site, the shared settings sections in both directions, donations forwarded to the account or
/// taken from it, iPhone pairing, game statistics, the stream chat and the TikFinity relay. Bearer
/// JSON over HTTPS; the credential is kept encrypted in private/cloud/connection.dpapi, where the
/// licence renewal reads it too.
/// </summary>
public sealed class CloudSyncService : IDisposable
{
    /// <summary>
    /// Every request goes to this origin, and a stored credential saved for any other origin is
    /// ignored.
    /// </summary>
    public const string Origin = "https://stream-hub.example";
    private readonly string _basePath;
    private readonly AppSettings _settings;
    private readonly DonationQueueService _queue;
    private readonly ICloudSettingsAdapter _adapter;
    private readonly HttpClient _http;
    /// <summary>
    /// Encrypt and decrypt the stored credential; the internal constructor lets other functions be
    /// passed in.
    /// </summary>
    private readonly Func<byte[], byte[]> _protect, _unprotect;
    /// <summary>
    /// _sync lets only one connect or settings sync run at a time; _signal starts empty and wakes
    /// the loop early.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1), _signal = new(0);
    /// <summary>
    /// Guards _status, _state and _credential between the loop, the queue's relay callback and UI
    /// callers.
    /// </summary>
    private readonly object _gate = new();
    private CloudLicenseRenewalService.Credential? _credential;
    private SyncState _state;
    private CloudSyncStatus _status;
    private CancellationTokenSource? _stop;
    private Task? _worker, _tiktok;
    /// <summary>
    /// When LatestGamingState was last set; LatestStateAge counts from it.
    /// </summary>
    private DateTimeOffset? _gamingAt;

    public event Action? Changed;
    public CloudSyncStatus Status { get { lock (_gate) return _status; } }
    public bool RelayOnly { get; }
    /// <summary>
    /// The relay edition always forwards; otherwise the saved choice decides.
    /// </summary>
    public bool ForwardLocalDonations { get { lock (_gate) return RelayOnly || _state.Forward; } }
    /// <summary>False while the main window has stopped the intake: the account's donations wait in the cloud.</summary>
    public bool Receiving { get; set; } = true;
    public int RelayPending => _queue.RelayPending;
    public string? RelayError => _queue.RelayError;
    public JObject? LatestGamingState { get; private set; }
    /// <summary>
    /// The field is read once, so an update can't change it between the null check and the
    /// subtraction.
    /// </summary>
    public TimeSpan? LatestStateAge { get { var at = _gamingAt; return at is null ? null : DateTimeOffset.UtcNow - at.Value; } }
    private string CredentialPath => Path.Combine(_basePath, "private", "cloud", "connection.dpapi");
    private string StatePath => Path.Combine(_basePath, "private", "cloud", "sync.json");

    public CloudSyncService(string basePath, AppSettings settings, DonationQueueService queue, ICloudSettingsAdapter adapter, bool relayOnly)
        : this(basePath, settings, queue, adapter, relayOnly, new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false },
            CloudCredentialProtection.Protect, CloudCredentialProtection.Unprotect) { }

    internal CloudSyncService(string basePath, AppSettings settings, DonationQueueService queue, ICloudSettingsAdapter adapter, bool relayOnly,
        HttpMessageHandler handler, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _basePath = basePath; _settings = settings; _queue = queue; _adapter = adapter; RelayOnly = relayOnly;
        _protect = protect; _unprotect = unprotect;
        // Each call has a 15-second timeout and a 1 MiB cap on the buffered reply; the public
        // constructor's handler turns off redirects and cookies.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 1024 * 1024 };
        // A missing state file, or one that deserialises to null, starts with empty state.
        _state = File.Exists(StatePath) ? JsonConvert.DeserializeObject<SyncState>(AtomicFile.ReadAllText(StatePath)) ?? new SyncState() : new SyncState();
        // An unreadable credential (another Windows user, a copied folder) counts as not connected.
        try { _credential = ReadCredential(); } catch (Exception ex) { AppLog.Error("cloud-credential", ex); }
        // The status starts offline; a successful pass of the loop sets Online.
        _status = new CloudSyncStatus(_credential is not null, false, _credential is null ? "Облако не подключено" : "Облако подключено · ждём синхронизации", _credential?.AccountId ?? "", [], null);
        // Donations are forwarded while the relay edition runs or the user chose forwarding; the
        // account is taken when each donation is queued.
        _queue.AttachRelay(() => { lock (_gate) return (RelayOnly || _state.Forward) ? _credential?.AccountId : null; }, SendDonationAsync);
    }

    /// <summary>Starts the background sync and the TikFinity relay. Later calls do nothing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // A set _stop means the tasks are running; Dispose cancels it without clearing it, so
            // Start after Dispose also does nothing.
            if (_stop is not null) return;
            _stop = new CancellationTokenSource();
            var stop = _stop.Token;
            _worker = Task.Run(() => RunAsync(stop));
            // The relay gets callbacks to read TikTok state and send events, and stops with the
            // same token.
            _tiktok = Task.Run(() => new TikFinityRelay(TikTokStateAsync, SendTikTokAsync).RunAsync(stop));
        }
        Publish(Status with { Running = true });
    }

    /// <summary>Asks the background loop for a sync now; returns at once.</summary>
    public void RequestSync() { if (_signal.CurrentCount == 0) _signal.Release(); }

    private async Task RunAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // Cancellation ends the loop; any other failure is logged, shown as offline and
            // retried on the next pass.
            try
            {
                // Without a credential the loop only waits, so a later connect is picked up on the
                // next pass.
                if (_credential is not null)
                {
                    await SyncAsync(stop);
                    // Pulling and statistics run only in the cloud mode; with Receiving false,
                    // donations stay in the cloud while settings still sync.
                    if (_settings.ConnectionMode == "cloud") { if (Receiving) await PullDonationsAsync(stop); await RefreshGamingAsync(stop); }
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception ex) { AppLog.Error("cloud-sync", ex); Publish(Status with { Online = false, Message = "Облако недоступно · повторим автоматически" }); }
            // Waits 30 seconds or until RequestSync releases the signal; cancellation ends the
            // loop.
            try { await _signal.WaitAsync(TimeSpan.FromSeconds(30), stop); } catch (OperationCanceledException) { break; }
        }
    }

    public async Task ConnectAsync(string code, bool takeCloud, CancellationToken token)
    {
        code = (code ?? "").Trim();
        // After trimming, a code is 6 to 64 letters, digits or hyphens; a null code becomes empty
        // and fails here.
        if (!Regex.IsMatch(code, "^[A-Za-z0-9-]{6,64}$")) throw new ArgumentException("Введите код Windows с сайта: буквы и цифры без пробелов.");
        // Sent with no owner, so no Authorization header; the installation id ties the connection
        // to this PC.
        var (status, json) = await CallAsync(HttpMethod.Post, "/api/desktop/connect", new JObject { ["code"] = code, ["installation_id"] = _queue.InstallationId }, token, null);
        if (status is HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.Gone)
            throw new ArgumentException("Код не подошёл или устарел. Получите новый код на сайте.");
        Require(status);
        // Missing fields become empty strings, which the checks below reject.
        var owner = new CloudLicenseRenewalService.Credential((string?)json["account_id"] ?? "", (string?)json["token"] ?? "");
        // The account id must be 1 to 20 digits without a leading zero, and the token exactly 43
        // letters, digits, underscores or hyphens.
        if (!Regex.IsMatch(owner.AccountId, "^[1-9][0-9]{0,19}$") || !Regex.IsMatch(owner.Token, "^[A-Za-z0-9_-]{43}$"))
            throw new InvalidDataException("Облако вернуло неполные данные подключения. Повторите позже.");
        // Donations still waiting for another account would otherwise be sent to this one.
        if (_queue.HasForeignRelay(owner.AccountId))
            throw new InvalidDataException("Сначала дождитесь отправки донатов прежнего аккаунта, затем подключите новый.");
        // Holding _sync keeps the background sync from running on the old state while it is
        // replaced.
        await _sync.WaitAsync(token);
        try
        {
            // The plain bytes are zeroed after encryption even when the write fails.
            var raw = Encoding.UTF8.GetBytes(new JObject { ["Origin"] = Origin, ["AccountId"] = owner.AccountId, ["Token"] = owner.Token }.ToString(Formatting.None));
            try { AtomicFile.WriteAllText(CredentialPath, Convert.ToBase64String(_protect(raw))); }
            finally { CryptographicOperations.ZeroMemory(raw); }
            // A new account starts with no agreed values, revisions or cursor; only the forwarding
            // choice carries over.
            lock (_gate) { _credential = owner; _state = new SyncState { Forward = _state.Forward }; }
            SaveState();
            Publish(Status with { Connected = true, AccountId = owner.AccountId, Conflicts = [], Message = "Облако подключено · синхронизируем настройки" });
            // The first sync takes one side whole, the cloud or this PC, as takeCloud says.
            await SyncCoreAsync(takeCloud ? FirstSync.TakeCloud : FirstSync.TakeLocal, token);
        }
        finally { _sync.Release(); }
    }

    public async Task SetForwardingAsync(bool enabled, CancellationToken token)
    {
        // The relay edition always forwards, so there is nothing to store.
        if (RelayOnly) return;
        Require((await CallAsync(HttpMethod.Post, "/api/desktop/forwarding", new JObject { ["enabled"] = enabled }, token)).Status);
        // The local choice changes only after the cloud accepted it.
        lock (_gate) _state.Forward = enabled;
        SaveState();
        Publish(Status);
    }

    private async Task SendDonationAsync(DonationQueueService.PendingDonation entry, CancellationToken token)
    {
        // Only structured donations can be forwarded.
        var donation = entry.Donation ?? throw new InvalidDataException("Donation is not structured.");
        // Read once so the check and the request use the same credential.
        var owner = _credential;
        // The account the donation was queued for must still be the connected one.
        if (owner is null || owner.AccountId != entry.RelayAccountId) throw new IOException("Аккаунт облака сменился.");
        // The queue entry's id and capture time go with the donation fields.
        Require((await CallAsync(HttpMethod.Post, "/api/desktop/donations", new JObject
        {
            ["id"] = entry.Id, ["installation_id"] = _queue.InstallationId, ["captured_at"] = entry.CapturedAt,
            ["donation"] = new JObject { ["name"] = donation.Name, ["comment"] = donation.Comment, ["amount_minor"] = donation.AmountMinor, ["currency"] = donation.Currency, ["bank_id"] = donation.BankId, ["source"] = donation.Source }
        }, token, owner)).Status);
        // A successful send shows the cloud is reachable.
        Publish(Status with { Online = true });
    }

    /// <summary>In the "cloud" mode the account's donations are alerted here, once each.</summary>
    private async Task PullDonationsAsync(CancellationToken token)
    {
        long cursor; lock (_gate) cursor = _state.Cursor;
        // Asks only for donations after the highest id already queued.
        var (status, json) = await CallAsync(HttpMethod.Get, "/api/desktop/donations?after=" + cursor + "&installation_id=" + _queue.InstallationId, null, token);
        Require(status);
        foreach (var row in json["donations"] as JArray ?? [])
        {
            var id = (long)row["id"]!;
            // Each donation is queued under "cloud-" plus its cloud id, with the currency
            // defaulting to KZT when missing.
            _queue.Enqueue(new StructuredDonation { Name = (string?)row["name"] ?? "", Comment = (string?)row["comment"] ?? "", AmountMinor = (long)row["amount_minor"]!, Currency = (string?)row["currency"] ?? "KZT", BankId = (string?)row["bank_id"], Source = "daltavo_cloud", SourceIsNotification = true }, "cloud-" + id);
            // Max keeps the cursor from moving back on an out-of-order row; saving after each row
            // keeps the file up to the last queued donation.
            lock (_gate) _state.Cursor = Math.Max(_state.Cursor, id);
            SaveState();
        }
    }

    internal Task SyncAsync(CancellationToken token) => LockedAsync(() => SyncCoreAsync(FirstSync.None, token), token);

    public Task ResolveSectionAsync(string section, bool keepLocal, CancellationToken token) => LockedAsync(async () =>
    {
        // Both sides are read afresh, so the choice applies to their current values.
        var local = _adapter.Capture();
        var remote = await RemoteSectionsAsync(token);
        // A section missing on either side can't be resolved this way.
        if (!local.TryGetValue(section, out var value) || !remote.TryGetValue(section, out var cloud)) throw new ArgumentException("Раздел больше не в конфликте.");
        // Keeping local pushes it against the cloud's current revision; taking the cloud applies
        // its value; either gives false when the other side moved again.
        bool done = keepLocal ? await PushAsync(section, value, cloud.Revision, token) : Apply(section, value, cloud);
        if (!done) throw new InvalidOperationException("Раздел снова изменился. Повторите выбор.");
        SaveState();
        // Only this section leaves the conflict list; the others remain.
        Publish(Status with { Conflicts = Status.Conflicts.Where(x => x != section).ToArray(), Message = "Выбранная версия сохранена" });
    }, token);

    private async Task LockedAsync(Func<Task> action, CancellationToken token)
    {
        // Checked before waiting, so calls without a connection fail at once.
        if (_credential is null) throw new InvalidOperationException("Подключите облако.");
        await _sync.WaitAsync(token);
        try { await action(); } finally { _sync.Release(); }
    }

    /// <summary>
    /// Each section is compared with the value both sides last agreed on: a side that changed
    /// since wins, and a section changed on both sides to different values is a conflict for the
    /// user to resolve. The first sync after connecting takes one side whole.
    /// </summary>
    private async Task SyncCoreAsync(FirstSync first, CancellationToken token)
    {
        var local = _adapter.Capture();
        var remote = await RemoteSectionsAsync(token);
        var conflicts = new List<string>();
        // Sections from both sides in ordinal order, so each pass goes through them the same way.
        foreach (var section in local.Keys.Union(remote.Keys).Order(StringComparer.Ordinal))
        {
            local.TryGetValue(section, out var mine);
            remote.TryGetValue(section, out var cloud);
            // A section with no local value is left alone, even when the cloud has it.
            if (mine is null) continue;
            bool known = _state.Base.TryGetValue(section, out var agreed);
            // TakeCloud applies every section the cloud has; a local-only section falls to the
            // rules below, where with no agreed value it counts as changed here and is pushed with
            // revision 0.
            if (first == FirstSync.TakeCloud && cloud is not null) { Apply(section, mine, cloud); continue; }
            // TakeLocal pushes every local section against the cloud's revision, or 0 when the
            // cloud lacks it; a refused push is not marked as a conflict here.
            if (first == FirstSync.TakeLocal) { await PushAsync(section, mine, cloud?.Revision ?? 0, token); continue; }
            bool localChanged = !known || !JToken.DeepEquals(mine, agreed);
            // Example with agreed value A at revision 5: local B and cloud still at 5 pushes B;
            // local A and cloud at 6 applies the cloud value; local B and cloud at 6 holding C is
            // a conflict.
            bool cloudChanged = cloud is not null && (!known || cloud.Revision != _state.Revisions.GetValueOrDefault(section));
            // Equal values on both sides become the agreed value whatever changed; a push refused
            // because the cloud revision moved meanwhile is also a conflict.
            if (cloud is not null && JToken.DeepEquals(mine, cloud.Value)) { _state.Base[section] = mine; _state.Revisions[section] = cloud.Revision; }
            else if (localChanged && cloudChanged) conflicts.Add(section);
            else if (cloudChanged) Apply(section, mine, cloud!);
            else if (localChanged && !await PushAsync(section, mine, cloud?.Revision ?? 0, token)) conflicts.Add(section);
        }
        // Saved once after all sections, so this pass's agreed values survive a restart.
        SaveState();
        Publish(Status with { Online = true, Conflicts = conflicts.ToArray(), LastSync = DateTimeOffset.UtcNow, Message = conflicts.Count == 0 ? "Облако подключено · настройки синхронизированы" : "Есть разделы, изменённые и здесь, и на сайте: выберите версию" });
    }

    private bool Apply(string section, JToken mine, Remote cloud)
    {
        // The adapter may refuse the value; then nothing is recorded.
        if (!_adapter.TryApply(section, mine, cloud.Value)) return false;
        // The agreed value is what the adapter holds after applying, so a value it stores
        // differently doesn't count as a local change next time.
        _state.Base[section] = _adapter.Capture()[section].DeepClone();
        _state.Revisions[section] = cloud.Revision;
        return true;
    }

    private async Task<bool> PushAsync(string section, JToken mine, long revision, CancellationToken token)
    {
        // The revision sent is the one this push is based on; the cloud answers 409 when its own
        // differs.
        var (status, json) = await CallAsync(HttpMethod.Put, "/api/desktop/settings/" + Uri.EscapeDataString(section), new JObject { ["value"] = mine.DeepClone(), ["revision"] = revision }, token);
        if (status == HttpStatusCode.Conflict) return false;
        Require(status);
        _state.Base[section] = mine.DeepClone();
        // The cloud returns the new revision, which becomes the agreed one.
        _state.Revisions[section] = (long)json["revision"]!;
        return true;
    }

    private async Task<Dictionary<string, Remote>> RemoteSectionsAsync(CancellationToken token)
    {
        var (status, json) = await CallAsync(HttpMethod.Get, "/api/desktop/settings", null, token);
        Require(status);
        // Each entry carries a value and a revision; a missing sections object gives an empty map.
        return (json["sections"] as JObject ?? []).Properties().ToDictionary(p => p.Name, p => new Remote(p.Value["value"]!, (long)p.Value["revision"]!));
    }

    public async Task<JObject> PairIphoneAsync(CancellationToken token)
    {
        var (status, json) = await CallAsync(HttpMethod.Post, "/api/desktop/iphone/pair", new JObject(), token);
        Require(status);
        return json;
    }

    /// <summary>
    /// The QR lives as long as the cloud said, less the time the answer took to arrive.
    /// </summary>
    public static (string Url, TimeSpan Lifetime) ValidateIphonePair(JObject payload, TimeSpan elapsed)
    {
        // A missing or non-string url becomes empty and then fails the URI check.
        var url = payload["url"]?.Type == JTokenType.String ? (string)payload["url"]! : "";
        if (url.Length > 2048 || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Облако вернуло неверную ссылку для iPhone.");
        // expires_in must be an integer from 1 to 3600 seconds.
        if (payload["expires_in"]?.Type != JTokenType.Integer || (long)payload["expires_in"]! is < 1 or > 3600)
            throw new InvalidDataException("Облако вернуло неверный срок QR.");
        // Example: expires_in 300 with 2 seconds elapsed leaves 298 seconds.
        var lifetime = TimeSpan.FromSeconds((long)payload["expires_in"]!) - elapsed;
        if (lifetime <= TimeSpan.Zero) throw new InvalidDataException("QR уже истёк. Создайте новый.");
        return (url, lifetime);
    }

    /// <summary>Network failures come out as IOException, which the studio answers with 503.</summary>
    public async Task CheckGamingAsync(string provider, CancellationToken token)
    {
        // The saved statistics config goes along with the provider.
        var config = new GamingSettings(_basePath).Read()["config"]!;
        var (status, json) = await CallAsync(HttpMethod.Post, "/api/desktop/gaming/check", new JObject { ["provider"] = provider, ["config"] = config }, token);
        // Rate limiting gets its own message; other failures go through Require.
        if (status == HttpStatusCode.TooManyRequests) throw new InvalidOperationException("Статистику проверяли недавно. Повторите через минуту.");
        Require(status);
        LatestGamingState = json; _gamingAt = DateTimeOffset.UtcNow;
    }

    private async Task RefreshGamingAsync(CancellationToken token)
    {
        var (status, json) = await CallAsync(HttpMethod.Get, "/api/desktop/gaming", null, token);
        // Non-OK answers keep the last statistics and their time.
        if (status == HttpStatusCode.OK) { LatestGamingState = json; _gamingAt = DateTimeOffset.UtcNow; }
    }

    public async Task<JObject> GetChatAsync(CancellationToken token) => await ChatCallAsync(HttpMethod.Get, "/api/desktop/chat", null, null, token);

    public Task<JObject> SaveChatAsync(JObject value, long revision, string account, CancellationToken token) =>
        ChatCallAsync(HttpMethod.Put, "/api/desktop/chat", new JObject { ["value"] = value, ["revision"] = revision }, account, token);

    public Task<JObject> ChatLinkAsync(string account, CancellationToken token) => ChatCallAsync(HttpMethod.Post, "/api/desktop/chat/link", new JObject(), account, token);

    public Task CloseChatAsync(string account, CancellationToken token) => ChatCallAsync(HttpMethod.Post, "/api/desktop/chat/close", new JObject(), account, token);

    /// <summary>
    /// A call made for one account is refused once another is connected, so a form loaded for one
    /// account is never saved to the next.
    /// </summary>
    private async Task<JObject> ChatCallAsync(HttpMethod method, string path, JObject? body, string? account, CancellationToken token)
    {
        var owner = _credential ?? throw new InvalidOperationException("Подключите облако.");
        // A null account skips the check, as GetChatAsync does.
        if (account is not null && account != owner.AccountId) throw new InvalidOperationException("Аккаунт облака сменился. Откройте окно заново.");
        var (status, json) = await CallAsync(method, path, body, token, owner);
        // 409 means the chat settings changed on the site since they were loaded.
        if (status == HttpStatusCode.Conflict) throw new InvalidOperationException("Настройки чата изменились на сайте. Откройте окно заново.");
        if (status == HttpStatusCode.BadRequest) throw new ArgumentException((string?)json["error"] ?? "Проверьте настройки чата.");
        Require(status);
        // The account id is added to the reply so the caller can pass it back when saving.
        json["_account_id"] = owner.AccountId;
        return json;
    }

    private async Task<JObject> TikTokStateAsync(CancellationToken token)
    {
        var owner = _credential ?? throw new InvalidOperationException("Cloud is not connected.");
        var (status, json) = await CallAsync(HttpMethod.Get, "/api/desktop/tiktok", null, token, owner);
        Require(status);
        // The relay gets the account id with the state and passes it back to SendTikTokAsync.
        json["_account_id"] = owner.AccountId;
        return json;
    }

    private async Task<JObject> SendTikTokAsync(JObject body, string account, CancellationToken token)
    {
        var owner = _credential;
        // Events read for one account are refused once another is connected.
        if (owner is null || owner.AccountId != account) throw new IOException("Аккаунт облака сменился.");
        var (status, json) = await CallAsync(HttpMethod.Post, "/api/desktop/tiktok/events", body, token, owner);
        Require(status);
        return json;
    }

    private async Task<(HttpStatusCode Status, JObject Body)> CallAsync(HttpMethod method, string path, JObject? body, CancellationToken token) =>
        await CallAsync(method, path, body, token, _credential ?? throw new InvalidOperationException("Подключите облако."));

    private async Task<(HttpStatusCode Status, JObject Body)> CallAsync(HttpMethod method, string path, JObject? body, CancellationToken token, CloudLicenseRenewalService.Credential? owner)
    {
        using var request = new HttpRequestMessage(method, Origin + path);
        // Without an owner, no Authorization header is sent.
        if (owner is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", owner.Token);
        if (body is not null) request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
        // Network failures become IOException and bad JSON InvalidDataException, the types the
        // callers handle.
        try
        {
            using var response = await _http.SendAsync(request, token);
            var text = await response.Content.ReadAsStringAsync(token);
            // A 401 on an authenticated call marks the status offline with a reconnect message;
            // the code is still returned to the caller.
            if (response.StatusCode == HttpStatusCode.Unauthorized && owner is not null)
                Publish(Status with { Online = false, Message = "Облако отклонило подключение. Подключите аккаунт заново кодом с сайта." });
            // An empty body becomes an empty object, so callers can index into it.
            return (response.StatusCode, text.Length == 0 ? new JObject() : JObject.Parse(text));
        }
        catch (HttpRequestException ex) { throw new IOException("Облако недоступно.", ex); }
        catch (JsonException ex) { throw new InvalidDataException("Облако вернуло неверный ответ.", ex); }
    }

    private static void Require(HttpStatusCode status)
    {
        // Any status outside 200–299 becomes an IOException carrying the code.
        if ((int)status is < 200 or > 299) throw new IOException("Облако ответило " + (int)status + ".");
    }

    private CloudLicenseRenewalService.Credential? ReadCredential()
    {
        // No file means not connected; a file that fails to decrypt throws to the constructor,
        // which logs it.
        if (!File.Exists(CredentialPath)) return null;
        var raw = _unprotect(Convert.FromBase64String(AtomicFile.ReadAllText(CredentialPath)));
        try
        {
            var json = JObject.Parse(Encoding.UTF8.GetString(raw));
            // A credential saved for another origin counts as not connected.
            return (string?)json["Origin"] == Origin ? new((string?)json["AccountId"] ?? "", (string?)json["Token"] ?? "") : null;
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Serialised under the lock and written outside it, so the lock isn't held during file I/O.
    /// </summary>
    private void SaveState() { string text; lock (_gate) text = JsonConvert.SerializeObject(_state); AtomicFile.WriteAllText(StatePath, text); }

    private void Publish(CloudSyncStatus next)
    {
        lock (_gate) _status = next;
        // A failing Changed handler is logged, so it can't break the sync or send that published.
        try { Changed?.Invoke(); } catch (Exception ex) { AppLog.Error("cloud-changed", ex); }
    }

    public void Dispose()
    {
        lock (_gate) _stop?.Cancel();
        // Waits up to 3 seconds for both tasks; their exceptions and a timeout are ignored before
        // the client is disposed.
        try { Task.WhenAll(new[] { _worker, _tiktok }.OfType<Task>()).Wait(TimeSpan.FromSeconds(3)); } catch { }
        _http.Dispose();
    }

    /// <summary>
    /// None is the ordinary comparison; the other two are used only by ConnectAsync's first sync.
    /// </summary>
    private enum FirstSync { None, TakeCloud, TakeLocal }
    private sealed record Remote(JToken Value, long Revision);
    private sealed class SyncState
    {
        public bool Forward { get; set; }
        /// <summary>
        /// The highest cloud donation id already queued; the next pull asks for ids after it.
        /// </summary>
        public long Cursor { get; set; }
        /// <summary>
        /// The value both sides last agreed on, per section.
        /// </summary>
        public Dictionary<string, JToken> Base { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// The cloud revision at that agreement, per section; a missing entry reads as 0.
        /// </summary>
        public Dictionary<string, long> Revisions { get; set; } = new(StringComparer.Ordinal);
    }
}
