/*
 * Runs a weighted prize wheel whose whole state lives in one JSON file and is replaced
 * copy-on-write: each mutation clones the current State with Copy, edits the clone, and Commit
 * bumps Revision, writes the file atomically and only then swaps it in, all under the _gate lock.
 * Spins come from Spin calls or from qualifying donations, and each is keyed by a receipt so a
 * repeat returns the same draw id. Draws wait in Pending until Advance promotes the head into
 * Current and stamps its start, end and reveal times from the injected clock. A slot-named
 * instance also serves as an extra widget that has to be created, edited with matching revisions
 * and removed through the Extra methods, and it reacts to donations only while active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DaltaVo.Models;

namespace DaltaVo.Services
{
    public sealed partial class RouletteService : IDisposable
    {
        /// <summary>
        /// SpinCore rejects a new spin once Pending holds this many draws after advancing.
        /// </summary>
        public const int MaximumPending = 100;

        /// <summary>
        /// Persisted wheel settings; the code here replaces an instance as a whole and never edits
        /// it in place, which lets state copies share it by reference.
        /// </summary>
        private sealed class Configuration
        {
            public bool Enabled { get; set; } = true;
            public bool Auto { get; set; }
            public decimal MinimumAmount { get; set; } = 1000m;
            public string MatchMode { get; set; } = "at_least";
            public int DurationSeconds { get; set; } = 8;
            public int HoldSeconds { get; set; } = 5;
            /// <summary>
            /// Replace makes Json.NET substitute a stored list for the five defaults instead of
            /// appending to them, so a saved list of two items loads as two, not seven.
            /// </summary>
            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
            public List<Option> Items { get; set; } = new List<Option> {
                new Option { Id = "squat", Label = "Присесть", Weight = 1 },
                new Option { Id = "tea", Label = "Выпить чаю", Weight = 1 },
                new Option { Id = "story", Label = "Рассказать историю", Weight = 1 },
                new Option { Id = "stretch", Label = "Размяться", Weight = 1 },
                new Option { Id = "thanks", Label = "Передать привет", Weight = 1 }
            };
        }
        /// <summary>
        /// Weight is the option's share of the draw: with weights 1, 3 and 2 the second option wins
        /// half of all spins.
        /// </summary>
        private sealed class Option { public string Id { get; set; } = ""; public string Label { get; set; } = ""; public int Weight { get; set; } = 1; }
        /// <summary>
        /// One queued or running spin; its winner is fixed when it is queued, and its timing fields
        /// are filled in only when Advance promotes it.
        /// </summary>
        private sealed class Draw
        {
            public string Id { get; set; } = ""; public string WinnerId { get; set; } = ""; public string WinnerLabel { get; set; } = "";
            public string Requester { get; set; } = ""; public List<Option> Items { get; set; } = new List<Option>();
            public DateTime StartedAt { get; set; }
            public DateTime EndsAt { get; set; }
            public DateTime RevealUntil { get; set; }
            public bool IsTest { get; set; }
            public int DurationSeconds { get; set; }
            public int HoldSeconds { get; set; }
            /// <summary>
            /// Shallow clone with the Items list still shared; it lets Advance set timestamps
            /// without touching the entry an older state's Pending list still references.
            /// </summary>
            public Draw Copy() { return (Draw)MemberwiseClone(); }
        }
        /// <summary>
        /// The entire persisted document; Revision rises by one on every Commit, while
        /// WidgetRevision changes only on widget create, edit and remove.
        /// </summary>
        private sealed class State
        {
            public bool WidgetActive { get; set; }
            public long WidgetRevision { get; set; }
            public JObject WidgetDesign { get; set; } = new JObject();
            public string CreateRequest { get; set; } = "";
            public long Revision { get; set; }
            public Configuration Config { get; set; } = new Configuration();
            public Draw Current { get; set; }
            public Draw LastResult { get; set; }
            public List<Draw> Pending { get; set; } = new List<Draw>();
            /// <summary>
            /// Maps a receipt key ("donation-", "manual-" or "clear-" prefixed) to the draw id or
            /// marker it produced; entries are never removed here, which is what makes repeats
            /// idempotent.
            /// </summary>
            public Dictionary<string, string> Receipts { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        private readonly string _path; private readonly DonationService _donations; private readonly Func<DateTime> _clock;
        private readonly Func<int, int> _random; private readonly string _slot; private readonly object _gate = new object(); private State _state;

        /// <summary>
        /// random must return a value in [0, n) for argument n; SpinCore checks this on every draw.
        /// </summary>
        public RouletteService(string basePath, DonationService donations, Func<DateTime> clock = null, Func<int, int> random = null, string slot = null)
        {
            // Only null for the default wheel or roulette_1 to roulette_5 pass, and the slot also
            // names the storage folder.
            if (slot != null && !Regex.IsMatch(slot, "^roulette_[1-5]$")) throw new ArgumentException("Неизвестная рулетка.");
            _slot = slot; _path = Path.Combine(basePath, "private", slot ?? "roulette", "state.json"); _donations = donations;
            _clock = clock ?? (() => DateTime.UtcNow); _random = random ?? RandomNumberGenerator.GetInt32;
            // A file that deserializes to null is an error rather than a reset, so the existing
            // file is not overwritten by an empty state on the next Commit.
            _state = File.Exists(_path) ? JsonConvert.DeserializeObject<State>(AtomicFile.ReadAllText(_path)) ?? throw new InvalidDataException("Invalid roulette state.")
                : new State();
            // Dispose detaches these handlers; until then the donation service keeps calling this
            // instance.
            _donations.OnNewDonation += OnDonation; _donations.DonationRemoved += OnRemoved;
        }
        public void Dispose() { _donations.OnNewDonation -= OnDonation; _donations.DonationRemoved -= OnRemoved; }
        /// <summary>
        /// Undoes a donation-triggered spin: it rebuilds the receipt key OnDonation used, drops the
        /// matching draw from the queue, Current or LastResult, and advances so a waiting draw can
        /// start. The receipt itself stays, so the same donation arriving again returns the old
        /// draw id instead of queueing a new one.
        /// </summary>
        private void OnRemoved(ChatItem item)
        {
            lock (_gate)
            {
                if (!_state.Receipts.TryGetValue("donation-" + (string.IsNullOrEmpty(item.NotificationId) ? item.Id : item.NotificationId), out var drawId)) return;
                var next = Copy(); next.Pending.RemoveAll(d => d.Id == drawId);
                if (next.Current?.Id == drawId) next.Current = null;
                if (next.LastResult?.Id == drawId) next.LastResult = null;
                Advance(next, _clock()); Commit(next);
            }
        }
        private void OnDonation(ChatItem item)
        {
            // Exceptions are logged and swallowed, so a full queue, receipt cap or write failure
            // never propagates into the code that raised the donation event.
            try
            {
                lock (_gate)
                {
                    var config = _state.Config;
                    // Extra wheels ignore donations until CreateExtra activates them; the default
                    // wheel has no such switch.
                    if (_slot != null && !_state.WidgetActive) return;
                    var amount = CurrencyAccounting.ThresholdAmountKzt(item.Amount, item.Currency, _donations.Settings);
                    // A null converted amount never triggers. With minimum 1000, an amount of 1500
                    // spins in "at_least" mode but is skipped in "exact" mode.
                    if (!config.Enabled || !config.Auto || amount is null || amount < config.MinimumAmount || (config.MatchMode == "exact" && amount != config.MinimumAmount)) return;
                    // NotificationId is preferred over Id for the receipt key; OnRemoved builds
                    // the key the same way, so the two must stay in step.
                    SpinCore(item.Name, false, "donation-" + (string.IsNullOrEmpty(item.NotificationId) ? item.Id : item.NotificationId));
                }
            }
            catch (Exception ex) { AppLog.Error("roulette-donation", ex); }
        }
        /// <summary>
        /// Writes only when a reveal has expired or a draw is waiting with nothing running, so idle
        /// polling leaves the file and Revision untouched.
        /// </summary>
        public object GetSnapshot()
        {
            lock (_gate)
            {
                var now = _clock();
                if ((_state.Current != null && now >= _state.Current.RevealUntil) || (_state.Current == null && _state.Pending.Count > 0))
                { var next = Copy(); Advance(next, now); Commit(next); }
                return Snapshot(now);
            }
        }
        public object SaveConfiguration(JObject input)
        {
            // Parsed before taking the lock, so invalid input throws without touching state.
            var parsed = ParseConfiguration(input);
            lock (_gate)
            {
                var next = Copy(); next.Config = parsed; Commit(next); return Snapshot(_clock());
            }
        }
        public string Spin(string requester, bool test, string requestId = null)
        {
            // A caller-supplied id makes retries idempotent; without one a fresh GUID makes every
            // call a new spin.
            if (requestId != null && !Regex.IsMatch(requestId, "^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant)) throw new ArgumentException("Некорректный идентификатор запроса.");
            lock (_gate) return SpinCore(requester, test, "manual-" + (requestId ?? Guid.NewGuid().ToString("N")));
        }
        /// <summary>
        /// Callers must hold _gate. A known receipt returns its draw id before any other check, so
        /// a retry still succeeds after the wheel is disabled or the queue fills.
        /// </summary>
        private string SpinCore(string requester, bool test, string receiptId)
        {
            if (_state.Receipts.TryGetValue(receiptId, out var existing)) return existing;
            // Test spins run even when the wheel is disabled.
            if (!test && !_state.Config.Enabled) throw new InvalidOperationException("Рулетка выключена.");
            // The length check runs before trimming; a blank or whitespace-only name becomes the
            // streamer label below.
            if (requester.Length > 200 || requester.Any(char.IsControl)) throw new ArgumentException("Имя должно быть не длиннее 200 символов.");
            // This first Advance retires an expired draw and promotes the next, so the capacity
            // check counts the real backlog.
            var next = Copy(); var now = _clock(); Advance(next, now);
            if (next.Pending.Count >= MaximumPending) throw new InvalidOperationException("Очередь рулетки заполнена: максимум 100 заданий.");
            if (next.Receipts.Count >= 50000) throw new InvalidOperationException("Достигнут предел истории запросов рулетки (50 000).");
            // Options are copied so later configuration edits cannot change the items of an
            // already queued draw.
            var options = next.Config.Items.Select(x => new Option { Id = x.Id, Label = x.Label, Weight = x.Weight }).ToList();
            var total = options.Sum(x => x.Weight); var pick = _random(total);
            if (pick < 0 || pick >= total) throw new InvalidOperationException("Invalid random draw.");
            // Walks the cumulative weights: with weights 1, 3, 2 (total 6) and pick 3 it goes 3,
            // 2, -1 and stops on the second option; pick 0 stops on the first.
            Option winner = options[0]; foreach (var o in options) { winner = o; pick -= o.Weight; if (pick < 0) break; }
            var draw = new Draw {
                Id = Guid.NewGuid().ToString("N"), Requester = string.IsNullOrWhiteSpace(requester) ? "Стример" : requester.Trim(),
                IsTest = test, WinnerId = winner.Id, WinnerLabel = winner.Label, Items = options,
                DurationSeconds = next.Config.DurationSeconds, HoldSeconds = next.Config.HoldSeconds
            };
            next.Pending.Add(draw);
            next.Receipts.Add(receiptId, draw.Id);
            // The second Advance starts the new draw at once when nothing is running, so its
            // StartedAt equals this call's time.
            Advance(next, now);
            Commit(next); return draw.Id;
        }
        /// <summary>
        /// Receipts survive the clear, so resubmitting an old request id returns its old draw id
        /// rather than queueing again.
        /// </summary>
        public void ClearPending() { lock (_gate) { var next = Copy(); next.Current = null; next.Pending.Clear(); next.LastResult = null; Commit(next); } }
        /// <summary>
        /// Mutates only the State passed in. A draw promoted at time t with duration 8 and hold 5
        /// gets EndsAt t+8s and RevealUntil t+13s, and from t+13s on it moves to LastResult.
        /// </summary>
        private static void Advance(State state, DateTime now)
        {
            if (state.Current != null && now >= state.Current.RevealUntil) { state.LastResult = state.Current; state.Current = null; }
            if (state.Current == null && state.Pending.Count > 0)
            {
                state.Current = state.Pending[0].Copy(); state.Pending.RemoveAt(0);
                state.Current.StartedAt = now;
                state.Current.EndsAt = now.AddSeconds(state.Current.DurationSeconds);
                state.Current.RevealUntil = state.Current.EndsAt.AddSeconds(state.Current.HoldSeconds);
            }
        }
        /// <summary>
        /// Reads _state directly, so callers must already hold _gate.
        /// </summary>
        private object Snapshot(DateTime now) => new {
            revision = _state.Revision, now,
            config = new { enabled = _state.Config.Enabled, auto = _state.Config.Auto, minimum_amount = _state.Config.MinimumAmount, match_mode = _state.Config.MatchMode, duration_seconds = _state.Config.DurationSeconds, hold_seconds = _state.Config.HoldSeconds, items = _state.Config.Items.Select(PublicOption).ToArray() },
            current = _state.Current == null ? null : PublicDraw(_state.Current), queued = _state.Pending.Count,
            last_result = _state.LastResult == null ? null : PublicDraw(_state.LastResult)
        };
        private static object PublicOption(Option item) => new { id = item.Id, label = item.Label, weight = item.Weight };
        private static object PublicDraw(Draw draw) => new {
            id = draw.Id, started_at = draw.StartedAt, ends_at = draw.EndsAt, reveal_until = draw.RevealUntil,
            winner_id = draw.WinnerId, winner_label = draw.WinnerLabel, requester = draw.Requester,
            is_test = draw.IsTest, items = draw.Items.Select(PublicOption).ToArray()
        };
        /// <summary>
        /// Config, Current, LastResult and the draws inside Pending stay shared by reference; only
        /// the Pending list, the receipt dictionary and the design JSON are new, so edits must
        /// replace those shared objects rather than mutate them.
        /// </summary>
        private State Copy() => new State {
            WidgetActive = _state.WidgetActive, WidgetRevision = _state.WidgetRevision,
            WidgetDesign = (JObject)_state.WidgetDesign.DeepClone(), CreateRequest = _state.CreateRequest,
            Revision = _state.Revision, Config = _state.Config, Current = _state.Current, LastResult = _state.LastResult,
            Pending = _state.Pending.ToList(),
            Receipts = new Dictionary<string, string>(_state.Receipts, StringComparer.Ordinal)
        };
        /// <summary>
        /// The file is written before _state is swapped, so if the write throws, memory stays at
        /// the last persisted state.
        /// </summary>
        private void Commit(State next) { next.Revision++; AtomicFile.WriteAllText(_path, JsonConvert.SerializeObject(next)); _state = next; }

        internal bool ExtraActive { get { lock (_gate) return _slot != null && _state.WidgetActive; } }
        internal string ExtraRequest { get { lock (_gate) return _state.CreateRequest; } }
        /// <summary>
        /// Calls GetSnapshot inside the same lock (Monitor locks are re-entrant), so reading may
        /// advance and commit; both revision fields report WidgetRevision.
        /// </summary>
        internal JObject ExtraSnapshot() { lock (_gate) { var result = JObject.FromObject(GetSnapshot()); result["kind"] = _slot; result["design_revision"] = _state.WidgetRevision; result["config_version"] = _state.WidgetRevision; result["design"] = _state.WidgetDesign.DeepClone(); return result; } }
        /// <summary>
        /// The ceiling equals the largest revision SaveExtra accepts back, so any returned revision
        /// can be resubmitted.
        /// </summary>
        private long NextWidgetRevision() { if (_state.WidgetRevision >= 9007199254740990L) throw new InvalidOperationException("Достигнут предел версий рулетки."); return _state.WidgetRevision + 1; }
        /// <summary>
        /// Creation resets configuration, queue and results, but existing receipts are kept.
        /// </summary>
        internal JObject CreateExtra(string request)
        {
            lock (_gate) { if (_state.WidgetActive) throw new InvalidOperationException("Рулетка уже существует.");
                var next = Copy(); next.WidgetActive = true; next.WidgetRevision = NextWidgetRevision(); next.CreateRequest = request; next.Config = new Configuration(); next.Current = next.LastResult = null; next.Pending.Clear();
                // The title takes the slot's digit: "roulette_3" gives "Рулетка 3".
                next.WidgetDesign = new JObject { ["theme"] = "studio", ["title"] = "Рулетка " + _slot.Split('_')[1] };
                Commit(next); return ExtraSnapshot(); }
        }
        /// <summary>
        /// Optimistic concurrency: both submitted revisions must equal WidgetRevision, and a
        /// successful save bumps it, so an editor still holding the old value gets the "changed"
        /// error. Keys, configuration and design are validated before locking.
        /// </summary>
        internal JObject SaveExtra(JObject input)
        {
            WidgetInput.Keys(input, "kind", "design_revision", "config_version", "config", "design");
            var design = WidgetInput.Integer(input["design_revision"], 1, 9007199254740990); var version = WidgetInput.Integer(input["config_version"], 1, 9007199254740990);
            var config = ParseConfiguration(input["config"] as JObject ?? throw new ArgumentException("Нет настроек рулетки.")); var sanitized = WidgetInput.Design(input["design"]);
            lock (_gate) { if (!_state.WidgetActive || design != _state.WidgetRevision || version != _state.WidgetRevision) throw new InvalidOperationException("Рулетка изменена. Загрузите сохранённые настройки."); var next = Copy(); next.Config = config; next.WidgetDesign = sanitized; next.WidgetRevision = NextWidgetRevision(); Commit(next); return ExtraSnapshot(); }
        }
        /// <summary>
        /// Deactivates the widget and empties its queue but keeps configuration and design; the
        /// revision bump invalidates any value an editor still holds.
        /// </summary>
        internal void RemoveExtra(long revision)
        {
            lock (_gate) { if (!_state.WidgetActive || revision != _state.WidgetRevision) throw new InvalidOperationException("Рулетка изменена. Загрузите сохранённые настройки.");
                var next = Copy(); next.WidgetActive = false; next.WidgetRevision = NextWidgetRevision(); next.Current = next.LastResult = null; next.Pending.Clear(); Commit(next); }
        }
        /// <summary>
        /// The "clear-" receipt makes a repeated request return without clearing again, and it
        /// counts toward the same 50000-receipt cap as spins.
        /// </summary>
        internal void ClearExtra(string request)
        {
            lock (_gate)
            {
                var key = "clear-" + request;
                if (_state.Receipts.ContainsKey(key)) return;
                if (_state.Receipts.Count >= 50000) throw new InvalidOperationException("Достигнут предел квитанций рулетки.");
                var next = Copy(); next.Current = next.LastResult = null; next.Pending.Clear(); next.Receipts[key] = "cleared"; Commit(next);
            }
        }
        /// <summary>
        /// Requires a real JSON boolean; the string "true" or the number 1 is rejected rather than
        /// coerced.
        /// </summary>
        internal static bool ReadBoolean(JObject input, string key)
        {
            JToken value = input[key];
            if (value is null || value.Type != JTokenType.Boolean) throw new ArgumentException("Поле " + key + " должно быть логическим.");
            return input[key].Value<bool>();
        }
        /// <summary>
        /// Only integer tokens pass, so 8.0 or "8" fail; parsing the text as long rejects integers
        /// too large for long, and the range check makes the int cast lossless.
        /// </summary>
        internal static int ReadInteger(JToken value, int minimum, int maximum, string label)
        {
            if (value is null || value.Type != JTokenType.Integer || !long.TryParse(value.ToString(), out var number) || number < minimum || number > maximum) throw new ArgumentException($"{label}: допустимо от {minimum} до {maximum}.");
            return (int)number;
        }
    }
}
