using System.Text.RegularExpressions;

using DaltaVo.Models;

using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

/// <summary>
/// Shared YouTube music blocklist semantics for the desktop UI. VideoId is the immutable
/// key; metadata is not authoritative enough for exclusion.
/// </summary>
public static class MusicBlocklistService
{
    /// <summary>
    /// 2^53 - 1, the largest integer a JSON double holds exactly, so the revision survives a round
    /// trip through JavaScript.
    /// </summary>
    private const long MaximumRevision = 9_007_199_254_740_991;

    public static bool ValidId(string id)
        => id is not null && Regex.IsMatch(id, "^[A-Za-z0-9_-]{11}\\z");

    public static JObject Config(AppSettings settings) => new() { ["video_ids"] = new JArray(settings.MusicBlockedVideoIds ?? []) };

    /// <summary>Current configuration together with its revision.</summary>
    public static JObject Read(AppSettings settings)
        => new() { ["config"] = Config(settings), ["revision"] = settings.MusicBlocklistRevision };

    /// <summary>Validates the supported object shape and duplicate IDs without partial mutation.</summary>
    public static List<string> Validate(JToken? value)
    {
        // Only a single "video_ids" key with at most 100 valid string IDs is accepted; an empty
        // list is allowed.
        if (value is not JObject config || config.Count != 1 || config["video_ids"] is not JArray ids || ids.Count > 100 ||
            ids.Any(id => id.Type != JTokenType.String || !ValidId((string)id!)))
            throw new ArgumentException("В чёрном списке может быть до 100 YouTube-треков.");
        var result = ids.Values<string>().Select(id => id!).ToList();
        // Comparison is ordinal, so IDs differing only in case are distinct.
        if (result.Distinct(StringComparer.Ordinal).Count() != result.Count)
            throw new ArgumentException("Трек уже есть в чёрном списке.");
        return result;
    }

    /// <summary>One durable replacement; the previous state is restored if saving fails.</summary>
    public static void Save(AppSettings settings, string basePath, JToken? value)
    {
        var ids = Validate(value);
        // The exhausted counter is checked before anything is changed.
        if (settings.MusicBlocklistRevision >= MaximumRevision) throw new InvalidOperationException("Счётчик изменений чёрного списка исчерпан.");
        var previousIds = settings.MusicBlockedVideoIds;
        var previousRevision = settings.MusicBlocklistRevision;
        settings.MusicBlockedVideoIds = ids;
        // The revision is raised before saving so the file carries the new value; on failure both
        // fields are restored.
        settings.MusicBlocklistRevision++;
        try { SettingsService.Save(settings, basePath); }
        catch { settings.MusicBlockedVideoIds = previousIds; settings.MusicBlocklistRevision = previousRevision; throw; }
    }

    /// <summary>
    /// Mirrors only the backend-owned setting.
    /// </summary>
    public static void Load(AppSettings target, AppSettings source)
    {
        // Invalid IDs are dropped, the first of any duplicate kept and the list capped at 100; a
        // revision of -5 loads as 0.
        target.MusicBlockedVideoIds = (source.MusicBlockedVideoIds ?? []).Where(ValidId).Distinct(StringComparer.Ordinal).Take(100).ToList();
        target.MusicBlocklistRevision = Math.Clamp(source.MusicBlocklistRevision, 0L, MaximumRevision);
    }
}
