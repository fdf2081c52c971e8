/*
 * Stores the configuration of a single text widget in private/widgets/text.json, with a revision
 * number for optimistic concurrency. Validate checks the keys, types, choices and ranges of every
 * field and returns a deep copy. Snapshot returns the stored file after checking it again, or the
 * defaults at revision 0 if no file exists. Save accepts a change only if the caller's revision
 * equals the stored revision, then writes revision + 1 atomically. The lock comes from
 * CloudSettingsAdapter.GateFor(basePath), so it is shared with other code that asks for the same
 * base path.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows;
using Newtonsoft.Json.Linq;
using IOPath = System.IO.Path;

namespace DaltaVo.Services;

public sealed class TextWidgetService
{
    private readonly string _path;
    private readonly object _gate;
    /// <summary>
    /// 2^53 − 1, the largest integer a JSON or JavaScript number holds exactly.
    /// </summary>
    private const long MaximumRevision = 9_007_199_254_740_991;

    public TextWidgetService(string basePath)
    {
        _gate = CloudSettingsAdapter.GateFor(basePath);
        _path = IOPath.Combine(basePath, "private", "widgets", "text.json");
    }

    public static JObject Defaults() => JObject.Parse(
        "{\"text\":\"Рад видеть вас на стриме!\",\"theme\":\"studio\",\"color\":\"#ffffff\"," +
        "\"accent\":\"#ef5862\",\"background\":\"#191919\",\"opacity\":95,\"font\":\"Segoe UI\"," +
        "\"font_size\":32,\"width\":800,\"height\":180,\"padding\":24,\"align\":\"center\"," +
        "\"vertical\":\"center\",\"motion\":true}");

    public static JObject Validate(JToken? value)
    {
        if (value is not JObject config) throw new ArgumentException("Проверьте настройки текста.");
        // The allowed key names are taken from Defaults, so a new field must be added there as
        // well as checked below.
        WidgetInput.Keys(config, Defaults().Properties().Select(p => p.Name).ToArray());
        void CheckChoice(string key, string[] choices)
        {
            if (config[key] is not { Type: JTokenType.String } || !choices.Contains((string)config[key]!))
                throw new ArgumentException("Неизвестный вариант оформления.");
        }
        if (config["text"] is not { Type: JTokenType.String })
            throw new ArgumentException("Укажите текст.");
        var text = config["text"]!.Value<string>()!;
        // The pattern rejects control characters except line feed, bidirectional embedding and
        // isolate characters, and unpaired UTF-16 surrogates.
        if (text.Length > 1000 || Regex.IsMatch(text,
            @"[\x00-\x09\x0B-\x1F\x7F-\x9F\u202A-\u202E\u2066-\u2069]|" +
            @"[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]"))
            throw new ArgumentException("До 1000 символов, без управляющих знаков.");
        var themes = new[] { "studio", "minimal", "glass", "scene-craft", "scene-ranks", "scene-frost",
            "scene-metal", "scene-gold", "scene-ice", "scene-ember", "scene-nebula", "scene-rose",
            "scene-snow", "scene-holiday", "scene-news" };
        CheckChoice("theme", themes);
        CheckChoice("font", new[] { "Segoe UI", "Arial", "Montserrat", "Oswald", "Monocraft", "Consolas" });
        CheckChoice("align", new[] { "left", "center", "right" });
        CheckChoice("vertical", new[] { "top", "center", "bottom" });
        foreach (var key in new[] { "color", "accent", "background" })
            if (config[key] is not { Type: JTokenType.String } || !Regex.IsMatch((string)config[key]!, "^#[A-Fa-f0-9]{6}$"))
                throw new ArgumentException("Выберите корректный цвет.");
        foreach (var (key, min, max) in new[] { ("opacity", 0, 100), ("font_size", 12, 96), ("width", 200, 1600),
                                               ("height", 60, 1000), ("padding", 0, 80) })
            WidgetInput.Integer(config[key], min, max);
        if (config["motion"] is not { Type: JTokenType.Boolean })
            throw new ArgumentException("Проверьте переключатель анимации.");
        // A copy is returned, so later changes to the caller's token cannot alter what gets saved.
        return (JObject)config.DeepClone();
    }

    public JObject Snapshot()
    {
        lock (_gate)
        {
            // With no file the revision is 0, so the first Save must send 0. Stored revisions
            // start at 1, which is why the file check below requires at least 1.
            if (!File.Exists(_path)) return new JObject { ["config"] = Defaults(), ["revision"] = 0 };
            var snapshot = JObject.Parse(AtomicFile.ReadAllText(_path));
            WidgetInput.Keys(snapshot, "config", "revision");
            Validate(snapshot["config"]);
            WidgetInput.Integer(snapshot["revision"], 1, MaximumRevision);
            return snapshot;
        }
    }

    public JObject Save(JObject input)
    {
        WidgetInput.Keys(input, "config", "revision");
        var config = Validate(input["config"]);
        var revision = WidgetInput.Integer(input["revision"], 0, MaximumRevision);
        lock (_gate)
        {
            // Snapshot takes the same lock again, which Monitor allows for the same thread. A
            // stale revision is rejected rather than merged.
            if ((long)Snapshot()["revision"]! != revision)
                throw new InvalidOperationException("Текст изменён в другом окне. Загрузите сохранённый вариант.");
            if (revision == MaximumRevision) throw new InvalidOperationException("Достигнут предел изменений.");
            var value = new JObject { ["config"] = config, ["revision"] = revision + 1 };
            Directory.CreateDirectory(IOPath.GetDirectoryName(_path)!);
            AtomicFile.WriteAllText(_path, value.ToString(Newtonsoft.Json.Formatting.None));
            return value;
        }
    }
}
