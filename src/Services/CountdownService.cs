/*
 * Keeps one countdown whose state is a duration, a remaining time and an optional end time in Unix
 * milliseconds, stored as timer.json. Snapshot and Command both lock one gate, take the current
 * time once and work out the remaining time from it, so a running timer is timed by its stored end
 * time, not by a ticking counter. Each command builds a fresh State from the current one, writes
 * it to disk and only then swaps it in, and the answer is the same view Snapshot gives.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

/// <summary>
/// The stream timer widget: a countdown that can be set, started, paused, extended and reset. A
/// running timer keeps its end time, so it survives a restart of the program.
/// </summary>
public sealed class CountdownService
{
    private readonly string _path;
    private readonly object _gate = new();
    private State _state;

    public CountdownService(string basePath)
    {
        _path = Path.Combine(basePath, "private", "widgets", "timer.json");
        // A missing file, or one that deserializes to null, starts the timer at all zeros and
        // paused.
        _state = File.Exists(_path) ? JsonConvert.DeserializeObject<State>(AtomicFile.ReadAllText(_path)) ?? new State() : new State();
    }

    public object Snapshot() { lock (_gate) return View(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); }

    /// <summary>
    /// set {seconds}, start, pause, add {seconds}, reset. A command that does not fit the timer's
    /// state throws InvalidOperationException; a bad value throws ArgumentException.
    /// </summary>
    public object Command(JObject input)
    {
        var action = WidgetInput.Text(input["action"], 8);
        // Only set and add may carry seconds; any other key is rejected by WidgetInput.Keys.
        WidgetInput.Keys(input, action is "set" or "add" ? ["action", "seconds"] : ["action"]);
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var remaining = Remaining(now);
            // The new state starts with no end time, so every command pauses the timer unless its
            // case sets EndsAt again; pause needs no work of its own for this reason.
            var next = new State { DurationMs = _state.DurationMs, RemainingMs = remaining };
            switch (action)
            {
                // For example, seconds 90 gives 90000 ms as both duration and remaining, and the
                // timer is left paused.
                case "set": next.DurationMs = next.RemainingMs = WidgetInput.Integer(input["seconds"], 1, 86400) * 1000; break;
                case "start":
                    // A timer that ran out still has EndsAt set but zero remaining, so it lands
                    // here rather than on the already-running check.
                    if (remaining <= 0) throw new InvalidOperationException("Задайте время таймера.");
                    if (_state.EndsAt is not null && remaining > 0) throw new InvalidOperationException("Таймер уже идёт.");
                    next.EndsAt = now + remaining; break;
                case "pause":
                    if (_state.EndsAt is null || remaining <= 0) throw new InvalidOperationException("Таймер уже остановлен.");
                    break;
                case "add":
                    // Negative seconds shorten the time and the result is clamped at zero: 30000
                    // ms remaining plus -60 s gives 0, not -30000.
                    next.RemainingMs = Math.Max(0, remaining + WidgetInput.Integer(input["seconds"], -86400, 86400) * 1000);
                    // A running timer stays running with its new end time; a paused one stays
                    // paused, and one cut to zero stops.
                    if (_state.EndsAt is not null && remaining > 0 && next.RemainingMs > 0) next.EndsAt = now + next.RemainingMs;
                    break;
                // Reset puts back the last set duration and pauses.
                case "reset": next.RemainingMs = next.DurationMs; break;
                default: throw new ArgumentException("Неизвестная команда таймера.");
            }
            // The file is written before _state changes, so if the write throws, the timer in
            // memory stays as it was.
            AtomicFile.WriteAllText(_path, JsonConvert.SerializeObject(next));
            _state = next;
            return View(now);
        }
    }

    /// <summary>
    /// While running, the time left is the end time minus now, floored at zero; while paused it is
    /// the stored value.
    /// </summary>
    private long Remaining(long now) => _state.EndsAt is { } end ? Math.Max(0, end - now) : _state.RemainingMs;

    private object View(long now)
    {
        var remaining = Remaining(now);
        // An expired timer shows running false and a null ends_at even though EndsAt is still
        // stored.
        return new { running = _state.EndsAt is not null && remaining > 0, remaining_ms = remaining, duration_ms = _state.DurationMs, ends_at = remaining > 0 ? _state.EndsAt : null, now };
    }

    private sealed class State
    {
        public long DurationMs { get; set; }
        public long RemainingMs { get; set; }
        public long? EndsAt { get; set; }
    }
}
