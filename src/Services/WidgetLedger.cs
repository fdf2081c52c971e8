/*
 * Keeps a persisted donation ledger: the full history, a newest-first ticker list capped at 50,
 * per-currency widget and goal accumulator snapshots, per-item flags for which displays still
 * count each item, seen notification ids, blocked names and per-period donor totals. The
 * constructor loads the JSON file, or builds a first state from the legacy list and settings, then
 * runs a one-time backfill of flags, seen ids and period totals. Every mutation goes through
 * Change, which works on a deep copy, writes it atomically and only then swaps it in and rebuilds
 * Widgets and Goal. Remove uses the stored flags to subtract an item only from the parts that
 * still count it.
 */
using DaltaVo.Models;
using Newtonsoft.Json;

namespace DaltaVo.Services;

internal sealed class WidgetLedger
{
    private readonly string _path;
    private State _state;
    /// <summary>
    /// Applies NFKC, trims, collapses whitespace runs to one space and lowercases, so "  Ann   LEE
    /// " and "ann lee" give the same key.
    /// </summary>
    public static string NameKey(string name) =>
        System.Text.RegularExpressions.Regex.Replace(name.Normalize(System.Text.NormalizationForm.FormKC).Trim(), "\\s+", " ").ToLowerInvariant();
    public bool Seen(string id) => id != null && _state.Seen.Contains(id);
    /// <summary>
    /// Both sides go through NameKey on every call, so matching ignores case and spacing.
    /// </summary>
    public bool Blocked(string name) => _state.BlockedNames.Any(n => NameKey(n) == NameKey(name));
    /// <summary>
    /// Returns a copy, so callers cannot edit the stored list.
    /// </summary>
    public string[] Blocks { get { return _state.BlockedNames.ToArray(); } }

    public void Remember(string id)
    {
        // Known or null ids cause no write at all.
        if (id != null && !Seen(id)) Change(next => next.Seen.Add(id));
    }
    public void Block(string name, bool add)
    { Change(next => {
        // The stored form keeps its case, unlike NameKey; a throw here aborts Change before
        // anything reaches disk.
        name = System.Text.RegularExpressions.Regex.Replace(name.Normalize(System.Text.NormalizationForm.FormKC).Trim(), "\\s+", " ");
        // Checked after trimming, so a whitespace-only name becomes empty and is rejected.
        if (name.Length is < 1 or > 120 || name.Any(char.IsControl)) throw new ArgumentException("Укажите имя длиной до 120 символов.");
        // Removing every key-equal entry first makes add=true replace the old spelling and
        // add=false unblock it; the 200 limit is counted after this removal.
        next.BlockedNames.RemoveAll(n => NameKey(n) == NameKey(name));
        if (add) { if (next.BlockedNames.Count >= 200) throw new ArgumentException("В списке уже 200 имён."); next.BlockedNames.Add(name); }
    }); }

    public CurrencyAccumulator Widgets { get; private set; }
    public CurrencyAccumulator Goal { get; private set; }
    public List<ChatItem> History => _state.History.ToList();
    public string GoalDonor => _state.GoalDonor;
    public List<ChatItem> Recent => _state.Recent.ToList();

    public WidgetLedger(string basePath, List<ChatItem> legacy, decimal? goalCurrent,
        CurrencyOptions options, AppSettings settings)
    {
        _path = Path.Combine(basePath, "private", "widgets", "ledger.json");
        if (File.Exists(_path))
        {
            // JSON "null" deserializes to null and is reported as corrupt data.
            _state = JsonConvert.DeserializeObject<State>(AtomicFile.ReadAllText(_path))
                ?? throw new InvalidDataException("Повреждены данные виджетов.");
        }
        else
        {
            var widgets = new CurrencyAccumulator();
            foreach (var item in legacy) widgets.Add(item);
            // With no legacy items, the KZT bucket is seeded from settings, with negative sums and
            // counts clamped to 0; a later donor with the same name overwrites an earlier one.
            if (legacy.Count == 0)
            {
                var buckets = widgets.Capture();
                // Single throws unless the captured snapshot has exactly one KZT bucket.
                var migrated = buckets.Single(row => row.Currency == "KZT");
                migrated.Total = Math.Max(0, settings.CurrentSum);
                migrated.Count = Math.Max(0, settings.TotalCount);
                foreach (var donor in settings.TopDonors) migrated.Donors[donor.Name] = donor.Amount;
                widgets = CurrencyAccumulator.Restore(buckets);
            }
            // The goal starts as a copy of the widget totals.
            var goal = CurrencyAccumulator.Restore(widgets.Capture());
            // A saved goal value that differs from the projected total replaces the goal with one
            // synthetic KZT item; for example, 5000 saved against 7000 projected leaves a goal of
            // 5000, and 0 leaves it empty.
            if (goalCurrent.HasValue && goalCurrent.Value != goal.Project(options).Total)
            {
                goal.Clear();
                if (goalCurrent.Value > 0) goal.Add(new ChatItem { Name = "Сохранённый сбор", Amount = goalCurrent.Value, Currency = "KZT" });
            }
            _state = new State
            {
                History = legacy.ToList(),
                Recent = legacy.TakeLast(50).Reverse().ToList(),
                Widgets = widgets.Capture(),
                Goal = goal.Capture()
            };
        }
        // This check runs for loaded and freshly built state alike.
        if (_state.Format != 1 || _state.History == null || _state.Recent == null)
            throw new InvalidDataException("Неизвестный формат данных виджетов.");
        if (!_state.ControlsInitialized)
        {
            // Each history row can be claimed by at most one recent entry.
            var remaining = _state.History.ToList();
            foreach (var recent in _state.Recent)
            {
                // A match is by equal Id, else by notification id when the recent entry has one,
                // else by equal fields; the latest match wins and its Id is copied over so Remove
                // can drop both.
                var exact = remaining.LastOrDefault(row => row.Id == recent.Id ||
                    (recent.NotificationId == null
                        ? row.CreatedAt == recent.CreatedAt &&
                          row.Name == recent.Name && row.Amount == recent.Amount && row.Currency == recent.Currency &&
                          row.Comment == recent.Comment
                        : row.NotificationId == recent.NotificationId));
                if (exact != null) { recent.Id = exact.Id; remaining.Remove(exact); }
            }
            // Marks history notifications as seen, so replays of them are skipped.
            foreach (var row in _state.History) if (row.NotificationId != null) _state.Seen.Add(row.NotificationId);
            // Only KZT and RUB are backfilled; Single throws if either bucket is missing.
            foreach (var currency in new[] { "KZT", "RUB" })
            {
                var box = _state.Widgets.Single(r => r.Currency == currency);
                var goal = _state.Goal.Single(r => r.Currency == currency);
                // Walks history newest to oldest and subtracts from simulated totals. An item
                // counts only while the remainder still covers it; once uncovered, the remainder
                // drops to 0 for all older items. For example, bar 300 with amounts 500, 200, 100:
                // 100 and 200 count, and 500 does not.
                decimal goalSim = goal.Total, barSim = box.Total;
                // Case-insensitive, matching the donor lookup in Remove.
                var donorSim = new Dictionary<string, decimal>(box.Donors, StringComparer.OrdinalIgnoreCase);
                foreach (var earlier in _state.History.Where(r => r.Currency == currency).Reverse())
                {
                    var topBefore = donorSim.GetValueOrDefault(earlier.Name);
                    var flags = new Contribution
                    {
                        Goal = goalSim >= earlier.Amount,
                        Bar = barSim >= earlier.Amount,
                        Top = topBefore >= earlier.Amount,
                        Last = box.Last != null
                    };
                    goalSim = flags.Goal ? goalSim - earlier.Amount : 0;
                    barSim = flags.Bar ? barSim - earlier.Amount : 0;
                    donorSim[earlier.Name] = flags.Top ? topBefore - earlier.Amount : 0;
                    // Keyed by Id, so duplicate ids keep the flags of the oldest row.
                    _state.Contributions[earlier.Id] = flags;
                }
            }
            // AddPeriods skips rows older than the current period.
            foreach (var row in _state.History) AddPeriods(_state, row, 1);
            _state.ControlsInitialized = true;
            // Saved once so the backfill does not run again.
            AtomicFile.WriteAllText(_path, JsonConvert.SerializeObject(_state));
        }
        Widgets = CurrencyAccumulator.Restore(_state.Widgets);
        Goal = CurrencyAccumulator.Restore(_state.Goal);
    }

    /// <summary>
    /// A new item gets all-true flags, becomes the goal donor and is added to both accumulators.
    /// </summary>
    public void Add(ChatItem item) => Change(next =>
    {
        next.Contributions[item.Id] = new Contribution();
        if (item.NotificationId != null) next.Seen.Add(item.NotificationId);
        AddPeriods(next, item, 1);
        next.GoalDonor = item.Name;
        next.History.Add(item);
        next.Recent.Insert(0, item);
        if (next.Recent.Count > 50) next.Recent.RemoveAt(50);
        var widgets = CurrencyAccumulator.Restore(next.Widgets);
        widgets.Add(item);
        next.Widgets = widgets.Capture();
        var goal = CurrencyAccumulator.Restore(next.Goal);
        goal.Add(item);
        // The goal's "top" part is reset after every add, as in SetGoalCurrent.
        goal.ResetPart("top");
        next.Goal = goal.Capture();
    });

    public void SetGoalCurrent(decimal amount) => Change(next =>
    {
        // Clearing every Goal flag makes later removals leave the manual balance untouched.
        foreach (var row in next.Contributions.Values) row.Goal = false;
        var goal = new CurrencyAccumulator();
        if (amount > 0) goal.Add(new ChatItem { Name = "Ручной баланс", Amount = amount, Currency = "KZT" });
        goal.ResetPart("top");
        next.Goal = goal.Capture();
        // An empty GoalBeforeHistory leaves Remove no fallback donor.
        next.GoalDonor = next.GoalBeforeHistory = "";
    });

    public void Reset(string scope) => Change(next =>
    {
        if (scope is "history" or "stream")
        {
            // Snapshots each currency's last entry and the goal donor before history is cleared,
            // so Remove can fall back to them later.
            next.LastBeforeHistory = next.Widgets.ToDictionary(r => r.Currency, r => r.Last);
            next.GoalBeforeHistory = next.GoalDonor;
            next.History.Clear();
            next.Contributions.Clear();
        }
        // For "history" and "stream" the map is already empty here, so this loop changes nothing
        // in those cases.
        foreach (var row in next.Contributions.Values)
        {
            if (scope == "goal") row.Goal = false;
            if (scope is "bar" or "stream") row.Bar = false;
            if (scope is "top" or "stream") row.Top = false;
            if (scope is "last" or "stream") row.Last = false;
        }
        if (scope is "last" or "stream") next.LastBeforeHistory.Clear();
        if (scope == "goal") next.GoalBeforeHistory = "";
        if (scope is "ticker" or "stream") next.Recent.Clear();
        if (scope == "goal") { next.Goal = new CurrencyAccumulator().Capture(); next.GoalDonor = ""; }
        if (scope == "stream") next.Widgets = new CurrencyAccumulator().Capture();
        if (scope is "top" or "last" or "bar") { var widgets = CurrencyAccumulator.Restore(next.Widgets); widgets.ResetPart(scope); next.Widgets = widgets.Capture(); }
        // The throw runs inside Change, so all edits above to the copy are discarded and nothing
        // is written.
        if (scope is not ("history" or "stream" or "ticker" or "goal" or "last" or "top" or "bar"))
            throw new ArgumentException("Неизвестный вид сброса.");
    });

    public bool Remove(string id)
    {
        // An unknown id returns false without a write.
        if (!_state.History.Any(r => r.Id == id)) return false;
        Change(next =>
        {
        var item = next.History.Single(r => r.Id == id);
        // Missing flags mean the item counts nowhere, so only the lists and period totals change.
        var flags = next.Contributions.GetValueOrDefault(id) ?? new Contribution { Goal = false, Bar = false, Top = false, Last = false };
        next.History.Remove(item);
        next.Recent.RemoveAll(r => r.Id == id);
        next.Contributions.Remove(id);
        var box = next.Widgets.Single(r => r.Currency == item.Currency);
        var goal = next.Goal.Single(r => r.Currency == item.Currency);
        if (flags.Bar) { box.Total = Math.Max(0, box.Total - item.Amount); box.Count = Math.Max(0, box.Count - 1); }
        // The donor key is found ignoring case; the entry is dropped when it reaches zero.
        var key = box.Donors.Keys.FirstOrDefault(k => string.Equals(k, item.Name, StringComparison.OrdinalIgnoreCase));
        if (flags.Top && key != null) { box.Donors[key] = Math.Max(0, box.Donors[key] - item.Amount); if (box.Donors[key] == 0) box.Donors.Remove(key); }
        if (flags.Goal) { goal.Total = Math.Max(0, goal.Total - item.Amount); goal.Count = Math.Max(0, goal.Count - 1); }
        if (flags.Last)
        {
            // Last falls back to the newest remaining same-currency item still flagged Last, else
            // to the pre-reset snapshot, which may be null.
            var earlier = next.History.LastOrDefault(r => r.Currency == item.Currency && next.Contributions.GetValueOrDefault(r.Id)?.Last == true);
            box.Last = earlier != null ? new DonorEntry { Name = earlier.Name, Amount = earlier.Amount, Currency = earlier.Currency }
                : next.LastBeforeHistory.GetValueOrDefault(item.Currency);
        }
        if (flags.Goal)
            next.GoalDonor = next.History.LastOrDefault(r => next.Contributions.GetValueOrDefault(r.Id)?.Goal == true)?.Name ?? next.GoalBeforeHistory;
        // A negative sign never creates rows.
        AddPeriods(next, item, -1);
        });
        return true;
    }

    /// <summary>
    /// Takes the date at a fixed +5 hour offset and moves it to the period start. For weeks,
    /// (DayOfWeek+6)%7 counts days since Monday: Sunday gives 6 and Wednesday gives 2. Returns Unix
    /// milliseconds of that midnight; an unknown period acts as "day".
    /// </summary>
    internal static long PeriodStart(string period, DateTimeOffset value)
    {
        var date = value.ToOffset(TimeSpan.FromHours(5)).Date;
        date = period switch { "week" => date.AddDays(-(((int)date.DayOfWeek + 6) % 7)), "month" => new DateTime(date.Year, date.Month, 1), "year" => new DateTime(date.Year, 1, 1), _ => date };
        return new DateTimeOffset(date, TimeSpan.FromHours(5)).ToUnixTimeMilliseconds();
    }

    private static void AddPeriods(State state, ChatItem item, int sign)
    {
        // B9: counters are grouped by the stream calendar, not one endlessly cumulative day.
        if (item.CreatedAt == null) return;
        foreach (var period in new[] { "day", "week", "month", "year" })
        {
            // Uses the current time, not the item's time, so rows from earlier periods are pruned
            // on each call.
            var start = PeriodStart(period, DateTimeOffset.UtcNow);
            state.PeriodDonors.RemoveAll(r => r.Period == period && r.Start != start);
            if (item.CreatedAt.Value.ToUnixTimeMilliseconds() < start) continue;
            var row = state.PeriodDonors.FirstOrDefault(r => r.Period == period && r.Currency == item.Currency && string.Equals(r.Name, item.Name, StringComparison.OrdinalIgnoreCase));
            if (row == null) { if (sign < 0) continue; row = new PeriodDonor { Period = period, Start = start, Currency = item.Currency, Name = item.Name }; state.PeriodDonors.Add(row); }
            row.Amount += sign * item.Amount;
            // Rows that reach zero or below are dropped.
            if (row.Amount <= 0) state.PeriodDonors.Remove(row);
        }
    }
    public DonorEntry[] Ranking(string period, CurrencyOptions options, string currency)
    {
        // "all" uses the cumulative widgets; other periods read only rows whose Start equals the
        // current period start.
        if (period == "all") return Widgets.Project(options, currency).Top;
        if (period is not ("day" or "week" or "month" or "year")) throw new ArgumentException("Неизвестный период топа.");
        var period_box = new CurrencyAccumulator();            // archived grand-total donors must not leak into a period top
        var start = PeriodStart(period, DateTimeOffset.UtcNow);
        foreach (var row in _state.PeriodDonors.Where(r => r.Period == period && r.Start == start))
            period_box.Add(new ChatItem { Name = row.Name, Amount = row.Amount, Currency = row.Currency });
        return period_box.Project(options, currency).Top;
    }

    private void Change(Action<State> change)
    {
        // B13: build and validate a complete new generation before replacing the file.
        var next = JsonConvert.DeserializeObject<State>(JsonConvert.SerializeObject(_state))!;
        change(next);
        // Restoring before the write means snapshots that fail to restore are never saved.
        var widgets = CurrencyAccumulator.Restore(next.Widgets);
        var goal = CurrencyAccumulator.Restore(next.Goal);
        AtomicFile.WriteAllText(_path, JsonConvert.SerializeObject(next));
        _state = next;                       // swap both parts together only after disk commit
        Widgets = widgets;
        Goal = goal;
    }

    private sealed class State
    {
        /// <summary>
        /// The constructor accepts only Format 1.
        /// </summary>
        public int Format { get; set; } = 1;
        public bool ControlsInitialized { get; set; }
        public Dictionary<string, Contribution> Contributions { get; set; } = new();
        public HashSet<string> Seen { get; set; } = new();
        /// <summary>
        /// Entries keep case but are compared with NameKey.
        /// </summary>
        public List<string> BlockedNames { get; set; } = new(); // normalized; see NameKey
        public List<PeriodDonor> PeriodDonors { get; set; } = new();
        public Dictionary<string, DonorEntry> LastBeforeHistory { get; set; } = new();
        public string GoalBeforeHistory { get; set; } = "";
        public string GoalDonor { get; set; } = "";
        public List<ChatItem> History { get; set; } = new();
        public List<ChatItem> Recent { get; set; } = new();
        public CurrencyAccumulator.SavedBucket[] Widgets { get; set; } = new CurrencyAccumulator().Capture();
        public CurrencyAccumulator.SavedBucket[] Goal { get; set; } = new CurrencyAccumulator().Capture();
    }
    internal sealed class Contribution
    {
        /// <summary>
        /// Each flag records whether an item still counts in goal, bar, top or last; a new item
        /// counts everywhere.
        /// </summary>
        public bool Goal = true, Bar = true, Top = true, Last = true;
    }

    internal sealed class PeriodDonor
    {
        /// <summary>
        /// Start is the period's Unix-millisecond start, and Amount is the running total for that
        /// name and currency.
        /// </summary>
        public string Period = "", Name = "", Currency = "KZT"; public long Start; public decimal Amount;
    }
}
