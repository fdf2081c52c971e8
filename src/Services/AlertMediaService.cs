/*
 * Manages media for the four fixed alert kinds. Each kind's sound is stored in two AppSettings
 * properties that are found by reflection, and its GIF is stored as kind.gif under the base path.
 * Snapshot reports the current state, Upload writes new files, and Reset restores the built-in
 * sound or archives the GIF. Every change runs under the lock returned by
 * CloudSettingsAdapter.GateFor for the base path. SaveSound persists settings and rolls the
 * in-memory values back if saving fails.
 */
using System.IO;
using DaltaVo.Models;

namespace DaltaVo.Services;

/// <summary>Replaces one configured notification sound or GIF without touching other overlay assets.</summary>
public sealed class AlertMediaService
{
    public static readonly string[] Kinds = ["default", "big", "mega", "scary"];

    private string _basePath;
    private AppSettings _settings;
    private readonly object _gate;
    public AlertMediaService(string basePath, AppSettings settings)
    { _basePath = basePath; _settings = settings; _gate = CloudSettingsAdapter.GateFor(_basePath); }

    private static void Validate(string kind)
    {
        if (!Kinds.Contains(kind, StringComparer.Ordinal)) throw new ArgumentException("Неизвестный тип алерта.");
    }

    private System.Reflection.PropertyInfo Property(string kind, bool url = false)
    { var property = typeof(AppSettings).GetProperty("Sound" + char.ToUpperInvariant(kind[0]) + kind[1..] + (url ? "Url" : "")); return property!; }

    public sealed record MediaStatus(string effect, string sound, bool custom_sound, bool gif);

    public MediaStatus[] Snapshot()
    {
        lock (_gate)
        {
        return Kinds.Select(kind =>
        {
            string filename = (string?)Property(kind).GetValue(_settings) ?? "";
            string url = (string?)Property(kind, true).GetValue(_settings) ?? "";
            // A kind counts as custom when it has a URL or a file other than
            // builtin-alert-<kind>.wav, so "mega" with builtin-alert-mega.wav and no URL reports
            // false.
            return new MediaStatus(kind, url.Length > 0 ? "Звук по ссылке" : filename, url.Length > 0 || filename != "builtin-alert-" + kind + ".wav",
                File.Exists(Path.Combine(_basePath, kind + ".gif")));
        }).ToArray();
        }
    }

    /// <summary>Returns the selected notification to its original sound or GIF.</summary>
    public void Reset(string kind, string type)
    {
        Validate(kind);
        lock (_gate)
        {
        if (type == "sound") SaveSound(kind, "builtin-alert-" + kind + ".wav");
        else if (type == "gif")
        {
            string old = Path.Combine(_basePath, kind + ".gif");
            // With no custom GIF there is nothing to reset; otherwise the file is moved into
            // private/media-archive under a random prefix rather than deleted.
            if (!File.Exists(old)) return;
            string archive = Path.Combine(_basePath, "private", "media-archive");
            Directory.CreateDirectory(archive);
            File.Move(old, Path.Combine(archive, Guid.NewGuid().ToString("N") + "-" + kind + ".gif"));
        }
        else throw new ArgumentException("Выберите звук или GIF.");
        }
    }

    public void Upload(string kind, string type, string encoded)
    {
        Validate(kind);
        var (bytes, extension) = LocalHttpSecurity.DecodeMedia(encoded, type);
        lock (_gate)
        {
        string filename = kind + "." + extension;
        string destination = Path.Combine(_basePath, filename), temp = Path.Combine(_basePath, ".upload-" + Guid.NewGuid().ToString("N"));
        // Writing to a random temp name and then moving with overwrite replaces the destination in
        // one step; the finally removes the temp only if the write or the move failed.
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, destination, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // A GIF upload only replaces the file; an audio extension also points the kind's sound
        // setting at the new file and clears its URL.
        if (extension is "wav" or "mp3" or "ogg") SaveSound(kind, filename);
        }
    }

    private void SaveSound(string kind, string filename)
    {
        var sound = Property(kind); var url = Property(kind, true);
        object? oldSound = sound.GetValue(_settings), oldUrl = url.GetValue(_settings);
        sound.SetValue(_settings, filename); url.SetValue(_settings, "");
        try { SettingsService.Save(_settings, _basePath); }
        catch { sound.SetValue(_settings, oldSound); url.SetValue(_settings, oldUrl); throw; }
    }
}
