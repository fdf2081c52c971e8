/*
 * Turns donation text into speech audio with the Windows speech synthesizer, plays local audio
 * files, and keeps in-memory analytics over donation history. SpeechService.Create checks the
 * settings and threshold, writes a WAV file under basePath/tts, and returns its relative path and
 * its length in milliseconds. PlayLocal plays a file on a background task and returns at once.
 * StudioDataService registers Add and Clear with the DonationService history when it is
 * constructed. It keeps per-day, per-currency totals, undated counts and ticker state under one
 * lock, which GetAnalytics reads to build chart payloads; bar and ticker requests are passed
 * straight to DonationService.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Speech.Synthesis;
using DaltaVo.Models;
using NAudio.Wave;
using IOPath = System.IO.Path;

namespace DaltaVo.Services;

public static class SpeechService
{
    /// <summary>
    /// Returns (null, 0) when speech is skipped or any step throws; otherwise the duration is read
    /// back from the finished WAV file rather than estimated.
    /// </summary>
    public static (string? File, int DurationMs) Create(string basePath, AppSettings settings,
        string name, decimal amount, string? message, string currency = "KZT")
    {
        // The amount converted by CurrencyAccounting with these settings, not the raw amount, is
        // compared with TtsMin. When PiperSpeechSettings reports Enabled, no file is produced
        // here.
        var thresholdAmount = CurrencyAccounting.ThresholdAmountKzt(amount, currency, settings);
        if (new PiperSpeechSettings(basePath).Enabled || !settings.TtsEnabled || thresholdAmount < settings.TtsMin ||
            string.IsNullOrWhiteSpace(message)) return (null, 0);
        try
        {
            var dir = IOPath.Combine(basePath, "tts");
            Directory.CreateDirectory(dir);
            // Before each new file is written, WAV files last written more than a day ago are
            // deleted. An IOException on a locked file is ignored so that cleanup never stops
            // synthesis.
            foreach (var old in Directory.EnumerateFiles(dir, "*.wav"))
                if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-1))
                    try { File.Delete(old); } catch (IOException) { }
            // A GUID name keeps concurrent donations from writing to the same file. The returned
            // path is relative, with a forward slash, and not the full disk path.
            var fileName = $"tts/{Guid.NewGuid():N}.wav";
            var path = IOPath.Combine(basePath, fileName);
            using var synth = new SpeechSynthesizer();
            var voices = synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo).ToList();
            var gender = settings.TtsVoice == "female" ? VoiceGender.Female : VoiceGender.Male;
            // Voice choice falls back in order: a Russian voice of the configured gender, then any
            // Russian voice, then any enabled voice, and throws only when none are installed.
            var voice = voices.FirstOrDefault(v => v.Culture.TwoLetterISOLanguageName == "ru" && v.Gender == gender)
                ?? voices.FirstOrDefault(v => v.Culture.TwoLetterISOLanguageName == "ru") ?? voices.FirstOrDefault()
                ?? throw new InvalidOperationException("No Windows speech voice is installed.");
            synth.SelectVoice(voice.Name);
            synth.SetOutputToWaveFile(path);
            // The spoken text is the name, then the amount with a currency word chosen by whether
            // currency is "RUB", then at most the first 1000 characters of the message.
            synth.Speak($"{name}. {amount} {(currency == "RUB" ? "рублей" : "тенге")}. {message[..Math.Min(message.Length, 1000)]}");
            // Switching output away releases the WAV file, so WaveFileReader can open it on the
            // next line.
            synth.SetOutputToNull();
            using var reader = new WaveFileReader(path);
            return (fileName, (int)reader.TotalTime.TotalMilliseconds);
        }
        catch (Exception ex) { AppLog.Error("speech", ex); return (null, 0); }
    }

    /// <summary>
    /// Fire-and-forget: volume is clamped to 0..100 and scaled, so 150 becomes 1.0 and 40 becomes
    /// 0.4. Polling every 100 ms keeps the output device alive until playback ends. Errors are only
    /// logged.
    /// </summary>
    public static void PlayLocal(string path, int volume) => Task.Run(() =>
    {
        try
        {
            using var reader = new AudioFileReader(path);
            reader.Volume = Math.Clamp(volume, 0, 100) / 100f;
            using var output = new WaveOutEvent();
            output.Init(reader);
            output.Play();
            while (output.PlaybackState == PlaybackState.Playing) Thread.Sleep(100);
        }
        catch (Exception ex) { AppLog.Error("speech-playback", ex); }
    });
}

/// <summary>Read-only studio analytics and widget projections.</summary>
public sealed class StudioDataService : IDisposable
{
    private readonly DonationService _donations;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the item's local calendar date and normalized currency, and holding the running sum
    /// and count for that day.
    /// </summary>
    private readonly Dictionary<(DateTime Day, string Currency), (decimal Sum, int Count)> _days = new();
    private readonly Dictionary<string, int> _undated = new();
    private readonly CurrencyAccumulator _aggregate = new();
    private readonly List<ChatItem> _tickerRecent = new();
    private readonly Dictionary<(string Name, string Currency), decimal> _tickerDonors = new();
    /// <summary>
    /// Emptied on every Add and Clear, so no cached entry outlives a change to the history.
    /// </summary>
    private readonly Dictionary<(string Currency, bool Combined, decimal Rate), object> _tickerCache = new();

    public StudioDataService(DonationService donations)
    {
        _donations = donations;
        donations.SubscribeHistory(Add, Clear);
    }

    private void Add(ChatItem item)
    {
        lock (_gate)
        {
            var currency = CurrencyAccounting.Normalize(item.Currency);
            _aggregate.Add(item);
            // Newest first; once there are more than 50 items, the 51st is removed, so the list
            // holds the latest 50.
            _tickerRecent.Insert(0, item);
            if (_tickerRecent.Count > 50) _tickerRecent.RemoveAt(50);
            var donor = (item.Name, currency);
            _tickerDonors[donor] = _tickerDonors.GetValueOrDefault(donor) + item.Amount;
            _tickerCache.Clear();
            // Items without CreatedAt are only counted per currency in _undated and never appear
            // in the daily sums.
            if (item.CreatedAt is { } createdAt)
            {
                var key = (createdAt.LocalDateTime.Date, currency);
                var accumulated = _days.GetValueOrDefault(key);
                _days[key] = (accumulated.Sum + item.Amount, accumulated.Count + 1);
            }
            else _undated[currency] = _undated.GetValueOrDefault(currency) + 1;
        }
    }

    /// <summary>
    /// Only 7, 30 or 90 days are accepted. Sums are merged only when no currency is requested, the
    /// mode is "combined" and the rate is positive. Example: a day with 1000 KZT and 10 RUB at rate
    /// 5 charts as 1050.
    /// </summary>
    public object GetAnalytics(int days, DateTime? today = null, string? currency = null)
    {
        if (days is not (7 or 30 or 90)) throw new ArgumentException("Период: 7, 30 или 90 дней.");
        if (currency is not null) currency = CurrencyAccounting.Normalize(currency);
        lock (_gate)
        {
            var options = _donations.AccountingOptions;
            var combined = currency is null && options.Mode == "combined" && options.Rate > 0;
            var displayCurrency = currency ?? "KZT";
            // The window ends on today: for days = 7, start is today minus 6, and the range covers
            // seven dates including today.
            var start = (today ?? DateTime.Today).Date.AddDays(1 - days);
            var chart = Enumerable.Range(0, days).Select(i =>
            {
                var day = start.AddDays(i);
                var kzt = _days.GetValueOrDefault((day, displayCurrency));
                var rub = _days.GetValueOrDefault((day, "RUB"));
                return new
                {
                    date = day.ToString("yyyy-MM-dd"),
                    sum = CurrencyAccounting.Round(kzt.Sum + (combined ? rub.Sum * options.Rate : 0)),
                    count = kzt.Count + (combined ? rub.Count : 0),
                    currency = displayCurrency
                };
            }).ToArray();
            // Native totals for KZT and RUB are always listed separately, whatever the mode.
            var currencies = new[] { "KZT", "RUB" }.Select(nativeCurrency =>
            {
                var values = Enumerable.Range(0, days)
                    .Select(i => _days.GetValueOrDefault((start.AddDays(i), nativeCurrency))).ToArray();
                return new
                {
                    currency = nativeCurrency,
                    total_sum = values.Sum(value => value.Sum),
                    count = values.Sum(value => value.Count)
                };
            }).ToArray();
            // When currency is "RUB", displayCurrency is "RUB", so this total is really the RUB
            // total and no conversion is added.
            var kztTotal = currencies.First(value => value.currency == displayCurrency).total_sum;
            var rubTotal = currencies.First(value => value.currency == "RUB").total_sum;
            // undated_count sums every currency in combined mode, otherwise only the display
            // currency.
            return new
            {
                period_days = days,
                chart,
                period_sum = CurrencyAccounting.Round(kztTotal + (combined ? rubTotal * options.Rate : 0)),
                donations_count = chart.Sum(p => p.count),
                undated_count = combined ? _undated.Values.Sum() : _undated.GetValueOrDefault(displayCurrency),
                displayCurrency,
                mode = options.Mode,
                rate = options.Rate,
                currencies
            };
        }
    }

    public object GetBar(string? currency = null) => _donations.GetWidgetBar(currency);
    public object GetTicker(string? currency = null) => _donations.GetWidgetTicker(currency);

    private void Clear()
    {
        // Resets all derived state, so history added later is rebuilt from zero.
        lock (_gate) { _days.Clear(); _aggregate.Clear(); _undated.Clear();
            _tickerRecent.Clear(); _tickerDonors.Clear(); _tickerCache.Clear(); }
    }

    public void Dispose()
    {
        _donations.HistoryAdded -= Add;
        _donations.HistoryCleared -= Clear;
    }
}
