/*
 * Loads and saves the application settings in settings.json under the base path. Load starts from
 * a fresh AppSettings and copies the parsed file field by field, whitelisting, range-checking or
 * falling back to defaults, so a bad value resets only its own field. A missing file yields
 * defaults, but any read or parse failure is logged and rethrown as InvalidDataException, leaving
 * the file in place. Save writes indented JSON through AtomicFile without normalizing, so
 * normalization happens on the next Load.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using Newtonsoft.Json;
using DaltaVo.Models;

namespace DaltaVo.Services
{
    public static class SettingsService
    {
        public static AppSettings Load(string basePath)
        {
            var path = Path.Combine(basePath, "settings.json");
            if (!File.Exists(path)) return new AppSettings();
            try
            {
                var settings = new AppSettings();
                var loaded = JsonConvert.DeserializeObject<AppSettings>(AtomicFile.ReadAllText(path));
                if (loaded != null)
                {
                    // Unknown visual modes fall back to "lite"; any theme other than "light"
                    // becomes "dark".
                    settings.VisualMode = loaded.VisualMode is "studio" or "glass" or "daltavo" ? loaded.VisualMode : "lite";
                    settings.VisualTheme = loaded.VisualTheme == "light" ? "light" : "dark";
                    // The rate must lie in [0, 1000] with at most six decimals: 470.1234567 and
                    // 1200 both become 0.
                    settings.RubToKztRate = loaded.RubToKztRate is >= 0m and <= 1000m && decimal.Round(loaded.RubToKztRate, 6) == loaded.RubToKztRate ? loaded.RubToKztRate : 0m;
                    // Combined accounting needs a positive rate, so a zero or rejected rate forces
                    // "separate".
                    settings.AccountingMode = loaded.AccountingMode == "combined" && settings.RubToKztRate > 0m ? "combined" : "separate";
                    // A missing list defaults to kaspi, but an empty list stays empty. Ids must be
                    // lowercase and start with a letter: ["kaspi", "Kaspi", "kaspi"] becomes
                    // ["kaspi"], and at most 32 survive.
                    settings.EnabledBankIds = (loaded.EnabledBankIds ?? new System.Collections.Generic.List<string> { "kaspi" })
                        .Where(id => id != null && Regex.IsMatch(id, "^[a-z][a-z0-9_]{0,31}$")).Distinct(StringComparer.Ordinal).Take(32).ToList();
                    settings.ConnectionMode = ConnectionOptions.NormalizeMode(loaded.ConnectionMode);
                    settings.AdbWifiEndpoint = loaded.AdbWifiEndpoint ?? "";
                    settings.IphoneBluetoothDeviceId = IphoneBluetoothService.ValidDeviceId(loaded.IphoneBluetoothDeviceId)
                        ? loaded.IphoneBluetoothDeviceId : "";
                    settings.MonitoringProfile = ConnectionOptions.NormalizeProfile(loaded.MonitoringProfile);
                    settings.IosPublicEndpoint = loaded.IosPublicEndpoint ?? "";
                    settings.CurrentSum = loaded.CurrentSum;
                    settings.TotalCount = loaded.TotalCount;
                    settings.TopDonors = loaded.TopDonors ?? new System.Collections.Generic.List<DonorEntry>();
                    settings.YtEnabled = loaded.YtEnabled;
                    // Zero or negative limits keep the defaults of the fresh AppSettings.
                    settings.LimitMega = loaded.LimitMega > 0 ? loaded.LimitMega : settings.LimitMega;
                    settings.LimitBig = loaded.LimitBig > 0 ? loaded.LimitBig : settings.LimitBig;
                    settings.LimitDefault = loaded.LimitDefault > 0 ? loaded.LimitDefault : settings.LimitDefault;
                    settings.LimitScary = loaded.LimitScary > 0 ? loaded.LimitScary : settings.LimitScary;
                    // A null sound name keeps the default.
                    settings.SoundMega = loaded.SoundMega ?? settings.SoundMega;
                    settings.SoundBig = loaded.SoundBig ?? settings.SoundBig;
                    settings.SoundScary = loaded.SoundScary ?? settings.SoundScary;
                    settings.SoundDefault = loaded.SoundDefault ?? settings.SoundDefault;
                    // A URL that fails IsSoundUrl is stored as empty instead of being kept.
                    settings.SoundDefaultUrl = CloudSettingsAdapter.IsSoundUrl(loaded.SoundDefaultUrl ?? "") ? loaded.SoundDefaultUrl ?? "" : "";
                    settings.SoundBigUrl = CloudSettingsAdapter.IsSoundUrl(loaded.SoundBigUrl ?? "") ? loaded.SoundBigUrl ?? "" : "";
                    settings.SoundMegaUrl = CloudSettingsAdapter.IsSoundUrl(loaded.SoundMegaUrl ?? "") ? loaded.SoundMegaUrl ?? "" : "";
                    settings.SoundScaryUrl = CloudSettingsAdapter.IsSoundUrl(loaded.SoundScaryUrl ?? "") ? loaded.SoundScaryUrl ?? "" : "";
                    settings.MediaMin = loaded.MediaMin;
                    settings.MediaExactAmount = loaded.MediaExactAmount;
                    MusicBlocklistService.Load(settings, loaded);
                    settings.MusicStartAfterAlert = loaded.MusicStartAfterAlert;
                    settings.TtsMin = loaded.TtsMin;
                    settings.TtsEnabled = loaded.TtsEnabled;
                    settings.TtsVoice = loaded.TtsVoice ?? settings.TtsVoice;
                    // Volumes outside 0 to 100 are clamped, so 150 becomes 100.
                    settings.AudioVolume = Math.Clamp(loaded.AudioVolume, 0, 100);
                    settings.YtVolume = Math.Clamp(loaded.YtVolume, 0, 100);
                    settings.YtDuration = loaded.YtDuration;
                    settings.DesignVersion = loaded.DesignVersion;
                    // A missing license key is stored as empty rather than null.
                    settings.LicenseKey = loaded.LicenseKey ?? "";
                    settings.AppTheme = loaded.AppTheme ?? settings.AppTheme;
                    settings.ThemeBgHex = loaded.ThemeBgHex ?? settings.ThemeBgHex;
                    settings.ThemeCardHex = loaded.ThemeCardHex ?? settings.ThemeCardHex;
                    settings.ThemeCard2Hex = loaded.ThemeCard2Hex ?? settings.ThemeCard2Hex;
                    settings.ThemeAccentHex = loaded.ThemeAccentHex ?? settings.ThemeAccentHex;
                    settings.ThemePurpleHex = loaded.ThemePurpleHex ?? settings.ThemePurpleHex;
                }
                return settings;
            }
            catch (Exception ex)
            {
                AppLog.Error("settings-load", ex);
                // Preserve the unreadable configuration for diagnosis; never overwrite it with defaults.
                throw new InvalidDataException(
                    "Could not read settings.json; the original file has been preserved.", ex);
            }
        }
        public static void Save(AppSettings settings, string basePath)
        {
            var path = Path.Combine(basePath, "settings.json");
            AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}
