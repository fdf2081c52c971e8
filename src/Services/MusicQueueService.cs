/*
 * Keeps a persisted queue of YouTube music requests and coordinates their playback with browser
 * player clients. Donation events and manual calls go through Enqueue, which deduplicates by
 * receipt id, drops blacklisted videos and lets Advance move the head of the queue into Current.
 * Players poll through Player, which renews a lease, reconciles per-client output state and moves
 * on only when every leased client reports the track finished. An error is recorded for the track
 * only after all leased clients report one. Public members that read or change state take _gate,
 * and changes are written through Save, which also bumps the revision shown in snapshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DaltaVo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

public sealed class MusicQueueService
{
    private readonly string _path;
    /// <summary>
    /// Single lock guarding _state, _outputs, _playing and the timestamps for every public call
    /// after construction.
    /// </summary>
    private readonly object _gate = new();
    private readonly AppSettings _settings;
    private readonly DonationService _donations;
    /// <summary>
    /// Injectable time source; defaults to UTC now and is shared with the lease so tests can
    /// control both.
    /// </summary>
    private readonly Func<DateTime> _clock;
    private readonly PlaybackLease _lease;
    /// <summary>
    /// Per-client progress on the current item, keyed by player client id; kept only in memory and
    /// rebuilt from player events.
    /// </summary>
    private readonly Dictionary<string, OutputPlayback> _outputs = new();
    private State _state;
    /// <summary>
    /// _lastProgressUtc anchors the elapsed-time extrapolation in Elapsed; _lastPersistUtc
    /// throttles progress saves to one per 10 seconds.
    /// </summary>
    private DateTime _lastProgressUtc, _lastPersistUtc;
    /// <summary>
    /// In-memory only, so after a restart no item is reported as playing until a player sends
    /// started or progress.
    /// </summary>
    private bool _playing;
    private long _revision;

    public MusicQueueService(string basePath, AppSettings settings, DonationService donations, Func<DateTime> clock = null)
    {
        _path = Path.Combine(basePath, "private", "music", "queue.json");
        _settings = settings; _donations = donations; _clock = clock ?? (() => DateTime.UtcNow);
        _lease = new PlaybackLease(_clock, 8);
        // A missing file starts an empty queue, but a file that deserializes to null stops
        // construction with an exception.
        _state = File.Exists(_path) ? JsonConvert.DeserializeObject<State>(AtomicFile.ReadAllText(_path)) ?? throw new InvalidDataException("Invalid music queue.") : new State();
        // No player is connected right after startup, so a restored current item goes back to
        // waiting unless it was in error.
        if (_state.Current != null && _state.Current.Status != "error") _state.Current.Status = "waiting";
        _donations.OnNewDonation += OnDonation;
        _donations.DonationRemoved += OnRemoved;
    }

    private void OnRemoved(ChatItem item)
    {
        // Builds the same "donation-" receipt id that Enqueue assigns, so a withdrawn donation
        // removes its own order or skips it if it is playing.
        Command("remove", "donation-" + (item.NotificationId ?? item.Id));
    }
    private void OnDonation(ChatItem item)
    {
        // The amount is converted for threshold checks and may be null, which AcceptsAmount
        // rejects.
        var amount = CurrencyAccounting.ThresholdAmountKzt(item.Amount, item.Currency, _settings);
        if (!_settings.YtEnabled || !AcceptsAmount(_settings, amount)) return;
        var url = DonationService.ExtractYtLink(item.Comment);
        if (!TryVideoId(url, out var id)) return;
        var overlayClock = _donations.DonationOverlayPosition;
        // The overlay position captured now ties the order to this donation's alert, which Ready
        // can require to finish before playback.
        Enqueue(url, item.Name, item.Amount, item.NotificationId ?? item.Id, currency: item.Currency, alertSession: overlayClock.Session, alertSequence: overlayClock.Sequence);
    }
    /// <summary>
    /// With MediaMin 1000, a non-exact setting accepts 1500 and 1000, an exact setting accepts only
    /// 1000, and null or negative amounts never pass.
    /// </summary>
    public static bool AcceptsAmount(AppSettings settings, decimal? amount) => amount is >= 0 && (settings.MediaExactAmount ? amount.Value == settings.MediaMin : amount.Value >= settings.MediaMin);
    public static bool TryVideoId(string url, out string videoId)
    {
        videoId = "";
        // Rejects null or overlong input, relative URIs, non-web schemes and URLs carrying user
        // info before looking at the host.
        if (url is not { Length: <= 2048 } || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || uri.UserInfo.Length != 0) return false;
        var host = uri.Host.ToLowerInvariant(); var path = uri.AbsolutePath.Trim('/').Split('/');
        // For short links the id is the first path segment, e.g. youtu.be/abc → "abc".
        if (host is "youtu.be" or "www.youtu.be") videoId = path[0];
        else if (host is "youtube.com" or "www.youtube.com" or "m.youtube.com" or "music.youtube.com")
        {
            // Covers /shorts/ID-style paths with exactly two segments, or the v query value of
            // /watch; e.g. /watch?t=5&v=ID yields the unescaped ID.
            if (path.Length == 2 && path[0] is "shorts" or "live" or "embed" or "v") videoId = path[1];
            else if (uri.AbsolutePath == "/watch") videoId = uri.Query.TrimStart('?').Split('&').Select(x => x.Split('=', 2)).Where(x => x.Length == 2 && x[0] == "v").Select(x => Uri.UnescapeDataString(x[1])).FirstOrDefault() ?? "";
        }
        // Succeeds only when the extracted id is exactly 11 characters from the letter, digit,
        // underscore and hyphen set.
        return Regex.IsMatch(videoId, "^[A-Za-z0-9_-]{11}\\z", RegexOptions.CultureInvariant);
    }
    public string Enqueue(string url, string requester, decimal amount, string donationId = null, DateTime? notBefore = null, string currency = "KZT", string alertSession = null, long alertSequence = 0)
    {
        if (!TryVideoId(url, out var video)) throw new ArgumentException("Укажите корректную ссылку на видео YouTube.");
        // Validation runs before taking the lock, so bad input never touches state.
        if (requester.Length > 200 || amount < 0 || amount > int.MaxValue) throw new ArgumentException("Некорректные данные заказа.");
        lock (_gate)
        {
            // Manual orders get a random receipt; donation orders get a deterministic one, so
            // redelivered donations hit the check below and return early.
            var receipt = donationId == null ? "manual-" + Guid.NewGuid().ToString("N") : "donation-" + donationId;
            if (_state.Receipts.Contains(receipt)) return receipt;
            // A blacklisted donation still records its receipt so later deliveries are ignored,
            // while a blacklisted manual order is refused outright.
            if ((_settings.MusicBlockedVideoIds ?? new()).Contains(video, StringComparer.Ordinal))
            {
                if (donationId == null) throw new ArgumentException("Этот YouTube-трек находится в чёрном списке.");
                var previousReceipts = _state.Receipts.ToList();
                _state.Receipts.Add(receipt);
                if (_state.Receipts.Count > 10000) _state.Receipts.RemoveRange(0, _state.Receipts.Count - 10000);
                // If saving fails, the receipt list is restored so memory and disk stay in step.
                try { Save(); } catch { _state.Receipts = previousReceipts; throw; }
                return receipt;
            }
            // The 500 cap counts only waiting items; the current track is held separately.
            if (_state.Items.Count >= 500) throw new InvalidOperationException("Очередь музыки заполнена (500 заказов).");
            // The stored URL is rebuilt from the id, so the original link's extra parameters are
            // dropped.
            var item = new MusicItem { Id = receipt, VideoId = video, Url = "https://www.youtube.com/watch?v=" + video };
            item.Requester = string.IsNullOrWhiteSpace(requester) ? "Аноним" : requester;
            item.Amount = amount; item.Currency = currency == "RUB" ? "RUB" : "KZT"; item.Title = "Заказ музыки"; item.Thumbnail = "https://i.ytimg.com/vi/" + video + "/hqdefault.jpg";
            // Both fields start at the configured length clamped to 0..86400; a player may later
            // lower DurationSeconds but never above LimitSeconds.
            item.DurationSeconds = Math.Clamp(_settings.YtDuration, 0, 86400); item.LimitSeconds = Math.Clamp(_settings.YtDuration, 0, 86400);
            item.NotBefore = notBefore ?? _clock();
            item.AlertSession = alertSession; item.AlertSequence = alertSequence;
            _state.Items.Add(item); _state.Receipts.Add(receipt);
            // Only the newest 10000 receipts are kept, oldest dropped first, bounding file size at
            // the cost of forgetting very old ones.
            if (_state.Receipts.Count > 10000) _state.Receipts.RemoveRange(0, _state.Receipts.Count - 10000);
            // Advance may promote this order to Current at once when nothing is playing.
            Advance(); Save();
            return receipt;
        }
    }
    /// <summary>
    /// Purges blacklisted waiting items, then promotes the queue head only when Current is empty,
    /// resetting error and playing flags.
    /// </summary>
    private void Advance()
    {
        RemoveBlockedQueued();
        if (_state.Current != null || _state.Items.Count == 0) return;
        _state.Current = _state.Items[0]; _state.Items.RemoveAt(0); _state.Current.Status = _state.Paused ? "paused" : "waiting"; _state.LastError = null; _playing = false;
    }
    /// <summary>
    /// Purges items blacklisted since they were queued, saving with rollback, and clears the
    /// playing flag once the player lease has lapsed.
    /// </summary>
    public object GetSnapshot() { lock (_gate) { if (_settings.MusicBlockedVideoIds?.Count > 0 && _state.Items.Any(item => _settings.MusicBlockedVideoIds.Contains(item.VideoId, StringComparer.Ordinal))) { var previous = _state.Items.ToList(); RemoveBlockedQueued(); try { Save(); } catch { _state.Items = previous; throw; } } if (!_lease.Active) _playing = false; return Snapshot(); } }
    private bool RemoveBlockedQueued() { var blocked = _settings.MusicBlockedVideoIds; return blocked is { Count: > 0 } && _state.Items.RemoveAll(item => blocked.Contains(item.VideoId, StringComparer.Ordinal)) > 0; }
    /// <summary>
    /// Checks run in priority order: track error, pause, no player, readiness of the current track,
    /// then idle.
    /// </summary>
    public Health GetHealth()
    {
        lock (_gate)
        {
            var count = _state.Items.Count + (_state.Current == null ? 0 : 1);
            if (_state.Current?.Status == "error") return new("Нужен повтор трека", _state.LastError ?? "Заказ сохранён в очереди.", true, count);
            if (_state.Paused) return new("Музыка на паузе", "Продолжите воспроизведение в очереди музыки.", false, count);
            // Missing player is flagged as an error only while orders are waiting.
            if (!_lease.Active) return new("Плеер OBS не подключён", "Добавьте отдельный источник «Музыка» в активную сцену OBS.", count > 0, count);
            var item = _state.Current;
            if (item != null) return Ready(item) ? new(_playing ? "Музыка играет" : "Запуск трека", item.Title + " · " + item.Requester, false, count) : new("Ожидает свой алерт", "Трек запустится после алерта этого доната. Следующие донаты его не задерживают.", false, count);
            return new("Плеер OBS подключён", _settings.YtEnabled ? "Готов принимать заказы музыки." : "Заказ музыки выключен в настройках.", false, 0);
        }
    }
    private object Snapshot() => new { revision = _revision, paused = _state.Paused, volume = _settings.YtVolume, player_connected = _lease.Active, last_error = _state.LastError, current = _state.Current == null ? null : PublicItem(_state.Current), queue = _state.Items.Select(PublicItem).ToArray() };
    /// <summary>
    /// Status precedence is error, then paused, then playing, which applies only to the current
    /// item while a player reports progress.
    /// </summary>
    private object PublicItem(MusicItem item) => new { id = item.Id, video_id = item.VideoId, url = item.Url, requester = item.Requester, amount = item.Amount, currency = item.Currency, title = item.Title, thumbnail = item.Thumbnail, status = item.Status == "error" ? "error" : _state.Paused ? "paused" : ReferenceEquals(item, _state.Current) && _playing ? "playing" : "waiting", duration_seconds = item.DurationSeconds, limit_seconds = item.LimitSeconds, elapsed_seconds = Elapsed(item), not_before_utc = item.NotBefore, ready = Ready(item) };
    /// <summary>
    /// Once PlaybackStarted is set the item stays ready, so the alert check cannot stop a track
    /// midway.
    /// </summary>
    private bool Ready(MusicItem item) => _clock() >= item.NotBefore && (item.PlaybackStarted || !_settings.MusicStartAfterAlert || _donations.OverlayCompleted(item.AlertSession, item.AlertSequence));
    /// <summary>
    /// Adds time since the last progress report, at most 4 s, while actually playing, and caps the
    /// total at the duration or 86400; stored 30 with 10 s since the last report gives 34, or 32 if
    /// the duration is 32.
    /// </summary>
    private double Elapsed(MusicItem item) => Math.Min(item.DurationSeconds > 0 ? item.DurationSeconds : 86400, item.ElapsedSeconds + (ReferenceEquals(item, _state.Current) && _playing && !_state.Paused && _lease.Active ? Math.Clamp((_clock() - _lastProgressUtc).TotalSeconds, 0, 4) : 0));
    public void Command(string action, string id = null) { lock (_gate) {
        switch(action){
            // Freezes the extrapolated elapsed time into the item before pausing, so the position
            // survives the flag change.
            case "pause": if (_state.Current != null) _state.Current.ElapsedSeconds = Elapsed(_state.Current); _state.Paused = true; _playing = false; break;
            // Dropping errored client outputs lets those players try again, and an errored track
            // is reset to waiting with PlaybackStarted cleared so it starts over.
            case "resume": foreach (var clientId in _outputs.Where(row => row.Value.Error != null).Select(row => row.Key).ToArray()) _outputs.Remove(clientId); _state.Paused = false; if (_state.Current?.Status == "error") { _state.Current.Status = "waiting"; _state.Current.PlaybackStarted = false; _state.LastError = null; } Advance(); break;
            case "skip": _state.Current = null; _playing = false; _state.LastError = null; Advance(); break;
            // Receipts are kept, so cleared donation orders are not re-queued if delivered again.
            case "clear": _state.Items.Clear(); _state.Current = null; _playing = false; _state.LastError = null; break;
            // Removing the current item advances to the next; any other id is removed from the
            // queue, and a missing id changes nothing but is still saved.
            case "remove": if (string.IsNullOrEmpty(id)) throw new ArgumentException("Не указан заказ."); if (_state.Current?.Id == id) { _state.Current = null; _playing = false; _state.LastError = null; Advance(); } else _state.Items.RemoveAll(x => x.Id == id); break;
            default: throw new ArgumentException("Неизвестная команда очереди.");
        } Save(); } }
    /// <summary>
    /// Forgets outputs of clients that lost the lease or still track an older item, then advances
    /// when every leased client has finished the current one.
    /// </summary>
    private void ReconcileOutputs()
    {
        var clients = _lease.Clients;
        foreach (var key in _outputs.Keys.Where(key => !clients.Contains(key) || _outputs[key].ItemId != _state.Current?.Id).ToArray()) _outputs.Remove(key);
        if (_state.Current != null && clients.Length > 0 && clients.All(id => _outputs.GetValueOrDefault(id)?.Finished == true))
        {
            _state.Current = null;
            _playing = false;
            _outputs.Clear();
            Advance();
            Save();
        }
    }
    /// <summary>
    /// Gives one client its own view: its private error is shown even while other clients are still
    /// playing and shared state is not yet error.
    /// </summary>
    private object OutputSnapshot(string clientId)
    {
        var snapshot = JObject.FromObject(Snapshot());
        if (_outputs.TryGetValue(clientId, out var output) && output.ItemId == _state.Current?.Id && output.Error != null)
        {
            snapshot["current"]["status"] = "error";
            snapshot["last_error"] = PlayerError(output.Error);
        }
        return snapshot;
    }

    public object Player(string clientId, string action, string itemId, string title, double? duration, double? elapsed, int? errorCode = null)
    {
        // Argument checks run before the lock; invalid input throws instead of returning a
        // snapshot.
        if (!PlaybackLease.ValidClientId(clientId)) throw new ArgumentException("Некорректный ID плеера.");
        if (action is not ("claim" or "heartbeat" or "started" or "progress" or "ended" or "error")) throw new ArgumentException("Неизвестное событие плеера.");
        if (errorCode is < 0 or > 999) throw new ArgumentException("Некорректный код ошибки плеера.");
        lock (_gate)
        {
            // Renewing the lease and reconciling first ensures expired clients cannot hold back a
            // finished track.
            var claimed = _lease.TryAcquire(clientId);
            ReconcileOutputs();
            // Only a lease-holding client reporting on the current item changes state; any other
            // call just receives a snapshot.
            if (claimed && _state.Current is { } playerItem && itemId == playerItem.Id)
            {
                var output = _outputs.GetValueOrDefault(clientId) ?? new OutputPlayback(playerItem.Id);
                if (action == "error")
                {
                    _outputs[clientId] = output with { Error = errorCode ?? 0 };
                    // While any leased client has not errored, this client is told to retry in 4 s
                    // and the track is not marked as failed.
                    if (!_lease.Clients.All(id => _outputs.TryGetValue(id, out var current) && current.Error != null))
                        return new { leaseClaimed = claimed, retryInMilliseconds = 4000, snapshot = OutputSnapshot(clientId) };
                    playerItem.ElapsedSeconds = Elapsed(playerItem);
                    playerItem.Status = "error";
                    _playing = false;
                    _state.LastError = PlayerError(errorCode);
                    Save();
                }
                else if (action == "ended" && playerItem.PlaybackStarted && playerItem.Status != "error")
                {
                    // An end is counted only from a client that started without error;
                    // ReconcileOutputs advances once all clients agree.
                    if (output.Started && output.Error == null) _outputs[clientId] = output with { Finished = true };
                    ReconcileOutputs();
                }
                else if ((action is "started" or "progress") && playerItem.Status != "error" && output.Error == null && !output.Finished && !_state.Paused && Ready(playerItem))
                {
                    _outputs[clientId] = output with { Started = true, Error = null };
                    // Only the first leased client still active updates the item; the rest record
                    // their start but get a snapshot back, avoiding conflicting progress.
                    if (_lease.Clients.FirstOrDefault(id => !_outputs.TryGetValue(id, out var current) || (!current.Finished && current.Error == null)) != clientId)
                        return new { leaseClaimed = claimed, retryInMilliseconds = 4000, snapshot = OutputSnapshot(clientId) };
                    var changed = !playerItem.PlaybackStarted; playerItem.PlaybackStarted = true;
                    if (!string.IsNullOrWhiteSpace(title) && title.Length <= 250 && playerItem.Title != title) { playerItem.Title = title; changed = true; }
                    if (duration is > 0 && double.IsFinite(duration.Value))
                    {
                        // E.g. a reported 412.5 s with a 300 s limit becomes 300, and a tiny
                        // positive value becomes 1.
                        var seconds = Math.Clamp(duration.Value, 1, playerItem.LimitSeconds > 0 ? playerItem.LimitSeconds : 86400);
                        changed |= seconds != playerItem.DurationSeconds; playerItem.DurationSeconds = seconds;
                    }
                    if (elapsed is >= 0 && double.IsFinite(elapsed.Value))
                        playerItem.ElapsedSeconds = Math.Clamp(elapsed.Value, 0, playerItem.DurationSeconds > 0 ? playerItem.DurationSeconds : 86400);
                    _lastProgressUtc = _clock(); _playing = true;
                    // Metadata changes save at once; plain progress saves at most every 10 seconds
                    // to limit disk writes.
                    if (changed || (_clock() - _lastPersistUtc).TotalSeconds >= 10) Save();
                }
            }
            // An unclaimed client gets a zero retry delay.
            return new { leaseClaimed = claimed, retryInMilliseconds = claimed ? 4000 : 0, snapshot = OutputSnapshot(clientId) };
        }
    }
    /// <summary>
    /// Unknown or null codes fall to the generic message, which includes the code when one is
    /// given; every message ends with the same suffix.
    /// </summary>
    private static string PlayerError(int? code) => (code switch
    {
        0 => "Плеер не начал воспроизведение или завис. Проверьте доступ к YouTube и разрешение звука в OBS.",
        2 => "YouTube отклонил ссылку на видео (2).",
        5 => "Ошибка HTML5-плеера YouTube (5). Нажмите «Повторить».",
        100 => "Видео удалено, скрыто или недоступно (YouTube 100).",
        101 or 150 => $"Автор запретил воспроизведение видео во встроенном плеере (YouTube {code}).",
        153 => "YouTube не получил адрес источника (153). В OBS используйте http://localhost:9999/music.html, затем обновите источник.",
        _ => $"YouTube не смог запустить видео{(code != null ? $" ({code})" : "")}. Нажмите «Повторить».",
    }) + " Заказ сохранён; можно повторить или пропустить.";
    /// <summary>
    /// Immutable per-client state, updated by replacing the record with a with-expression.
    /// </summary>
    private record OutputPlayback(string ItemId, bool Started = false, bool Finished = false, int? Error = null);
    public sealed record Health(string Status, string Detail, bool Error, int Orders);
    /// <summary>
    /// If the write throws, the persist time and revision are not updated.
    /// </summary>
    private void Save()
    {
        AtomicFile.WriteAllText(_path, JsonConvert.SerializeObject(_state));
        _lastPersistUtc = _clock();
        _revision++;
    }
    /// <summary>
    /// Shape written to queue.json; Current is kept outside Items, so queue counts exclude it.
    /// </summary>
    private sealed class State
    {
        public MusicItem Current { get; set; }
        public List<MusicItem> Items { get; set; } = new();
        /// <summary>
        /// Receipt ids already handled, used for de-duplication and capped at 10000.
        /// </summary>
        public List<string> Receipts { get; set; } = new();
        public bool Paused { get; set; }
        public string LastError { get; set; }
    }
    private sealed class MusicItem
    {
        public string Id { get; set; } = "";
        public string VideoId { get; set; } = "";
        public string Url { get; set; } = "";
        public string Requester { get; set; } = "";
        public string Currency { get; set; } = "KZT";
        public string Title { get; set; } = "";
        public string Thumbnail { get; set; } = "";
        /// <summary>
        /// The code sets "waiting", "paused" and "error"; "playing" exists only in snapshots.
        /// </summary>
        public string Status { get; set; } = "waiting";
        public decimal Amount { get; set; }
        public double DurationSeconds { get; set; }
        public double LimitSeconds { get; set; }
        public double ElapsedSeconds { get; set; }
        /// <summary>
        /// Set by the first accepted start or progress report; "ended" is ignored until it is true.
        /// </summary>
        public bool PlaybackStarted { get; set; }
        public DateTime NotBefore { get; set; }
        /// <summary>
        /// Alert session and sequence that Ready passes to the donation overlay check when
        /// start-after-alert is enabled.
        /// </summary>
        public string AlertSession { get; set; }
        public long AlertSequence { get; set; }
    }
}
