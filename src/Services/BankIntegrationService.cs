/*
 * Routes bank notifications into the donation queue and tracks which banks are enabled, along with
 * per-bank diagnostics. Phone-link text enters through ReceivePhone, which picks a profile from
 * the heading and calls Receive. Receive validates the input and checks that the bank is enabled.
 * It then either queues raw text on the legacy path or parses the text with BankNotificationParser
 * and queues the resulting donation, updating diagnostics through Record. _gate guards the enabled
 * list in settings, the diagnostics map and the revision counter; the lock is reentrant, so
 * SaveSelection can call GetSnapshot, and GetSnapshot can call IsEnabled, while holding it.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using DaltaVo.Models;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

public sealed class BankIntegrationService
{
    private readonly AppSettings _settings;
    private readonly string _basePath;
    private readonly DonationQueueService _queue;
    private readonly object _gate = new();
    private readonly Dictionary<string, Diagnostic> _diagnostics = [];
    /// <summary>
    /// Incremented on each successful SaveSelection and exposed in every snapshot.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Matches a trailing date (day, month and four-digit year split by dots or slashes), an
    /// optional preceding word, and an hour and minute split by a colon or a line break. The 100 ms
    /// timeout makes a slow match throw RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex PhoneLinkFooter = new(
        @"\s+\d{1,2}[./]\d{1,2}[./]\d{4}\s+(?:(?:в|сағат)\s*)?(?:[01]?\d|2[0-3])(?::\s*|\r?\n\s*)[0-5]\d\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Zero-width, bidirectional control and BOM characters, which could otherwise sit between the
    /// footer and the end anchor.
    /// </summary>
    private static readonly Regex PhoneLinkDirectionMarks =
        new(@"[\u200b\u200e\u200f\u202a-\u202e\u2066-\u2069\ufeff]");

    public BankProfiles Profiles { get; }

    public BankIntegrationService(string basePath, AppSettings settings, DonationQueueService queue)
    {
        _basePath = basePath;
        _settings = settings;
        _queue = queue;
        Profiles = BankProfiles.Load(basePath);
    }

    public bool IsEnabled(string id)
    {
        lock (_gate)
        {
            // With no saved selection, only kaspi counts as enabled.
            return (_settings.EnabledBankIds ?? ["kaspi"]).Contains(id, StringComparer.Ordinal);
        }
    }

    public object GetSnapshot()
    {
        lock (_gate)
        {
            return new
            {
                revision = _revision,
                banks = Profiles.All.Select(p => new
                {
                    id = p.Id, name = p.Name, aliases = p.Aliases,
                    android_packages = p.AndroidPackages, parser = p.Parser,
                    experimental = p.Experimental, enabled = IsEnabled(p.Id), p.Currency,
                    diagnostics = _diagnostics.GetValueOrDefault(p.Id)
                }).ToArray()
            };
        }
    }

    /// <summary>
    /// Accepts an array of distinct known bank id strings, possibly empty; the validation runs
    /// before the lock is taken.
    /// </summary>
    public object SaveSelection(JObject input)
    {
        if (input["enabled"] is not JArray enabled || enabled.Count > Profiles.All.Count ||
            enabled.Any(t => t.Type != JTokenType.String))
        {
            throw new ArgumentException("Укажите список включённых банков.");
        }
        List<string> ids = [.. enabled.Select(t => (string)t!)];
        if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Count ||
            ids.Any(id => Profiles.Find(id) == null))
        {
            throw new ArgumentException("Неизвестный или повторяющийся банк.");
        }
        lock (_gate)
        {
            List<string> previous = _settings.EnabledBankIds;
            _settings.EnabledBankIds = ids;
            // If saving fails, the in-memory list is restored and the exception is rethrown, so
            // memory matches the file and the revision is not bumped.
            try { SettingsService.Save(_settings, _basePath); }
            catch { _settings.EnabledBankIds = previous; throw; }
            _revision++;
            return GetSnapshot();
        }
    }

    public object Preview(string bankId, string title, string subtitle, string text)
    {
        BankProfile profile = Profiles.Find(bankId) ??
            throw new ArgumentException("Выберите банк из списка.");
        ValidateText(title, subtitle, text);
        // Parses only: nothing is queued and no diagnostics are recorded.
        BankParseResult result = BankNotificationParser.Parse(profile, title, subtitle, text, false);
        StructuredDonation? donation = result.Status == "recognized" ? result.ToDonation("preview") : null;
        // Amounts are in minor units, so 150000 becomes 1500 in the result, and a blank name is
        // shown as a fixed anonymous label.
        return new
        {
            bankId = profile.Id, outcome = result.Status, reason = result.Reason,
            donation = donation == null ? null : new
            {
                name = string.IsNullOrWhiteSpace(donation.Name) ? "Аноним" : donation.Name,
                amount = donation.AmountMinor / 100m, donation.Comment, donation.Currency
            }
        };
    }

    /// <summary>
    /// Checks run in this order: known bank, text limits, enabled state (BankDisabledException),
    /// Android requirements for non-kaspi banks, and, when an app id is given, that it belongs to
    /// the profile.
    /// </summary>
    public BankReceiveResult Receive(
        string bankId, string title, string subtitle, string text, string notificationId,
        string transport, string appId = null)
    {
        BankProfile profile = Profiles.Find(bankId) ?? throw new ArgumentException("Неизвестный банк.");
        ValidateText(title, subtitle, text);
        if (!IsEnabled(bankId))
        {
            throw new BankDisabledException();
        }
        if (profile.Id != "kaspi" && transport == "android" &&
            (string.IsNullOrEmpty(appId) || string.IsNullOrWhiteSpace(notificationId)))
        {
            throw new ArgumentException("Для Android нужны приложение банка и идентификатор уведомления.");
        }
        if (!string.IsNullOrEmpty(appId) && !profile.AndroidPackages.Contains(appId, StringComparer.Ordinal))
        {
            throw new ArgumentException("Приложение не соответствует выбранному банку.");
        }
        // Kaspi text from any transport other than ios or ancs skips the parser and is queued as
        // raw text, with notificationId passed as given.
        if (profile.Id == "kaspi" && transport is not ("ios" or "ancs"))
        {
            bool ok = _queue.Enqueue(text, notificationId);
            if (ok) Record(bankId, "recognized", "legacy_kaspi");
            return new BankReceiveResult(ok, "recognized", bankId);
        }
        BankParseResult result = BankNotificationParser.Parse(profile, title, subtitle, text, false);
        bool queued = false;
        if (result.Status == "recognized")
        {
            // A missing notification id is replaced by a fresh GUID.
            queued = _queue.Enqueue(result.ToDonation(transport), notificationId ?? Guid.NewGuid().ToString("N"));
        }
        // A recognized notification that Enqueue declined is not recorded, so the recognized
        // counter counts only queued donations.
        if (queued || result.Status != "recognized")
        {
            Record(bankId, result.Status, result.Reason);
        }
        return new BankReceiveResult(queued, result.Status, bankId);
    }

    public bool IsPhoneCandidate(string text)
    {
        // Uses the same 32768 limit as ValidateText.
        if (text.Length > 32768)
        {
            return false;
        }
        // A non-kaspi heading needs only a digit somewhere in the text; otherwise the text must
        // pass the kaspi donation check. Enablement is not considered here.
        BankProfile profile = Profiles.ResolveHeading(text);
        return profile != null && profile.Id != "kaspi"
            ? text.Any(char.IsDigit)
            : MonitorService.IsKaspiDonation(text);
    }

    public bool IsBankWindow(string title)
    {
        BankProfile profile = Profiles.ResolveHeading(title);
        return profile != null && IsEnabled(profile.Id);
    }

    public void ReceivePhone(string text, string notificationId)
    {
        // Falls back to kaspi when no heading matches but the text looks like a kaspi donation;
        // unmatched or disabled text is dropped silently.
        BankProfile profile = Profiles.ResolveHeading(text) ??
            (MonitorService.IsKaspiDonation(text) ? Profiles.Find("kaspi") : null);
        if (profile == null || !IsEnabled(profile.Id))
        {
            return;
        }
        if (profile.Id == "kaspi")
        {
            // Marks are removed and trailing space is trimmed first, so the footer regex can
            // anchor at the end.
            text = PhoneLinkFooter.Replace(PhoneLinkDirectionMarks.Replace(text, "").TrimEnd(), "");
        }
        // Title and subtitle are empty and appId is null, so the package check is skipped; for
        // kaspi, the phone_link transport takes the legacy raw-text path. Exceptions from Receive
        // reach the caller.
        Receive(profile.Id, "", "", text, notificationId, "phone_link");
    }

    public void Record(string bankId, string outcome, string reason)
    {
        lock (_gate)
        {
            Diagnostic old = _diagnostics.GetValueOrDefault(bankId);
            // Counters carry over from the previous entry. An outcome other than recognized,
            // unknown or ignored updates only the timestamp, outcome and reason.
            _diagnostics[bankId] = new Diagnostic(DateTimeOffset.UtcNow, outcome, reason,
                (old?.recognized ?? 0) + (outcome == "recognized" ? 1 : 0),
                (old?.unknown ?? 0) + (outcome == "unknown" ? 1 : 0),
                (old?.ignored ?? 0) + (outcome == "ignored" ? 1 : 0));
        }
    }

    private static void ValidateText(string title, string subtitle, string text)
    {
        // Lengths are counted in UTF-16 chars, and a NUL anywhere is rejected.
        if (title.Length > 512 || subtitle.Length > 512 || text.Length > 32768 ||
            (title + subtitle + text).Contains('\0'))
        {
            throw new ArgumentException("Уведомление слишком длинное или содержит недопустимые символы.");
        }
    }

    /// <summary>
    /// Field names are lower snake case, matching the other snapshot keys.
    /// </summary>
    private sealed record Diagnostic(
        DateTimeOffset last_received, string outcome, string reason,
        long recognized, long unknown, long ignored);
}
