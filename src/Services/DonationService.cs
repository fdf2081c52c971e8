/*
 * Turns donation notifications, either parsed from text or already structured, into chat history
 * rows, running totals, goal and stats files, and overlay events for polling widget clients. Each
 * commit holds _processLock and goes through CommitDonation: the ledger records the row, the
 * native accumulator and the settings projection are refreshed, listeners are told, speech is
 * built, and an alert is published. Overlay events sit in a sequence-numbered ring of at most 512
 * entries guarded by _overlayLock, and clients read it with GetOverlayEvents. One client at a time
 * holds the audio lease and reports what it has played and finished, and ControlAlerts pauses or
 * skips alerts against a revision counter. Locks nest in one order: _processLock, then
 * _historyLock or _overlayLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using NAudio.Wave;
using System.Linq;
using DaltaVo.Models;

namespace DaltaVo.Services
{
    public class DonationService
    {
        readonly string _basePath;
        readonly AppSettings _settings;
        public AppSettings Settings { get { return _settings; } }
        /// <summary>
        /// Guards swaps of the ChatHistory reference and its mirror to chat_history.json, so
        /// snapshots never see a half-made replacement.
        /// </summary>
        readonly object _historyLock = new object();
        /// <summary>
        /// Serializes every ledger change (commit, removal, reset, block list, goal edit) and the
        /// projections that read the ledger.
        /// </summary>
        readonly object _processLock = new object();
        /// <summary>
        /// Per-currency totals built from history rows. It is rebuilt from scratch after removals
        /// and emptied on clears.
        /// </summary>
        readonly CurrencyAccumulator _native = new CurrencyAccumulator();
        readonly WidgetLedger _widgets;
        /// <summary>
        /// Replaced as a whole object and read and written through Volatile, so lock-free readers
        /// see either the old options or the new ones.
        /// </summary>
        CurrencyOptions _accounting;
        public CurrencyOptions AccountingOptions { get { return System.Threading.Volatile.Read(ref _accounting); } }
        readonly object _overlayLock = new object(); // guards _overlayEvents
        readonly List<DonationData> _overlayEvents = new List<DonationData>(); // accessed under _overlayLock
        long _overlaySequence; // current client-visible sequence, under _overlayLock
        /// <summary>
        /// Maps a chat row id to the id of its overlay event, so RemoveDonation can retract an
        /// alert that is still in the ring.
        /// </summary>
        readonly Dictionary<string, string> _donationOverlayIds = new Dictionary<string, string>();
        /// <summary>
        /// Highest sequence that every current audio client has acknowledged. It only moves upward,
        /// through Math.Max.
        /// </summary>
        long _overlayCompleted;
        /// <summary>
        /// Sequence of the last committed donation's alert, or 0 when publishing failed. It is read
        /// without a lock by DonationOverlayPosition.
        /// </summary>
        long _lastDonationOverlaySequence;
        /// <summary>
        /// New for each service instance. Clients that present a different session get no
        /// acknowledgements recorded, and OverlayCompleted treats their events as done.
        /// </summary>
        readonly string _overlaySession = Guid.NewGuid().ToString("N");
        readonly PlaybackLease _audioLease = new PlaybackLease();
        /// <summary>
        /// Last sequence each lease client reported as finished. Entries for clients that left the
        /// lease are pruned in UpdateOverlayCompletion.
        /// </summary>
        readonly Dictionary<string, long> _outputCompleted = new Dictionary<string, long>();
        /// <summary>
        /// Sequence each lease client reports as playing right now. Skip commands may only target
        /// one of these.
        /// </summary>
        readonly Dictionary<string, long> _outputPlaying = new Dictionary<string, long>();
        bool _alertsPaused;
        /// <summary>
        /// Bumped after every accepted ControlAlerts command. Callers must echo the current value,
        /// so a command built on stale state is refused.
        /// </summary>
        long _alertRevision;
        /// <summary>
        /// Acknowledged position captured when a pause begins. Clients that poll without a session
        /// skip events up to it.
        /// </summary>
        long? _alertResumeAfter;
        public (string Session, long Sequence) DonationOverlayPosition { get { return (_overlaySession, _lastDonationOverlaySequence); } }
        public (string Session, long Sequence) OverlayPosition { get { lock (_overlayLock) return (_overlaySession, _overlaySequence); } }
        /// <summary>
        /// True when the session is foreign, when the sequence is already acknowledged, or when
        /// alerts are not paused and no client holds the lease. For example, with completed at 5,
        /// an active lease and no pause, sequence 6 is false.
        /// </summary>
        public bool OverlayCompleted(string session, long sequence)
        { lock (_overlayLock) { UpdateOverlayCompletion(); return session != _overlaySession || sequence <= _overlayCompleted || (!_alertsPaused && !_audioLease.Active); } }
        /// <summary>
        /// playingSeq is the lowest sequence any current lease client reports playing, or null when
        /// none does.
        /// </summary>
        public object AlertPlayback
        { get { lock (_overlayLock) { long[] playing = _audioLease.Clients.Where(_outputPlaying.ContainsKey).Select(id => _outputPlaying[id]).ToArray(); return new { paused = _alertsPaused, revision = _alertRevision, playingSeq = playing.Length == 0 ? (long?)null : playing.Min() }; } } }
        public object ControlAlerts(Newtonsoft.Json.Linq.JObject input)
        { lock (_overlayLock) {
            // Any property beyond the four known ones, or a revision that is not an integer,
            // rejects the command before any state is touched.
            if (input.Properties().Any(p => p.Name != "action" && p.Name != "paused" && p.Name != "seq" && p.Name != "revision") || input["revision"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer) throw new ArgumentException("Проверьте команду алерта.");
            if ((long)input["revision"] != _alertRevision) throw new InvalidOperationException("Состояние алертов изменилось.");
            string action = (string)input["action"];
            // Pause is written to disk before memory changes, so a failed write leaves the state
            // and the revision as they were. Only a change from running to paused captures the
            // resume point: the lowest acknowledgement among lease clients, or the current
            // sequence when there are none.
            if (action == "pause" && input["paused"]?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && input["seq"] == null)
            { bool paused = (bool)input["paused"]; AtomicFile.WriteAllText(Path.Combine(_basePath, "private", "widgets", "alert-playback.json"), JsonConvert.SerializeObject(new { paused })); if (paused && !_alertsPaused) _alertResumeAfter = _audioLease.Clients.Length == 0 ? _overlaySequence : _audioLease.Clients.Min(id => _outputCompleted.GetValueOrDefault(id, _overlayCompleted)); _alertsPaused = paused; }
            else if (action == "skip" && input["seq"]?.Type == Newtonsoft.Json.Linq.JTokenType.Integer && input["paused"] == null)
            { long seq = (long)input["seq"]; if (!_audioLease.Clients.Any(id => _outputPlaying.GetValueOrDefault(id) == seq)) throw new InvalidOperationException("Этот алерт уже завершён."); var event_ = _overlayEvents.FirstOrDefault(e => e.Sequence == seq); if (event_ == null) throw new InvalidOperationException("Алерт уже завершён."); PublishOverlay(new DonationData { Id = "SKIP_" + Guid.NewGuid().ToString("N"), Command = "remove", RemovedId = event_.Id }); _overlayEvents.Remove(event_); foreach (string clientId in _outputPlaying.Where(p => p.Value == seq).Select(p => p.Key).ToArray()) _outputPlaying.Remove(clientId); }
            else throw new ArgumentException("Неизвестная команда алерта.");
            _alertRevision++; return AlertPlayback;
        } }
        /// <summary>
        /// Drops entries for clients no longer in the lease, then lifts _overlayCompleted to the
        /// smallest acknowledgement among the rest. A client with no entry counts as the current
        /// value, so it cannot pull the result down. For example, A at 7, B at 5 and a current
        /// value of 4 give 5.
        /// </summary>
        private void UpdateOverlayCompletion()
        { string[] values = _audioLease.Clients; foreach (string stale in _outputCompleted.Keys.Except(values).ToArray()) _outputCompleted.Remove(stale); foreach (string stale in _outputPlaying.Keys.Except(values).ToArray()) _outputPlaying.Remove(stale); if (values.Length != 0) _overlayCompleted = Math.Max(_overlayCompleted, values.Min(id => _outputCompleted.GetValueOrDefault(id, _overlayCompleted))); }
        public DateTime LastOverlayPollUtc { get; private set; }
        public int LastSpeechDurationMs { get; private set; }
        /// <summary>
        /// Returns a copy taken under _historyLock, so callers can iterate while commits replace
        /// ChatHistory.
        /// </summary>
        public List<ChatItem> GetHistorySnapshot()
        { lock (_historyLock) return ChatHistory.ToList(); }
        /// <summary>
        /// An acknowledgement counts only from the lease owner in this session and within 0 to the
        /// current sequence, and it never lowers a stored value. A playing mark is kept only for an
        /// event still in the ring and above the acknowledged number (null counts as 0). A caller
        /// with no session skips events up to the resume point: after 0 with a resume point of 12
        /// returns events from 13. The reported resume point is never below _overlayCompleted.
        /// </summary>
        public object GetOverlayEvents(long after, string clientId = null, bool claimAudio = true, long? completed = null, string session = null, long? playing = null)
        { lock (_overlayLock) { bool identified = PlaybackLease.ValidClientId(clientId); bool owner = identified && claimAudio && _audioLease.TryAcquire(clientId); if (owner && session == _overlaySession && completed.HasValue && completed >= 0 && completed <= _overlaySequence) _outputCompleted[clientId] = Math.Max(_outputCompleted.GetValueOrDefault(clientId), completed.Value); UpdateOverlayCompletion(); if (owner && session == _overlaySession) { if (playing > 0 && _overlayEvents.Any(e => e.Sequence == playing && e.Sequence > completed.GetValueOrDefault())) _outputPlaying[clientId] = playing.Value; else _outputPlaying.Remove(clientId); } if (identified && claimAudio) LastOverlayPollUtc = DateTime.UtcNow; return new { session = _overlaySession, seq = _overlaySequence, paused = _alertsPaused, resumeAfter = _alertResumeAfter.HasValue ? (long?)Math.Max(_alertResumeAfter.Value, _overlayCompleted) : null, owner, ackMs = owner ? 4000 : 0, events = _overlayEvents.Where(e => e.Sequence > (string.IsNullOrEmpty(session) && _alertResumeAfter.HasValue ? Math.Max(after, _alertResumeAfter.Value) : after)).ToArray() }; }
        }
        /// <summary>
        /// Monitor locks are reentrant, so callers that already hold _overlayLock (ControlAlerts,
        /// RemoveDonation, ResetStreamData) can publish from inside it.
        /// </summary>
        public void PublishOverlay(DonationData data)
        {
            lock (_overlayLock)
            {
                // The file is written before the counter advances, so if the write throws, neither
                // the counter nor the ring changes and the number is used again by the next
                // publish.
                data.Sequence = _overlaySequence + 1;
                AtomicFile.WriteAllText(Path.Combine(_basePath, "last_donation.json"), JsonConvert.SerializeObject(data));
                _overlaySequence = data.Sequence;
                _overlayEvents.Add(data);
                // Caps the replay ring at 512 by dropping the oldest event. Links in
                // _donationOverlayIds to dropped events are pruned on the next commit.
                if (_overlayEvents.Count > 512) _overlayEvents.RemoveAt(0);
            }
        }
        public List<ChatItem> ChatHistory { get; private set; }
        /// <summary>
        /// LoadChatHistory rethrows, so unreadable history makes construction fail. The ledger's
        /// history then replaces the loaded list, and the native accumulator is seeded from it.
        /// </summary>
        public DonationService(string basePath, AppSettings settings)
        {
            _basePath = basePath; _settings = settings;
            _accounting = new CurrencyOptions(settings.AccountingMode, settings.RubToKztRate);
            ChatHistory = new List<ChatItem>(); LoadChatHistory();
            // The ledger starts from the history and the goal's stored amount only on its first run;
            // after that its own file holds every total.
            string goalPath = Path.Combine(basePath, "goal.json");
            decimal? goalCurrent = File.Exists(goalPath) ? JsonConvert.DeserializeObject<GoalData>(AtomicFile.ReadAllText(goalPath))?.Current : null;
            _widgets = new WidgetLedger(basePath, ChatHistory, goalCurrent, _accounting, settings);
            ChatHistory = _widgets.History;
            foreach (var row in ChatHistory) _native.Add(row);
        }
        public event Action<ChatItem> OnNewDonation;
        public event Action<ChatItem> HistoryAdded;
        public event Action StreamReset;
        public event Action HistoryCleared;
        public event Action<ChatItem> DonationRemoved;
        public event Action AccountingChanged;
        /// <summary>
        /// Replay and subscription happen under _processLock, which every commit holds, so no row
        /// can land between the replayed snapshot and the new handler.
        /// </summary>
        public void SubscribeHistory(Action<ChatItem> added, Action cleared)
        {
            lock (_processLock)
            {
                foreach (var row in GetHistorySnapshot()) added(row);
                HistoryAdded += added; HistoryCleared += cleared;
            }
        }
        public string[] GetBlockedNames() { lock (_processLock) return _widgets.Blocks; }
        public object ChangeBlockedName(string action, string name)
        { if (action != "add" && action != "remove") throw new ArgumentException("Неизвестное действие."); lock (_processLock) { _widgets.Block(name, action == "add"); return new { blockedNames = _widgets.Blocks }; } }
        public object GetTopPeriod(string period, string currency = null)
        { lock (_processLock) return new { period, timeZone = "Asia/Almaty", top = _widgets.Ranking(period, AccountingOptions, currency) }; }
        /// <summary>
        /// The id must be a 32-digit hex Guid with no dashes. An unknown id returns removed = false
        /// rather than an error, so repeating a removal is harmless.
        /// </summary>
        public object RemoveDonation(string id)
        {
            Guid guid; if (!Guid.TryParseExact(id, "N", out guid)) throw new ArgumentException("Неизвестный донат.");
            ChatItem removed;
            Action<ChatItem> removedHandlers; object response;
            lock (_processLock)
            {
                removed = GetHistorySnapshot().FirstOrDefault(r => r.Id == id);
                if (removed == null) return new { ok = true, removed = false };
                lock (_historyLock) { _widgets.Remove(id); ChatHistory = _widgets.History; MirrorHistory(); }
                // The accumulator is cleared and refilled from the remaining rows rather than
                // reduced by the one removed row.
                _native.Clear(); foreach (var row in ChatHistory) _native.Add(row); RefreshProjection(); SaveStats(); UpdateGoal();
                try { SettingsService.Save(_settings, _basePath); } catch (Exception e) { AppLog.Error("remove-settings-view", e); }
                try { HistoryCleared?.Invoke(); } catch (Exception e) { AppLog.Error("history-remove", e); }
                // Listeners see a clear followed by the full remaining history. Each handler call
                // is wrapped, so one failure does not stop the rebuild.
                foreach (var row in ChatHistory) try { HistoryAdded?.Invoke(row); } catch (Exception e) { AppLog.Error("history-rebuild", e); }
                // Only an alert whose link survived ring pruning is retracted, by dropping it from
                // the ring and publishing a remove command for widgets that already showed it.
                lock (_overlayLock) { string overlayId; if (_donationOverlayIds.Remove(id, out overlayId)) { _overlayEvents.RemoveAll(e => e.Id == overlayId); PublishOverlay(new DonationData { Id = "REMOVE_" + Guid.NewGuid().ToString("N"), Command = "remove", RemovedId = overlayId }); } }
                // Each handler is called on its own, so one that throws does not keep the others
                // from hearing of the removal.
                removedHandlers = DonationRemoved; if (removedHandlers != null) foreach (var h in removedHandlers.GetInvocationList()) try { ((Action<ChatItem>)h)(removed); } catch (Exception e) { AppLog.Error("donation-remove", e); }
                response = new { ok = true, removed = true };
            }
            return response;
        }
        public object GetAccounting()
        {
            var o = AccountingOptions;
            return new { mode = o.Mode, rate = o.Rate, available = o.Rate > 0, recordedCurrency = "KZT", singleCurrency = "KZT" };
        }
        public object SaveAccounting(string mode, decimal rate)
        {
            CurrencyAccounting.Validate(mode, rate);
            Action changed;
            lock (_processLock)
            {
                // Snapshots the previous options and the three projected settings fields, so a
                // failed save can restore all of them.
                var previous = AccountingOptions; var amount = _settings.CurrentSum; var top = _settings.TopDonors; var count = _settings.TotalCount;
                _settings.AccountingMode = mode; _settings.RubToKztRate = rate; System.Threading.Volatile.Write(ref _accounting, new CurrencyOptions(mode, rate)); RefreshProjection();
                try { SettingsService.Save(_settings, _basePath); }
                catch { _settings.AccountingMode = previous.Mode; _settings.RubToKztRate = previous.Rate; _settings.CurrentSum = amount; _settings.TopDonors = top; _settings.TotalCount = count; System.Threading.Volatile.Write(ref _accounting, previous); throw; }
                SaveStats(); UpdateGoal();
            }
            // Handlers run after _processLock is released, each on its own, with failures logged.
            changed = AccountingChanged; if (changed != null) foreach (var h in changed.GetInvocationList()) try { ((Action)h)(); } catch (Exception e) { AppLog.Error("accounting-changed", e); }
            return GetAccounting();
        }
        public object GetStats(string currency = null)
        { lock (_processLock) { var o = AccountingOptions; var p = _native.Project(o, currency); return new { top = _widgets.Widgets.Project(o, currency).Top, totalDonations = p.Total, currentSum = p.Total, completedDonations = p.Count, nativeCompletedDonations = _native.Count, displayCurrency = p.Currency, max = p.Max, avg = p.Count == 0 ? 0m : CurrencyAccounting.Round(p.Total / p.Count), accountingMode = o.Mode, rubToKzt = o.Rate, nativeTotals = _native.NativeSummaries(o) }; } }
        void RefreshProjection()
        { var p = _native.Project(AccountingOptions, null); _settings.CurrentSum = p.Total; _settings.TopDonors = _widgets.Widgets.Project(AccountingOptions, null).Top.ToList(); _settings.TotalCount = _native.Count; }
        public void ProcessDonation(string txt)
        {
            ProcessDonationQueued(txt);
        }

        ChatItem ProcessDonationCore(string txt, string notificationId)
        {
            try
            {
                // Parse errors are logged and rethrown, so the caller sees why the text was
                // refused.
                var parsed = KaspiNotificationParser.Parse(txt);
                return CommitDonation(parsed.Name, parsed.Amount, parsed.Comment, notificationId);
            }
            catch (Exception ex) { AppLog.Error("process-donation", ex); throw; }
        }
        public ChatItem ProcessDonationQueued(string txt, string notificationId = null)
        {
            // A notification id the ledger has already seen returns null without reparsing, so
            // redelivered notifications are counted once.
            lock (_processLock) { if (_widgets.Seen(notificationId)) return null; return ProcessDonationCore(txt, notificationId); }
        }
        ChatItem CommitDonation(string name, decimal amt, string comment, string notificationId, StructuredDonation structured = null)
        {
            // A blocked sender's notification id is still remembered, so it is not offered again,
            // and nothing else is recorded.
            if (_widgets.Blocked(name)) { _widgets.Remember(notificationId); return null; }
            string time = DateTime.Now.ToString("HH:mm"); ChatItem newItem;
            // Time is local wall-clock HH:mm, while CreatedAt is UTC. Rows from text notifications
            // get BankId "kaspi".
            newItem = new ChatItem { NotificationId = notificationId, Time = time, CreatedAt = DateTimeOffset.UtcNow, Name = name, Amount = amt, Comment = comment, AmountMinor = structured?.AmountMinor, Source = structured?.Source, BankId = structured == null ? "kaspi" : structured.BankId, Currency = CurrencyAccounting.Normalize(structured?.Currency), SourceIsNotification = structured?.SourceIsNotification };
            lock (_historyLock) { _widgets.Add(newItem); ChatHistory = _widgets.History; MirrorHistory(); }
            _native.Add(newItem); RefreshProjection();
            var handlers = HistoryAdded;
            if (handlers != null) foreach (var handler in handlers.GetInvocationList()) { try { ((Action<ChatItem>)handler)(newItem); } catch (Exception e) { AppLog.Error("history-added", e); } }
            // Stats and goal files are written before speech and overlay, so totals on disk
            // reflect the row even if the later steps fail.
            SaveStats(); UpdateGoal();
            // UpdateOverlay reads LastSpeechDurationMs for the alert, so it is reset here and then
            // set from the new speech before publishing.
            LastSpeechDurationMs = 0;
            var speech = SpeechService.Create(_basePath, _settings, name, amt, comment, newItem.Currency);
            LastSpeechDurationMs = speech.DurationMs;
            _lastDonationOverlaySequence = UpdateOverlay(name, amt, comment, null, false, false, speech.File, structured);
            lock (_overlayLock)
            {
                // Sequences start at 1, so a failed publish that returned 0 finds no event and
                // leaves the row without an overlay link.
                var posted = _overlayEvents.LastOrDefault(e => e.Sequence == _lastDonationOverlaySequence);
                if (posted != null)
                    _donationOverlayIds[newItem.Id] = posted.Id;
                // forget overlay linkage for events that fell off the bounded replay ring
                foreach (var key in _donationOverlayIds.Where(p => !_overlayEvents.Any(e => e.Id == p.Value)).Select(p => p.Key).ToArray()) _donationOverlayIds.Remove(key);
            }
            try { SettingsService.Save(_settings, _basePath); } catch (Exception e) { AppLog.Error("settings-save", e); }
            // Dispatch event for other services
            var donationHandlers = OnNewDonation;
            if (donationHandlers != null) foreach (var handler in donationHandlers.GetInvocationList()) { try { ((Action<ChatItem>)handler)(newItem); } catch (Exception e) { AppLog.Error("donation-event", e); } }
            return newItem;
        }

        public ChatItem ProcessDonationQueued(StructuredDonation donation, string notificationId)
        {
            lock (_processLock)
            {
                if (_widgets.Seen(notificationId)) return null;
                // Amounts must be in the range from 1 to KaspiIosParser.MaxAmountMinor minor
                // units. Zero, negative or oversized amounts throw before anything is recorded.
                if (donation.AmountMinor <= 0 || donation.AmountMinor > KaspiIosParser.MaxAmountMinor) throw new ArgumentException("Invalid structured donation amount.");
                // The result is discarded here. CommitDonation normalizes the currency again for
                // the row.
                CurrencyAccounting.Normalize(donation.Currency);
                // Minor units become major by dividing by 100, so 150050 becomes 1500.50, and a
                // blank name becomes "Аноним".
                return CommitDonation(string.IsNullOrWhiteSpace(donation.Name) ? "Аноним" : donation.Name, donation.AmountMinor / 100m, donation.Comment, notificationId, donation);
            }
        }
        /// <summary>
        /// Publishes only an overlay event flagged IsTest. History, totals, stats and goal stay
        /// untouched.
        /// </summary>
        public void PublishTestDonation(StructuredDonation donation, string eventId)
        {
            var major = donation.AmountMinor / 100m;
            // A null threshold means no KZT-comparable amount, and the effect falls back to
            // "default".
            var threshold = CurrencyAccounting.ThresholdAmountKzt(major, donation.Currency, _settings);
            PublishOverlay(new DonationData {
                Id = eventId, Name = string.IsNullOrWhiteSpace(donation.Name) ? "Тест iPhone" : donation.Name,
                Amount = major, AmountMinor = donation.AmountMinor, Message = donation.Comment,
                Currency = CurrencyAccounting.Normalize(donation.Currency), ThresholdAmountKzt = threshold,
                Source = donation.Source, SourceIsNotification = donation.SourceIsNotification,
                BankId = donation.BankId, IsTest = true,
                Effect = threshold.HasValue ? DetermineEffect(threshold.Value) : "default", Volume = _settings.AudioVolume
            });
        }
        public long UpdateOverlay(string name, decimal amount, string message, string ytLink, bool musicOnly = false, bool volumeOnly = false, string speechUrl = null, StructuredDonation structured = null)
        {
            try
            {
                var currency = CurrencyAccounting.Normalize(structured?.Currency);
                var thresholdAmount = CurrencyAccounting.ThresholdAmountKzt(amount, currency, _settings);
                // Effect tiers compare the KZT threshold amount, not the raw amount in its own
                // currency.
                string effect = thresholdAmount.HasValue ? DetermineEffect(thresholdAmount.Value) : "default";
                var data = new DonationData {
                    Id = Guid.NewGuid().ToString("N"), Name = name, Amount = amount,
                    Currency = currency, ThresholdAmountKzt = thresholdAmount,
                    AmountMinor = structured?.AmountMinor, Source = structured?.Source,
                    BankId = structured?.BankId, SourceIsNotification = structured?.SourceIsNotification,
                    Message = message, Effect = effect, YtLink = ytLink, MusicOnly = musicOnly,
                    VolumeOnly = volumeOnly, Volume = musicOnly ? _settings.YtVolume : _settings.AudioVolume,
                    Duration = ResolveYtDuration(), SpeechUrl = speechUrl,
                    SpeechDurationMs = LastSpeechDurationMs
                };
                PublishOverlay(data);
                return data.Sequence;
            } catch (Exception e) { AppLog.Error("overlay-publish", e); return 0; }
        }
        public void StopOverlay()
        {
            try
            {
                // The id carries a Unix millisecond timestamp so each stop command is distinct.
                var data = new DonationData { Id = "STOP_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Command = "stop", Effect = "clear" };
                PublishOverlay(data);
            }
            catch (Exception ex) { AppLog.Error("donation-service", ex); }
        }
        public void ClearHistory()
        {
            lock (_processLock) { ClearHistoryCore(); }
        }
        public void ResetStreamData()
        {
            lock (_processLock)
            {
                ClearHistoryCore(); _widgets.Reset("stream"); RefreshProjection(); SaveStats(); UpdateGoal();
                // Unlike commit paths, a failed settings save here propagates to the caller.
                SettingsService.Save(_settings, _basePath);
                // The ring is emptied but the sequence counter keeps rising, so the reset command
                // gets a number every polling client still treats as new.
                lock (_overlayLock) { _overlayEvents.Clear(); PublishOverlay(new DonationData { Id = "RESET_" + Guid.NewGuid().ToString("N"), Command = "reset", Effect = "clear" }); }
                try { StreamReset?.Invoke(); } catch (Exception e) { AppLog.Error("stream-reset", e); }
            }
        }

        void ClearHistoryCore()
        {
            // Settings totals and the accumulator are zeroed before the history swap, then
            // RefreshProjection recomputes them from what the ledger still holds.
            _widgets.Reset("history"); _settings.CurrentSum = 0; _settings.TotalCount = 0; _settings.TopDonors = new List<DonorEntry>(); _native.Clear(); lock (_historyLock) { ChatHistory = _widgets.History; MirrorHistory(); }
            var handlers = HistoryCleared;
            if (handlers != null) foreach (var handler in handlers.GetInvocationList()) { try { ((Action)handler)(); } catch (Exception e) { AppLog.Error("history-cleared", e); } }
            SaveStats(); RefreshProjection(); UpdateGoal(); SettingsService.Save(_settings, _basePath);
        }

        void MirrorHistory()
        { try { SaveChatHistory(); } catch (Exception e) { AppLog.Error("history-view", e); } }

        public void ResetWidget(string scope)
        { lock (_processLock) { if (scope == "history") { ClearHistoryCore(); } else { _widgets.Reset(scope); RefreshProjection(); SaveStats(); UpdateGoal(); SettingsService.Save(_settings, _basePath); } } }

        public object GetWidgetBar(string currency = null)
        { lock (_processLock) { var o = AccountingOptions; var project = _widgets.Widgets.Project(o, currency); return new { last = project.Last, top = project.Top.FirstOrDefault(), total = project.Total, count = project.Count, currency = project.Currency, accountingMode = o.Mode, rubToKzt = o.Rate, nativeTotals = _widgets.Widgets.NativeSummaries(o) }; } }

        public object GetWidgetTicker(string currency = null)
        {
            lock (_processLock)
            {
                var options = AccountingOptions;
                // Combining applies only when no currency is requested, the mode is "combined" and
                // a positive rate exists. Then RUB amounts are multiplied by the rate and shown as
                // KZT: 100 RUB at 5.2 becomes 520.
                bool combined = currency == null && options.Mode == "combined" && options.Rate > 0;
                string selected = currency ?? "KZT";
                decimal Translate(string native) => combined && native == "RUB" ? options.Rate : 1;
                var recent = _widgets.Recent.Where(item => combined || CurrencyAccounting.Normalize(item.Currency) == selected)
                 .Select(item => new { name = item.Name, amount = CurrencyAccounting.Round(item.Amount * Translate(CurrencyAccounting.Normalize(item.Currency))), currency = selected }).ToArray();
                // Donors are merged across currencies by case-insensitive name, summed, rounded
                // after summing, and cut to the top 50, with ties ordered by name.
                var top = _widgets.Widgets.Capture().Where(row => combined || row.Currency == selected)
                 .SelectMany(row => row.Donors.Select(pair => new { name = pair.Key, amount = pair.Value * Translate(row.Currency) }))
                 .GroupBy(row => row.name, StringComparer.OrdinalIgnoreCase)
                 .Select(group => new { name = group.Key, amount = CurrencyAccounting.Round(group.Sum(row => row.amount)), currency = selected })
                 .OrderByDescending(row => row.amount).ThenBy(row => row.name, StringComparer.OrdinalIgnoreCase).Take(50).ToArray();
                return new { recent, top };
            }
        }

        public void PlayAlertSound(decimal amount)
        {
            try
            {
                string soundFile = DetermineSoundFile(amount);
                if (string.IsNullOrEmpty(soundFile)) return;
                
                string fullPath = Path.Combine(_basePath, soundFile);
                // If the exact extension doesn't exist, try to find a file with same base name but different ext
                if (!File.Exists(fullPath)) {
                    string baseName = Path.GetFileNameWithoutExtension(soundFile);
                    var exts = new[] { "mp3", "wav", "ogg" };
                    foreach (var ext in exts) {
                        var altPath = Path.Combine(_basePath, baseName + "." + ext);
                        if (File.Exists(altPath)) { fullPath = altPath; break; }
                    }
                }
                if (!File.Exists(fullPath)) return;

                // AudioVolume is divided by 100 for the reader, so 80 becomes 0.8.
                float volume = _settings.AudioVolume / 100f;
                string finalPath = fullPath;
                // Playback runs on a pool thread, which polls until it stops so the reader and
                // device are not disposed mid-sound. Its errors go to the console, not AppLog.
                System.Threading.Tasks.Task.Run(() => {
                    try
                    {
                        using (var reader = new AudioFileReader(finalPath))
                        using (var outputDevice = new WaveOutEvent())
                        {
                            reader.Volume = volume;
                            outputDevice.Init(reader);
                            outputDevice.Play();
                            while (outputDevice.PlaybackState == PlaybackState.Playing)
                                System.Threading.Thread.Sleep(100);
                        }
                    } catch(Exception ex) { Console.WriteLine("Дыбыс қатесі: " + ex.Message); }
                });
            }
            catch (Exception ex) { AppLog.Error("donation-service", ex); }
        }

        string DetermineEffect(decimal amount)
        {
            // Order matters: mega is checked first, and scary matches only an exact amount, which
            // wins over big. With scary at 6666 and big at 5000, an amount of 6666 gives "scary"
            // and 6667 gives "big".
            if (amount >= _settings.LimitMega) return "mega";
            if (amount == _settings.LimitScary) return "scary";
            if (amount >= _settings.LimitBig) return "big";
            return "default";
        }

        string DetermineSoundFile(decimal amount)
        {
            if (amount >= _settings.LimitMega) return _settings.SoundMega;
            if (amount == _settings.LimitScary) return _settings.SoundScary;
            if (amount >= _settings.LimitBig) return _settings.SoundBig;
            // Amounts below LimitDefault return null, and PlayAlertSound then plays nothing.
            if (amount >= _settings.LimitDefault) return _settings.SoundDefault;
            return null;
        }

        public static string ExtractYtLink(string text)
        {
            // Each http or https URL is tried in order, and the first one MusicQueueService
            // accepts as a video is returned. Null means none matched.
            foreach (Match match in Regex.Matches(text, @"https?://[^\s<>""']+", RegexOptions.IgnoreCase))
            {
                string value = match.Value.TrimEnd(')', ']', '}', '.', ',', ';', '!');
                string id;
                if (MusicQueueService.TryVideoId(value, out id))
                    return value;
            }
            return null;
        }

        void SaveStats()
        {
            try
            {
                // GetStats takes _processLock again, which is allowed because Monitor is
                // reentrant. Errors are only logged.
                var raw = GetStats(null);
                AtomicFile.WriteAllText(Path.Combine(_basePath, "stats.json"), JsonConvert.SerializeObject(raw, Formatting.Indented));
            }
            catch (Exception ex) { AppLog.Error("donation-service", ex); }
        }

        void UpdateGoal()
        {
            try
            {
                string goalPath = Path.Combine(_basePath, "goal.json");
                // The goal file is never created here, only updated when it already exists.
                if (!File.Exists(goalPath)) return;
                // Read-modify-write keeps the file's other fields and changes only Current and
                // LastDonor. Empty or null JSON starts from a fresh GoalData.
                AtomicFile.UpdateAllText(goalPath, text => { var g = JsonConvert.DeserializeObject<GoalData>(text) ?? new GoalData(); g.Current = _widgets.Goal.Project(AccountingOptions, null).Total; g.LastDonor = _widgets.GoalDonor; return JsonConvert.SerializeObject(g); });
            }
            catch (Exception ex) { AppLog.Error("donation-service", ex); }
        }

        public decimal GoalCurrent
        { get { lock (_processLock) return _widgets.Goal.Project(AccountingOptions, null).Total; } }

        public object SetGoalCurrent(long currentMinor, long expectedMinor)
        {
            if (currentMinor < 0 || currentMinor > KaspiIosParser.MaxAmountMinor || expectedMinor < 0 || expectedMinor > KaspiIosParser.MaxAmountMinor) throw new ArgumentException("Проверьте сумму сбора.");
            // Compare-and-set: the caller's expected minor amount must equal the current total
            // times 100, so 1234.56 must be sent as 123456, or the edit is refused.
            lock (_processLock)
            { if (decimal.Round(GoalCurrent * 100) != expectedMinor) throw new InvalidOperationException("Сбор уже изменился. Загрузите текущую сумму."); _widgets.SetGoalCurrent(currentMinor / 100m); UpdateGoal(); return new { ok = true, amountMinor = currentMinor }; }
        }

        void LoadChatHistory()
        {
            string filePath = null;
            try
            {
                filePath = Path.Combine(_basePath, "chat_history.json");
                // A file whose JSON is null yields an empty list. Read or parse errors are logged
                // and rethrown.
                if (File.Exists(filePath)) ChatHistory = JsonConvert.DeserializeObject<List<ChatItem>>(AtomicFile.ReadAllText(filePath)) ?? new List<ChatItem>();
            } catch (Exception e) { AppLog.Error("history-file", e); throw; }
        }
        public void SaveChatHistory()
        {
            try
            {
                string filePath = Path.Combine(_basePath, "chat_history.json");
                // Writes the current ChatHistory list as indented JSON. Errors are logged and
                // rethrown, and MirrorHistory catches them.
                AtomicFile.WriteAllText(filePath, JsonConvert.SerializeObject(ChatHistory, Formatting.Indented));
            }
            catch (Exception e) { AppLog.Error("history-file", e); throw; }
        }


        /// <summary>
        /// The settings value wins when it is positive. Otherwise the donation.ytDuration value
        /// from widget_design.json is used when it is positive. A missing file, a bad value or a
        /// parse error falls back to 60.
        /// </summary>
        public int ResolveYtDuration()
        {
            // 1) project-level explicit value
            if (_settings.YtDuration > 0) return _settings.YtDuration;
            // 2) widget_design.json donation.ytDuration
            try
            {
                string designPath = Path.Combine(_basePath, "widget_design.json");
                if (File.Exists(designPath))
                {
                    dynamic design = JsonConvert.DeserializeObject(AtomicFile.ReadAllText(designPath));
                    if (design != null && design.donation != null && design.donation.ytDuration != null)
                    {
                        int d = (int)design.donation.ytDuration;
                        if (d > 0) return d;
                    }
                }
            }
            catch (Exception e) { AppLog.Error("donation-service", e); }
            // 3) fallback default
            return 60;
        }
    }
}
