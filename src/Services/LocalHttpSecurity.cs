using System;

using System.Collections.Generic;

using System.Security.Cryptography;

using System.IO;

using System.Linq;

using System.Buffers.Binary;

using System.Net;

using System.Text;

using System.Threading;

namespace DaltaVo.Services;

internal static class LocalHttpSecurity
{
    /// <summary>
    /// 20 MiB, 20971520 bytes, the cap on decoded media in DecodeMedia.
    /// </summary>
    internal const int MaximumMediaBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Names matched case-insensitively, and only as a single path segment; "css/obs.css" would not
    /// match "obs.css".
    /// </summary>
    private static readonly HashSet<string> PublicAssets = new(StringComparer.OrdinalIgnoreCase)
    {
        "top-snapshots.css","top-snapshots.js","timer-shapes.css",
        "game-pubg-bronze.svg","game-pubg-silver.svg","game-pubg-gold.svg","game-pubg-platinum.svg","game-pubg-diamond.svg","game-pubg-crystal.svg","game-pubg-master.svg","game-pubg-survivor.svg",
        "social-top.js","social-top.css","social-top-classic.svg","social-top-daltavo.svg","speech-config.js","speech-panel.js","speech-panel.css","speech-worker.js","speech-engine.js","alert-speech.js","dashboard-speech.js","builtin-library.js","builtin-picker.js","builtin-picker.css","collection-spark.gif","collection-heart.gif","collection-gift.gif","collection-gg.gif","collection-wave.gif","collection-wow.gif","collection-chime.wav","collection-arcade.wav","collection-level.wav","collection-bell.wav","collection-pulse.wav","collection-success.wav","social.html","social-output.js","social-model.js","social-panel.js","social-panel.css","widget-renderer.js","widget-top5.css","widget-goal.css","obs.css","alert-gif.js","alert-audio.js","dashboard-social.js","social-style-top5-theme-studio.webp","social-style-top5-theme-levels.webp","social-style-top5-theme-podium.webp","social-style-top5-theme-reference.webp","social-style-top5-theme-reference-compact.webp","social-style-top5-theme-glass.webp","social-style-top5-theme-minimal.webp","social-style-top5-theme-scene-craft.webp","social-style-top5-theme-scene-ranks.webp","social-style-top5-theme-scene-frost.webp","social-style-top5-theme-scene-metal.webp","social-style-top5-theme-scene-gold.webp","social-style-top5-theme-scene-ice.webp","social-style-top5-theme-scene-ember.webp","social-style-top5-theme-scene-nebula.webp","social-style-top5-theme-scene-rose.webp","social-style-top5-theme-scene-snow.webp","social-style-top5-theme-scene-holiday.webp","social-style-top5-theme-scene-news.webp","social-style-goal-theme-reference.webp","social-style-goal-theme-bar-battery.webp","social-style-goal-theme-bar-ice.webp","social-style-goal-theme-bar-electric.webp","social-style-goal-theme-bar-heat.webp","social-style-goal-theme-bar-pixel.webp","social-style-goal-theme-classic.webp","social-style-goal-theme-pill.webp","social-style-goal-theme-glass.webp","social-style-goal-theme-scene-craft.webp","social-style-goal-theme-scene-ranks.webp","social-style-goal-theme-scene-frost.webp","social-style-goal-theme-scene-metal.webp","social-style-goal-theme-scene-gold.webp","social-style-goal-theme-scene-ice.webp","social-style-goal-theme-scene-ember.webp","social-style-goal-theme-scene-nebula.webp","social-style-goal-theme-scene-rose.webp","social-style-goal-theme-scene-snow.webp","social-style-goal-theme-scene-holiday.webp","social-style-goal-theme-scene-news.webp","widget-artwork.js","style-artboard.html","published-style-model.js","published-style-render.js","published-style-picker.js","published-style-local.js","dashboard-published-styles.js","dashboard-style-presets.js","music-output.css",
        "style-presets.js","dashboard-live-preview.js","stream-controls.js","donation-controls.js","donation-controls.css","extra-tops.js","widget-design.js","dashboard-donation-controls.js",
        "dashboard.html",
        "donation.html","top5.html","goal.html","music.html","bar.html","info.html","roulette.html","ios-setup.html","ios-connect.html","ios-connect.js","ios-connect.css","faceit.html","pubg.html","gaming-local.js","game-stats.js","gaming.css",
        "dashboard-gaming.js","gaming-design-model.js","gaming-design-editor.js","gaming-design-editor.css","text.html","text-widget.js","text-widget.css","text-model.js","alert-rules-model.js","alert-rules-panel.js","alert-rules-panel.css","dashboard-alert-rules.js","text-panel.js","text-panel.css","dashboard-text.js","music-blocklist-model.js","music-blocklist-panel.js","gaming-tech.ttf","game-monocraft.ttf","game-oswald.ttf","game-monocraft-OFL.txt","game-oswald-OFL.txt","gaming-tech-OFL.txt","gaming-operative.png","widget-winter.css","widget-frost.svg","top-period-panel.js","dashboard-parity.js","dashboard-daltavo.css","custom-top-panel.js","extra-roulettes.js",
        "extra-roulettes.css",
        "chat-panel.js","chat-panel.css",
        "chat-view.js","chat.css",
        "studio-icons.js",
        "dashboard-studio.js","dashboard-studio.css","dashboard-presentation.js","dashboard-premium.js","dashboard-premium.css",
        "dashboard-output.js","dashboard-output.css","dashboard-banks.js","dashboard-shared-settings.js","studio.css","donation.js","overlay-events.js",
        "info-brand-twitch.svg","info-brand-youtube.svg","info-brand-telegram.svg","info-brand-instagram.svg","info-brand-tiktok.svg","info-brand-discord.svg","info-brand-vk.svg","info-brand-kaspi.png","info-brand-halyk.png","info-brand-freedom.ico","info-brand-bcc.ico",
        "widget-common.js","widget-reference.css","widget-premium.css","widget-output.css",
        "icons.js","music.js","music-queue.js","bar.js","info.js","roulette.js","roulette.css","ticker.html","ticker.js","ticker-local.js","widget-ticker.css","brand.svg","timer.html","timer.js","timer.css","dashboard-timer.js","dashboard-media.js",
        "widget_design.json","widget-design-defaults.json","overlay_design.json","last_donation.json","stats.json","top5_settings.json","goal.json","goal_settings.json"
    };
    /// <summary>
    /// Any single-segment file with one of these extensions is served, whatever its name.
    /// </summary>
    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase) { ".gif", ".png", ".jpg", ".jpeg", ".wav", ".mp3", ".ogg", ".ico" };

    internal static bool IsLocalOrigin(string value) => value.Equals("http://localhost:9999", StringComparison.OrdinalIgnoreCase)
        || value.Equals("http://127.0.0.1:9999", StringComparison.OrdinalIgnoreCase);
    private static bool IsLocalUri(Uri uri) => uri.Scheme == "http" && uri.Port == 9999
        && (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || uri.Host == "127.0.0.1");

    internal static bool IsAllowedRequest(HttpListenerRequest request)
    {
        if (request.RemoteEndPoint is null || !IPAddress.IsLoopback(request.RemoteEndPoint.Address) ||
            request.Url is null || !IsLocalUri(request.Url) || !IsLocalOrigin("http://" + request.UserHostName)) return false;
        var origin = request.Headers["Origin"];
        if (origin is not null && !IsLocalOrigin(origin)) return false;
        var referer = request.Headers["Referer"];
        if (referer is not null) {
            if (!Uri.TryCreate(referer, UriKind.Absolute, out var parsed) || !IsLocalUri(parsed) ||
                parsed.UserInfo.Length != 0 || referer.Contains('\\') ||
                (!referer.StartsWith("http://localhost:9999/", StringComparison.OrdinalIgnoreCase) &&
                 !referer.StartsWith("http://127.0.0.1:9999/", StringComparison.OrdinalIgnoreCase))) return false;
        }
        var fetchSite = request.Headers["Sec-Fetch-Site"];
        // A cross-site or same-site fetch is refused only when it carries neither Origin nor
        // Referer. When either header is present, it has already been checked above. Browsers that
        // omit Sec-Fetch-Site are judged by the earlier checks alone.
        if (fetchSite is not null && fetchSite is not ("same-origin" or "none") && origin is null && referer is null) return false;
        return true;
    }
    /// <summary>
    /// Exact path match with no prefix handling; any path not listed gets 1 MiB. Example:
    /// "/api/alert-rules/upload" allows 4194304 + 256 = 4194560 bytes.
    /// </summary>
    internal static int BodyLimit(string path) => path switch
    {
        "/api/info/icon" => 3 * 1024 * 1024, "/upload-media" => 28 * 1024 * 1024, "/api/alert-rules/upload" => 4 * 1024 * 1024 + 256,
        "/api/banks/preview" or "/api/notification" => 128 * 1024, "/api/roulette" or "/api/info" => 64 * 1024,
        "/api/alert-rules" => 32 * 1024, "/api/speech" => 4096,
        "/api/alert-media" or "/api/widgets/text" or "/api/timer" or "/api/music/player" or "/api/music/blocklist" => 8192,
        "/api/presentation" or "/api/ping" or "/api/reset" or "/api/music" or "/api/banks" or "/api/accounting" => 8192,
        _ => 1024 * 1024,
    };
    /// <summary>
    /// Lowercase hex only, at exact length. Example: 32 digits plus ".wav" is 36 characters, and
    /// "ABCD…" fails on the uppercase letters.
    /// </summary>
    private static bool IsHexFile(string value, int digits, string extension) => value.Length == digits + extension.Length
        && value.EndsWith(extension, StringComparison.Ordinal)
        && value.Take(digits).All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));
    private static bool IsDeviceName(string filename)
    {
        // Only the text before the first dot counts, with trailing spaces dropped, so "con.txt"
        // and "NUL " both reduce to a reserved name.
        var device = filename.Split('.', 2)[0].TrimEnd(' ').ToUpperInvariant();
        return device is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
            (device.Length == 4 && device[..3] is "COM" or "LPT" && device[3] is >= '1' and <= '9' or '²' or '³' or '¹');
    }
    internal static bool TryResolvePublicFile(string servePath, string urlPath, out string filePath)
    {
        // filePath can hold a full path even when false is returned later (containment or link
        // failure), so callers must use it only on true.
        filePath = "";
        try
        {
            // When the speech-asset resolver succeeds, its path is returned as is, without the
            // checks below.
            if (PiperSpeechAssets.TryResolve(servePath, urlPath, out filePath)) return true;
            var relative = Uri.UnescapeDataString(urlPath).TrimStart('/');
            // Unescaping happens once, so a remaining '%' means double-encoded input and is
            // refused. Backslash, ':' and NUL would otherwise allow alternate separators, drive or
            // stream names, or truncation.
            if (relative.Length == 0 || relative.IndexOfAny(['\\', ':', '%', '\0']) >= 0) return false;
            var parts = relative.Split('/');
            if (parts.Any(part => {
                    // Empty, dot and dot-dot segments are refused, as are names ending in '.' or '
                    // ', which Windows strips when opening a file.
                    if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || part.Any(char.IsControl)) return true;
                    return IsDeviceName(part);
                })) return false;
            // Only three shapes are servable: one allow-listed or media-extension name, "tts/<32
            // hex>.wav", or "media/info/<64 hex>.png".
            bool publicFile = parts.Length == 1 && (PublicAssets.Contains(relative) || MediaExtensions.Contains(Path.GetExtension(relative)));
            if (!publicFile && parts.Length == 2 && parts[0] == "tts") publicFile = IsHexFile(parts[1], 32, ".wav");
            if (!publicFile && parts.Length == 3 && parts[0] == "media" && parts[1] == "info") publicFile = IsHexFile(parts[2], 64, ".png");
            if (!publicFile) return false;

            // Trailing separators are trimmed so that root plus one separator is the exact prefix.
            // Example: root "C:\www" must not accept "C:\www2\a.js".
            var root = Path.GetFullPath(servePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            filePath = Path.GetFullPath(Path.Combine(root, Path.Combine(parts)));
            if (!filePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
            var cursor = root;
            // Each prefix is checked in turn, so a symbolic link or junction at any level, not
            // just the final file, causes a refusal.
            foreach (var part in parts) {
                cursor = Path.Combine(cursor, part);
                if ((File.Exists(cursor) || Directory.Exists(cursor)) &&
                    (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException) { return false; }
    }
    internal static string ReadBody(HttpListenerRequest request)
    {
        int limit = BodyLimit(request.Url?.AbsolutePath ?? "");
        // A declared Content-Length over the limit is refused before reading; a missing or false
        // length is caught by the loop below.
        if (request.ContentLength64 > limit) throw new LocalHttpInputException(413, "Request body is too large.");
        // Only bodies allowed above 3 MiB, "/upload-media" and "/api/alert-rules/upload", get 30
        // seconds; all others get 15.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(limit > 3 * 1024 * 1024 ? 30 : 15));
        using var ms = new MemoryStream(); var chunk = new byte[8192];
        try {
            while (true) {
                // Each read asks for at most limit + 1 minus what is already held, so one byte
                // past the limit is enough to detect overflow. Example: with limit 4096 and 4096
                // bytes read, the next read asks for 1 byte. WaitAsync ends the wait on timeout
                // even if the stream ignores the token.
                int read = request.InputStream.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, limit + 1 - (int)ms.Length)), cancel.Token)
                    .AsTask().WaitAsync(cancel.Token).GetAwaiter().GetResult();
                if (read == 0) break;
                ms.Write(chunk, 0, read);
                if (ms.Length > limit) throw new LocalHttpInputException(413, "Request body is too large.");
            }
            // Strict UTF-8 decoding throws on invalid bytes instead of substituting. GetBuffer
            // avoids a copy, and only the first Length bytes are decoded.
            return new UTF8Encoding(false, true).GetString(ms.GetBuffer(), 0, (int)ms.Length);
        }
        catch (OperationCanceledException) {
            // Closing the input ends the pending read. Errors from closing are ignored so that the
            // 408 still surfaces.
            try { request.InputStream.Close(); } catch { }
            throw new LocalHttpInputException(408, "Request body timed out.");
        }
        catch (DecoderFallbackException) { throw new LocalHttpInputException(400, "JSON must use UTF-8."); }
    }
    internal static (byte[] bytes, string type) DecodeMedia(string input, string requestedType)
    {
        if (requestedType is not ("wav" or "mp3" or "ogg" or "gif" or "png")) throw new ArgumentException("Unsupported media type.");
        // Check encoded length before conversion: base64 of 20 MiB plus a short data URL header.
        if (input.Length > 27962156) throw new LocalHttpInputException(413, "Media is limited to 20 MiB.");
        if (input.StartsWith("data:", StringComparison.Ordinal))
        {
            int comma = input.IndexOf(',');
            // The header must end in ";base64" and the comma must fall within the first 128
            // characters. Example: in "data:audio/wav;base64,AAAA" the comma is at index 21.
            if (comma < 0 || comma > 127 ||
                !input[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Invalid base64 media.");
            input = input[(comma + 1)..];
        }
        byte[] bytes;
        // Format errors become ArgumentException, which carries no status code, unlike the size
        // errors.
        try { bytes = Convert.FromBase64String(input); }
        catch (FormatException) { throw new ArgumentException("Invalid base64 media."); }
        if (bytes.Length == 0) throw new ArgumentException("Media file is empty.");
        if (bytes.Length > MaximumMediaBytes) throw new LocalHttpInputException(413, "Media is limited to 20 MiB.");

        string? detected = null;
        if (bytes.Length >= 12 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8)) detected = "wav";
        else if (bytes.Length >= 4 && bytes.AsSpan(0, 4).SequenceEqual("OggS"u8)) detected = "ogg";
        else if (bytes.Length >= 3 && (bytes.AsSpan(0, 3).SequenceEqual("ID3"u8) ||
                 (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0 && (bytes[1] & 0x06) != 0 && (bytes[2] & 0xF0) != 0xF0))) detected = "mp3";
        else if (bytes.Length >= 10 && (bytes.AsSpan(0, 6).SequenceEqual("GIF87a"u8) || bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8))) detected = "gif";
        else if (bytes.Length >= 24 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) detected = "png";

        // Image requests must match exactly, while any audio request accepts any audio signature.
        // Example: "mp3" with RIFF/WAVE bytes passes and returns "wav".
        if (detected == null || (requestedType is "gif" or "png" && requestedType != detected) ||
            (requestedType is "wav" or "mp3" or "ogg" && detected is not ("wav" or "mp3" or "ogg"))) {
            throw new ArgumentException("File is not a supported image or sound.");
        }
        if (detected is "gif" or "png") {
            ulong w, h;
            // GIF logical screen size is little-endian at bytes 6 to 9, and PNG IHDR is big-endian
            // at 16 to 23.
            if (detected == "gif") { w = (ulong)(bytes[6] | (bytes[7] << 8)); h = (ulong)(bytes[8] | (bytes[9] << 8)); }
            else { w = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4)); h = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4)); }
            // Each side must be from 1 to 8192 and the area at most 32000000. Example: 8000 × 4000
            // = 32000000 passes, but 8192 × 4000 = 32768000 fails.
            if (w == 0 || h == 0 || w > 8192 || h > 8192 || w * h > 32000000) throw new ArgumentException("Image dimensions are too large.");
        }
        // The detected type is returned, not the requested one.
        return (bytes, detected!);
    }
}

/// <summary>
/// Carries the HTTP status code (413, 408 or 400 above) alongside the message, so that request
/// handling can answer with it.
/// </summary>
internal sealed class LocalHttpInputException : Exception
{
    public LocalHttpInputException(int statusCode, string message) : base(message) { StatusCode = statusCode; }
    internal int StatusCode { get; }
}
