/*
 * Keeps up to twelve custom alert rules in private/custom-alerts/rules.json, stores their uploaded
 * audio and GIF files in the same folder, and serves those files by URL. Validate checks and
 * normalizes a rule array, and Snapshot reuses it on every read of the stored file. Save uses
 * optimistic concurrency: it writes only if the caller's revision still matches, then stores
 * revision + 1. Upload stores files under random names and prunes old unreferenced ones; Save
 * refuses rules that point at pruned files. All disk access holds the lock from
 * CloudSettingsAdapter.GateFor.
 */
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

/// <summary>Stores custom alert rules and their uploaded media outside user-editable overlay settings.</summary>
public sealed class AlertRulesService
{
    private readonly string _directory, _path;
    private readonly object _gate;
    /// <summary>
    /// Upper bound for the stored revision; Save refuses to write once this value is reached, so
    /// the counter never passes it.
    /// </summary>
    private const long MaxRevision = 9007199254740991;
    // Uploaded animated GIFs may be up to 1024 × 1024 with up to 300 frames.
    private const int FileLimit = 3 * 1024 * 1024, MaxStorageBytes = 48 * 1024 * 1024;
    public AlertRulesService(string basePath)
    { _gate = CloudSettingsAdapter.GateFor(basePath); _directory = Path.Combine(basePath, "private", "custom-alerts"); _path = Path.Combine(_directory, "rules.json"); }
    public static JArray Validate(JToken value)
    {
        if (value is not JArray rules || rules.Count > 12) throw new ArgumentException("Можно добавить до 12 своих алертов.");
        var ids = new HashSet<string>(); var moneyRules = new HashSet<string>(); var result = new JArray();
        for (int index = 0; index < rules.Count; index++)
        {
            var originalToken = rules[index];
            JObject original = originalToken as JObject ?? throw new ArgumentException("Проверьте алерт.");
            // The allowed key list includes keyword only when the rule already has one, so rules
            // without a keyword remain valid.
            WidgetInput.Keys(original, original.ContainsKey("keyword")
                ? ["id", "name", "amount", "match", "enabled", "sound_url", "gif_url", "keyword"]
                : ["id", "name", "amount", "match", "enabled", "sound_url", "gif_url"]);
            string keyword = original.ContainsKey("keyword") ? Text(original, "keyword") : "";
            // A keyword must start with a lowercase letter and be 2–24 characters of lowercase
            // letters, digits, _ or -; an empty string means the rule has no keyword.
            if (keyword != "" && !Regex.IsMatch(keyword, "^[a-z][a-z0-9_-]{1,23}$")) throw new ArgumentException("Код: 2–24 латинских символа, цифры, _ или -.");
            string id = Text(original, "id"), name = Text(original, "name"), match = Text(original, "match");
            // An id must be 16 lowercase hex digits and unique within the array. A name must be
            // non-blank and at most 80 characters before trimming. It must contain no control
            // characters, bidirectional override or isolate marks, or unpaired surrogate halves.
            if (!Regex.IsMatch(id, "^[a-f0-9]{16}$") || !ids.Add(id) ||
                string.IsNullOrWhiteSpace(name) || name.Length > 80 ||
                Regex.IsMatch(name, @"[\x00-\x1F\x7F-\x9F\u202A-\u202E\u2066-\u2069]|[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]") ||
                match is not ("exact" or "from") || original["enabled"] is not { Type: JTokenType.Boolean }) throw new ArgumentException("Проверьте название и режим алерта.");
            long amount = WidgetInput.Integer(original["amount"], 1, int.MaxValue);
            // Keyword rules collide only on the same keyword, and other rules collide on mode plus
            // amount. So two "exact:100" rules fail, while "exact:100" and "from:100" can coexist.
            if (!moneyRules.Add(keyword != "" ? "meme:" + keyword : match + ":" + amount)) throw new ArgumentException("Для этой суммы и режима уже есть алерт.");
            string soundUrl = ValidateUrl(Text(original, "sound_url"), false), gifUrl = ValidateUrl(Text(original, "gif_url"), true);
            // The clone keeps every original field and overwrites only the trimmed name and the
            // two checked URLs.
            var normalized = (JObject)original.DeepClone();
            normalized["name"] = name.Trim();
            normalized["sound_url"] = soundUrl;
            normalized["gif_url"] = gifUrl;
            result.Add(normalized);
        }
        return result;
    }
    private static string Text(JObject value, string key)
    { if (value[key] is not { Type: JTokenType.String }) throw new ArgumentException("Проверьте поля алерта."); return (string)value[key]!; }
    private static string ValidateUrl(string value, bool gif)
    {
        // An empty value means no media. Otherwise it must be a built-in collection file, an
        // uploaded media path, a built-in alert sound, or, for sounds only, an external HTTPS
        // link.
        if (value == "") return value;
        if (Regex.IsMatch(value, gif ? "^/collection-(?:spark|heart|gift|gg|wave|wow)\\.gif$" : "^/collection-(?:chime|arcade|level|bell|pulse|success)\\.wav$")) return value;
        if (value.Length > 2048 || value.Any(char.IsWhiteSpace) || value.Any(char.IsControl)) throw new ArgumentException("Некорректная ссылка.");
        // An uploaded path passes only if its extension fits the field: .gif in gif_url, and wav,
        // mp3 or ogg in sound_url.
        if (MediaPath.Match(value).Success && gif == value.EndsWith(".gif", StringComparison.Ordinal)) return value;
        if (!gif && Regex.IsMatch(value, "^/builtin-alert-(default|big|mega|scary)\\.wav$")) return value;
        // Use a real DNS host/public suffix rather than any arbitrary dotted string.
        // Reject userinfo, localhost, and common local/reserved suffixes.
        if (!gif && Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.UserInfo == "" && uri.Fragment == "" &&
            Regex.IsMatch(uri.Host, @"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$", RegexOptions.IgnoreCase) &&
            !Regex.IsMatch(uri.Host, @"(?:^|\.)(?:localhost|local|internal|lan|test|invalid|example|onion)$", RegexOptions.IgnoreCase)) return value;
        // GIFs have no external-link branch, so any other gif_url value ends here.
        throw new ArgumentException("Для звука нужна прямая HTTPS-ссылка. GIF загрузите с компьютера.");
    }
    public JObject Snapshot()
    {
        lock (_gate)
        {
        // When no file exists yet, this returns an empty set at revision 0, which is the revision
        // a first Save must send.
        if (!File.Exists(_path)) return new JObject { ["rules"] = new JArray(), ["revision"] = 0 };
        var result = JObject.Parse(AtomicFile.ReadAllText(_path));
        WidgetInput.Keys(result, ["rules", "revision"]);
        // Stored data is checked again on every read; a stored revision must be at least 1 because
        // Save only ever writes revision + 1.
        Validate(result["rules"]!);
        WidgetInput.Integer(result["revision"], 1, MaxRevision);
        return result;
        }
    }
    public JObject Save(JObject input)
    {
        WidgetInput.Keys(input, ["rules", "revision"]);
        var rules = Validate(input["rules"]!);
        // Input is validated before the lock is taken; revision 0 is accepted so that a first save
        // can match the empty snapshot.
        long revision = WidgetInput.Integer(input["revision"], 0, MaxRevision);
        lock (_gate)
        {
        // Snapshot re-enters the same lock, which a C# lock allows on the thread that owns it. A
        // mismatch means another save has landed since the caller loaded.
        if ((long)Snapshot()["revision"]! != revision) throw new InvalidOperationException("Алерты изменены в другом окне. Загрузите сохранённые.");
        if (revision == MaxRevision) throw new InvalidOperationException("Достигнут предел изменений.");
        foreach (JObject rule in rules.OfType<JObject>())
            foreach (var key in new[] { "sound_url", "gif_url" })
            {
                var match = MediaPath.Match((string?)rule[key] ?? "");
                // Upload may have pruned an unreferenced file after its URL was handed out, so
                // saved rules may point only at files that are still on disk.
                if (match.Success && !File.Exists(Path.Combine(_directory, match.Groups[1].Value)))
                    throw new InvalidOperationException("Загрузка больше недоступна. Выберите файл заново.");
            }
        var data = new JObject { ["rules"] = rules, ["revision"] = revision + 1 };
        Directory.CreateDirectory(_directory);
        AtomicFile.WriteAllText(_path, data.ToString(Formatting.None));
        return data;
        }
    }
    public object Upload(JObject input)
    {
        WidgetInput.Keys(input, ["kind", "type", "data"]);
        // The kind must be "custom_" followed by 16 lowercase hex digits, the same shape as a rule
        // id.
        if (!Regex.IsMatch(Text(input, "kind"), "^custom_[a-f0-9]{16}$")) throw new ArgumentException("Неизвестный алерт.");
        string type = Text(input, "type");
        if (type is not ("audio" or "gif")) throw new ArgumentException("Выберите звук или GIF.");
        string encoded = Text(input, "data");
        // Reject before Convert.FromBase64String allocates any binary data.
        if (encoded.Length > 4 * 1024 * 1024) throw new LocalHttpInputException(413, "Файл должен быть не больше 3 МиБ.");
        (byte[] Bytes, string Extension) media = LocalHttpSecurity.DecodeMedia(encoded, type == "gif" ? "gif" : "wav");
        // Base64 turns 3 bytes into 4 characters, so 3 MiB (3,145,728 bytes) is 4,194,304
        // characters, which matches the earlier text limit. The decoded length is still checked
        // against FileLimit.
        if (media.Bytes.Length > FileLimit) throw new LocalHttpInputException(413, "Файл должен быть не больше 3 МиБ.");
        // Audio only has to reach 44 bytes here, while a GIF goes through the structural check in
        // ValidateGif.
        if (type == "gif") ValidateGif(media.Bytes); else if (media.Bytes.Length < 44) throw new ArgumentException("Не удалось прочитать звуковой файл.");
        lock (_gate)
        {
        Directory.CreateDirectory(_directory);
        // Keep the eight newest unreferenced uploads and never delete media a saved rule still uses.
        var referenced = Snapshot()["rules"]!.SelectMany(r => new[] { (string?)r["sound_url"], (string?)r["gif_url"] }).ToHashSet(StringComparer.Ordinal);
        // Only names matching MediaPath are candidates. They are sorted newest first by creation
        // time, referenced ones are dropped, and the first eight of the rest survive. For example,
        // with 11 unreferenced uploads the 3 oldest are deleted.
        var stale = new DirectoryInfo(_directory).GetFiles().Where(f => MediaPath.IsMatch("/api/custom-alert-media/" + f.Name)).OrderByDescending(f => f.CreationTimeUtc).ToArray()
            .Where(f => !referenced.Contains("/api/custom-alert-media/" + f.Name)).Skip(8);
        foreach (var file in stale) file.Delete();
        // The 48 MiB limit counts every file in the folder, rules.json included, plus the new
        // upload.
        if (new DirectoryInfo(_directory).GetFiles().Sum(f => f.Length) + media.Bytes.Length > MaxStorageBytes)
            throw new InvalidOperationException("Хранилище алертов заполнено. Сохраните выбранные файлы и попробуйте снова.");
        // A 32-hex-digit GUID name plus the decoded extension matches MediaPath, so ReadMedia and
        // Save can resolve the returned URL.
        string generated = Guid.NewGuid().ToString("N") + "." + media.Extension;
        var final = Path.Combine(_directory, generated); var temp = final + ".tmp";
        try { File.WriteAllBytes(temp, media.Bytes); File.Move(temp, final); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // The URL is not referenced until a rule using it is saved. Until then, a later Upload can
        // prune the file once eight newer unreferenced files exist.
        return new { url = "/api/custom-alert-media/" + generated, bytes = media.Bytes.Length };
        }
    }
    public (byte[] Bytes, string ContentType)? ReadMedia(string path)
    {
        // Unknown paths, missing files and files larger than FileLimit all return null instead of
        // throwing.
        var match = MediaPath.Match(path);
        if (!match.Success) return null;
        lock (_gate)
        {
        string file = Path.Combine(_directory, match.Groups[1].Value);
        if (!File.Exists(file)) return null;
        if (new FileInfo(file).Length > FileLimit) return null;
        byte[] bytes = File.ReadAllBytes(file);
        // The content type follows the extension captured by MediaPath, with audio/wav as the
        // fallback arm.
        string ct = match.Groups[2].Value switch { "gif" => "image/gif", "mp3" => "audio/mpeg", "ogg" => "audio/ogg", _ => "audio/wav" };
        return (bytes, ct);
        }
    }
    /// <summary>
    /// Group 1 is the bare file name, made of 32 lowercase hex digits and an extension with no
    /// separators, and group 2 is the extension.
    /// </summary>
    private static readonly Regex MediaPath = new("^/api/custom-alert-media/([a-f0-9]{32}\\.(gif|wav|mp3|ogg))$", RegexOptions.CultureInvariant);

    // Accept only well-formed GIFs within 1024 × 1024, with at most 300 frames and a bounded decoded pixel total.
    private static void ValidateGif(byte[] bytes)
    {
        // Invalid always throws, so the code after each call runs only for data that passed the
        // check.
        void Invalid() => throw new ArgumentException("Нужен корректный GIF до 1024 × 1024 с короткой анимацией.");
        if (bytes.Length < 14) Invalid();
        // Width and height are the little-endian logical screen size at offsets 6–9, which follow
        // the 6-byte signature.
        int width = bytes[6] | bytes[7] << 8, height = bytes[8] | bytes[9] << 8;
        if (width == 0 || height == 0 || width > 1024 || height > 1024) Invalid();
        // Parsing starts at offset 13, after the header and screen descriptor. A global color
        // table is skipped when bit 0x80 of byte 10 is set; its size is 3 × 2^(n+1), so n = 7
        // gives 768 bytes and p = 781.
        int p = 13 + ((bytes[10] & 0x80) != 0 ? 3 * (1 << ((bytes[10] & 7) + 1)) : 0), frames = 0, pixels = 0;
        while (p < bytes.Length)
        {
            int introducer = bytes[p++];
            // 0x3B is the trailer; it must be the final byte and must follow at least one frame.
            if (introducer == 0x3B) { if (frames == 0 || p != bytes.Length) Invalid(); return; }
            // 0x21 starts an extension; its label byte is skipped and its sub-blocks are consumed.
            if (introducer == 0x21) { if (p >= bytes.Length) Invalid(); p++; Blocks(); continue; }
            if (introducer != 0x2C || p + 9 > bytes.Length) Invalid();
            int left = Word(p), top = Word(p + 2), w = Word(p + 4), h = Word(p + 6), flags = bytes[p + 8]; p += 9;
            // Each image must lie inside the canvas, with at most 300 frames and 64,000,000 summed
            // pixels. Since 1024 × 1024 is 1,048,576, 61 full frames fit and 62 exceed the cap.
            if (w == 0 || h == 0 || left + w > width || top + h > height || ++frames > 300 || (pixels += w * h) > 64_000_000) Invalid();
            // A local color table follows the descriptor when its flag bit is set, and it is sized
            // like the global table.
            if ((flags & 0x80) != 0) p += 3 * (1 << ((flags & 7) + 1));
            // The LZW minimum code size must be 2–8, and the image data must then carry at least
            // one byte.
            if (p >= bytes.Length || bytes[p] is < 2 or > 8) Invalid(); p++;
            if (Blocks() == 0) Invalid();
        }
        // Running out of bytes before a trailer is reached is rejected.
        Invalid();
        int Word(int i) => bytes[i] | bytes[i + 1] << 8;
        // Reads length-prefixed sub-blocks until a zero length and returns the summed payload
        // size. It throws if any length runs past the end.
        int Blocks()
        {
            int total = 0;
            while (true)
            {
                if (p >= bytes.Length) Invalid(); int n = bytes[p++];
                if (n == 0) return total;
                p += n; total += n;
                if (p > bytes.Length) Invalid();
            }
        }
    }
}
