/*
 * Turns local widget, goal, music, roulette, gaming and sound configuration into named JSON
 * sections and writes back a section received from the cloud. Capture reads every section from
 * disk and the injected services; TryApply recaptures under the same lock and writes only when the
 * current local section still deep-equals the value the caller last saw, so local edits made in
 * between are not overwritten. All instances for one base path share a single lock object, and
 * sections backed by AppSettings put the old in-memory value back when saving fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DaltaVo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

public sealed class CloudSettingsAdapter : ICloudSettingsAdapter
{
    private readonly string _basePath;
    private readonly AppSettings _settings;
    private readonly InfoBarService _info;
    private readonly RouletteService _roulette;
    private readonly GamingSettings _gaming;
    private readonly object _gate;
    /// <summary>
    /// Lock objects are keyed by full path compared case-insensitively, so two spellings of one
    /// folder share a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
    public static object GateFor(string path) => Gates.GetOrAdd(Path.GetFullPath(path), _ => new object());
    /// <summary>
    /// Widgets that have a design section; Capture and TryApply handle designs only for these
    /// names.
    /// </summary>
    private static readonly string[] Widgets =
        ["donation", "top5", "goal", "music", "roulette", "info", "bar", "ticker"];

    public CloudSettingsAdapter(string basePath, AppSettings settings, InfoBarService info, RouletteService roulette)
    { _basePath = basePath; _settings = settings; _info = info; _roulette = roulette; _gaming = new GamingSettings(basePath); _gate = GateFor(basePath); }

    private JObject Designs()
    {
        var path = Path.Combine(_basePath, "widget_design.json");
        // Falls back to the defaults file, then to an empty object when neither exists; writes
        // always go to widget_design.json.
        if (!File.Exists(path)) path = Path.Combine(_basePath, "widget-design-defaults.json");
        return File.Exists(path) ? JObject.Parse(AtomicFile.ReadAllText(path)) : new JObject();
    }

    public static string DesignRevision(JObject design)
    {
        // Hashes compact JSON without _presentation and _edit_revision, so changes to those two
        // keys leave the revision unchanged while property order still affects it; the result is
        // uppercase hex of SHA-256.
        var clone = (JObject)design.DeepClone(); clone.Remove("_presentation"); clone.Remove("_edit_revision");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(clone.ToString(Newtonsoft.Json.Formatting.None))));
    }
    public static JObject ReadDesign(string basePath)
    {
        var path = Path.Combine(basePath, "widget_design.json");
        if (!File.Exists(path)) path = Path.Combine(basePath, "widget-design-defaults.json");
        return File.Exists(path) ? JObject.Parse(AtomicFile.ReadAllText(path)) : new JObject();
    }

    public IReadOnlyDictionary<string, JToken> Capture()
    {
        // Monitor locks are reentrant, so TryApply can call Capture while already holding this
        // gate.
        lock (_gate)
        {
        var result = new Dictionary<string, JToken>();
        var designs = Designs();
        // A missing widget design is captured as an empty object, and clones keep the result
        // independent of the parsed file.
        foreach (var name in Widgets) result["design:" + name] = (designs[name] as JObject ?? new JObject()).DeepClone();
        var goalPath = Path.Combine(_basePath, "goal.json");
        var goal = File.Exists(goalPath) ? JsonConvert.DeserializeObject<GoalData>(AtomicFile.ReadAllText(goalPath)) ?? new GoalData() : new GoalData();
        // A blank title is replaced by a default title, and the target is stored in whole minor
        // units, e.g. a target of 1500.5 gives 150050.
        result["goal"] = new JObject { ["title"] = string.IsNullOrWhiteSpace(goal.Title) ? "Цель стрима" : goal.Title, ["target_minor"] = decimal.ToInt64(decimal.Round(goal.Target * 100m, 0)) };
        var info = (JArray)JObject.FromObject(_info.GetSnapshot())["entries"]!;
        // Entries lacking a side property get "auto", so the captured form carries that field.
        foreach (var item in info.OfType<JObject>()) item["side"] ??= "auto";
        result["info"] = info;
        var roulette = (JObject)JObject.FromObject(_roulette.GetSnapshot())["config"]!.DeepClone();
        // A whole minimum amount is emitted as an integer token, e.g. 500.00 becomes 500;
        // fractional amounts stay decimal.
        var roulette_minimum = (decimal)roulette["minimum_amount"]!; if (decimal.Truncate(roulette_minimum) == roulette_minimum) roulette["minimum_amount"] = decimal.ToInt64(roulette_minimum);
        result["roulette"] = roulette;
        result["settings"] = CaptureSettings(_settings);
        result["music_config"] = new JObject { ["minimum_amount"] = _settings.MediaMin };
        result["music_match"] = new JObject { ["exact_amount"] = _settings.MediaExactAmount };
        result["text_widget"] = new TextWidgetService(_basePath).Snapshot()["config"]!.DeepClone();
        result["music_blocklist"] = MusicBlocklistService.Config(_settings);
        result["music_playback"] = new JObject { ["start_after_alert"] = _settings.MusicStartAfterAlert };
        result["gaming"] = _gaming.Read()["config"]!.DeepClone();
        result["gaming_design"] = _gaming.ReadDesign()["design"]!.DeepClone();
        return result;
        }
    }

    /// <summary>
    /// Fixed set of twelve sound and music fields; ApplySettings requires an incoming object to
    /// have exactly these property names.
    /// </summary>
    public static JObject CaptureSettings(AppSettings s) => new()
    {
        ["audio_volume"] = s.AudioVolume,
        ["yt_volume"] = s.YtVolume,
        ["yt_duration"] = s.YtDuration,
        ["yt_enabled"] = s.YtEnabled,
        ["limit_default"] = s.LimitDefault,
        ["limit_big"] = s.LimitBig,
        ["limit_mega"] = s.LimitMega,
        ["limit_scary"] = s.LimitScary,
        ["sound_default_url"] = s.SoundDefaultUrl,
        ["sound_big_url"] = s.SoundBigUrl,
        ["sound_mega_url"] = s.SoundMegaUrl,
        ["sound_scary_url"] = s.SoundScaryUrl
    };

    // The cloud option accepts a bounded HTTPS URL only (no control characters).
    public static bool IsSoundUrl(string value)
        => value.Length == 0 || value.Length <= 2048 &&
           !value.Any(c => c <= ' ' || c == 0x7f) &&
           Uri.TryCreate(value, UriKind.Absolute, out var url) &&
           url.Scheme == Uri.UriSchemeHttps && url.UserInfo.Length == 0 && url.Fragment.Length == 0 &&
           !url.IsLoopback && Regex.IsMatch(url.IdnHost, @"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
           !Regex.IsMatch(url.IdnHost, @"(?:^|\.)(?:localhost|local|internal|lan|test|invalid|example|onion)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
           !System.Net.IPAddress.TryParse(url.Host.Trim('[', ']'), out _);

    public static void ApplySettings(AppSettings settings, JObject value, string basePath)
    {
        // Throws unless the token is a JSON integer within min..max inclusive; comparing as long
        // keeps out-of-range values from wrapping before the check.
        int Number(JObject o, string key, int min, int max)
        {
            if (o[key]?.Type != JTokenType.Integer || (long)o[key]! < min || (long)o[key]! > max) throw new ArgumentException("Недопустимый параметр звука или музыки.");
            return (int)o[key]!;
        }
        // Current values, used both for the key-set comparison and to restore the fields if saving
        // fails.
        var before = CaptureSettings(settings);
        // Sorted names are compared, so missing or extra keys are rejected while the incoming
        // property order does not matter.
        if (!value.Properties().Select(x => x.Name).OrderBy(x => x)
            .SequenceEqual(before.Properties().Select(x => x.Name).OrderBy(x => x)))
            throw new ArgumentException("Неполные настройки звука.");
        // Runs only after every value has been validated, so bad input never leaves the settings
        // half changed.
        void Set(JObject k)
        {
            settings.AudioVolume = (int)k["audio_volume"]!;
            settings.YtVolume = (int)k["yt_volume"]!;
            settings.YtDuration = (int)k["yt_duration"]!;
            settings.YtEnabled = (bool)k["yt_enabled"]!;
            settings.LimitDefault = (int)k["limit_default"]!;
            settings.LimitBig = (int)k["limit_big"]!;
            settings.LimitMega = (int)k["limit_mega"]!;
            settings.LimitScary = (int)k["limit_scary"]!;
            settings.SoundDefaultUrl = (string)k["sound_default_url"]!;
            settings.SoundBigUrl = (string)k["sound_big_url"]!;
            settings.SoundMegaUrl = (string)k["sound_mega_url"]!;
            settings.SoundScaryUrl = (string)k["sound_scary_url"]!;
        }
        // Ranges: volumes 0-100, yt_duration 0-86400, every limit at least 1.
        Number(value, "audio_volume", 0, 100); Number(value, "yt_volume", 0, 100);
        Number(value, "yt_duration", 0, 86400); Number(value, "limit_default", 1, int.MaxValue);
        Number(value, "limit_big", 1, int.MaxValue); Number(value, "limit_mega", 1, int.MaxValue);
        Number(value, "limit_scary", 1, int.MaxValue);
        if (value["yt_enabled"]?.Type != JTokenType.Boolean) throw new ArgumentException("Недопустимый переключатель музыки.");
        // Each URL must be a string that passes IsSoundUrl; an empty string passes.
        foreach (var key in new[] { "sound_default_url", "sound_big_url", "sound_mega_url", "sound_scary_url" })
            if (value[key]?.Type != JTokenType.String || !IsSoundUrl((string)value[key]!))
                throw new ArgumentException("Укажите прямую HTTPS-ссылку звука без логина и пароля.");
        Set(value);
        // On save failure the in-memory settings are put back to the captured values before the
        // error propagates.
        try { SettingsService.Save(settings, basePath); }
        catch { Set(before); throw; }
    }

    public bool TryApply(string section, JToken expectedLocal, JToken value)
    {
        lock (_gate)
        {
        // Optimistic check: returns false without writing when Capture has no such section or the
        // section has changed locally since the caller captured expectedLocal.
        if (!Capture().TryGetValue(section, out var local) || !JToken.DeepEquals(local, expectedLocal)) return false;
        // section[7..] strips the "design:" prefix, e.g. "design:goal" selects the goal widget.
        if (section.StartsWith("design:", StringComparison.Ordinal) && Widgets.Contains(section[7..]))
        {
            if (value is not JObject) throw new ArgumentException("Invalid design.");
            // Only this widget's entry is replaced; the other widgets keep what Designs() read,
            // possibly from the defaults file, and all of them are written to widget_design.json.
            var designs = Designs(); designs[section[7..]] = value.DeepClone();
            AtomicFile.WriteAllText(Path.Combine(_basePath, "widget_design.json"), designs.ToString(Newtonsoft.Json.Formatting.Indented));
        }
        else if (section == "goal")
        {
            // The title must be a string of at most 80 characters, and target_minor an integer
            // from 1 to KaspiIosParser.MaxAmountMinor.
            if (value is not JObject goal || goal["title"]?.Type != JTokenType.String || ((string)goal["title"]!).Length > 80 || goal["target_minor"]?.Type != JTokenType.Integer || (long)goal["target_minor"]! is < 1 or > KaspiIosParser.MaxAmountMinor)
                throw new ArgumentException("Invalid goal.");
            // Read-modify-write keeps goal fields other than title and target; 150050 minor units
            // become a Target of 1500.50, and the goal is marked active.
            AtomicFile.UpdateAllText(Path.Combine(_basePath, "goal.json"), text =>
            {
                var current = text is null ? new GoalData() : JsonConvert.DeserializeObject<GoalData>(text) ?? new GoalData();
                current.Title = (string)goal["title"]!;
                current.Target = (long)goal["target_minor"]! / 100m;
                current.Active = true;
                return JsonConvert.SerializeObject(current);
            });
        }
        else if (section == "info") _info.Save(new JObject { ["entries"] = value.DeepClone() });
        else if (section == "roulette") _roulette.SaveConfiguration((JObject)value);
        else if (section == "settings") ApplySettings(_settings, (JObject)value, _basePath);
        else if (section == "music_playback")
        {
            // This section and the two single-value sections below follow one pattern: exactly one
            // property of the right type, then set, save, and restore the old value on failure.
            if (value is not JObject playback || playback.Count != 1 || playback["start_after_alert"]?.Type != JTokenType.Boolean) throw new ArgumentException("Invalid music playback setting.");
            var before = _settings.MusicStartAfterAlert; _settings.MusicStartAfterAlert = (bool)playback["start_after_alert"]!;
            try { SettingsService.Save(_settings, _basePath); }
            catch { _settings.MusicStartAfterAlert = before; throw; }
        }
        else if (section == "music_match")
        {
            if (value is not JObject match || match.Count != 1 || match["exact_amount"]?.Type != JTokenType.Boolean) throw new ArgumentException("Некорректный режим суммы заказа музыки.");
            var before = _settings.MediaExactAmount; _settings.MediaExactAmount = (bool)match["exact_amount"]!;
            try { SettingsService.Save(_settings, _basePath); }
            catch { _settings.MediaExactAmount = before; throw; }
        }
        else if (section == "text_widget")
        {
            var service = new TextWidgetService(_basePath);
            // The new config is wrapped with the revision currently on disk before
            // TextWidgetService saves it.
            service.Save(new JObject { ["config"] = value, ["revision"] = service.Snapshot()["revision"] });
        }
        else if (section == "music_blocklist") MusicBlocklistService.Save(_settings, _basePath, value);
        else if (section == "music_config")
        {
            // minimum_amount must be an integer from 0 to int.MaxValue, checked as long before it
            // is narrowed to int.
            if (value is not JObject media || media.Count != 1 || media["minimum_amount"]?.Type != JTokenType.Integer || (long)media["minimum_amount"]! is < 0 or > int.MaxValue)
                throw new ArgumentException("Минимальная сумма заказа — целое число от 0 до 2 147 483 647 ₸.");
            var before = _settings.MediaMin; _settings.MediaMin = (int)media["minimum_amount"]!;
            try { SettingsService.Save(_settings, _basePath); }
            catch { _settings.MediaMin = before; throw; }
        }
        else if (section == "gaming")
            _gaming.Save(new JObject { ["config"] = value.DeepClone(), ["revision"] = _gaming.Read()["revision"]!.DeepClone() });
        else if (section == "gaming_design")
            _gaming.SaveDesign(new JObject { ["design"] = value.DeepClone(), ["revision"] = _gaming.ReadDesign()["revision"]!.DeepClone() });
        else throw new ArgumentException("Unknown common setting.");
        // True means the section was written; validation and I/O errors propagate as exceptions
        // rather than false.
        return true;
        }
    }
}
