/*
 * Stores the speech settings as one JSON file holding a value and a version, and checks every
 * value against a fixed schema before it is used or written. Snapshot reads the file, or falls
 * back to Defaults with version 0, and wraps the value with whether the voice model manifest is on
 * disk. Save is an optimistic update: the caller sends back the version it last saw, and the write
 * only succeeds if that still matches the file. A lease class tracks a bounded set of client ids,
 * each kept for a few seconds unless renewed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services
{
    /// <summary>Валидирует и сохраняет единственный атомарный файл настроек озвучки, где encoding — JSON envelope.</summary>
    public sealed class PiperSpeechSettings
    {
        /// <summary>
        /// Lives under the private widgets folder of the base path passed to the constructor.
        /// </summary>
        private readonly string _path;
        private readonly object _gate;
        private readonly string _basePath;

        public PiperSpeechSettings(string basePath)
        {
            _basePath = basePath;
            _path = Path.Combine(basePath, "private", "widgets", "speech.json");
            // Shared per base path with other settings classes, so writers to files under the same
            // root serialise on one lock.
            _gate = CloudSettingsAdapter.GateFor(basePath);
        }

        public static JObject Defaults() => JObject.Parse(
            "{\"enabled\":false,\"minimum_amount\":100,\"amount_mode\":\"minimum\",\"exact_amounts\":[],"
            + "\"voice\":\"ru_RU-denis-medium\",\"volume\":80,\"rate\":1,"
            + "\"read_name\":true,\"read_amount\":true,\"max_chars\":200}");

        /// <summary>
        /// Returns a normalised deep copy and never changes the caller's token; any rule that fails
        /// throws ArgumentException.
        /// </summary>
        public static JObject Validate(JToken token)
        {
            if (!(token is JObject raw)) throw new ArgumentException("Проверьте настройки озвучки.");
            JObject value = (JObject)raw.DeepClone();
            // Missing mode and amount list get filled in before the key check, so stored values
            // that lack these two fields still load.
            if (value["amount_mode"] == null) value["amount_mode"] = "minimum";
            if (value["exact_amounts"] == null) value["exact_amounts"] = new JArray();
            // The allowed key names come from Defaults.
            WidgetInput.Keys(value, Defaults().Properties().Select(p => p.Name).ToArray());
            foreach (string name in new[] { "enabled", "read_name", "read_amount" })
            {
                JToken flag = value[name];
                if (flag == null || flag.Type != JTokenType.Boolean) throw new ArgumentException("Проверьте переключатели озвучки.");
            }
            WidgetInput.Integer(value["minimum_amount"], 0, int.MaxValue);
            WidgetInput.Integer(value["volume"], 0, 100);
            WidgetInput.Integer(value["max_chars"], 50, 300);
            // Rate must be a number from 0.8 to 1.3 with at most two decimals: 1.05 gives 105 and
            // passes, while 1.055 gives 105.5, which is off from its rounded value by 0.5, and is
            // refused.
            if (!(value["rate"]?.Type == JTokenType.Integer || value["rate"]?.Type == JTokenType.Float)
                || !double.IsFinite((double)value["rate"]) || (double)value["rate"] < 0.8
                || (double)value["rate"] > 1.3 || Math.Abs((double)value["rate"] * 100 - Math.Round((double)value["rate"] * 100)) > 0.00000001)
                throw new ArgumentException("Скорость: от 0,8 до 1,3.");
            string voice = (string)value["voice"];
            if (voice != "ru_RU-denis-medium" && voice != "kk_KZ-raya-x_low")
                throw new ArgumentException("Выберите доступный голос.");
            string mode = (string)value["amount_mode"];
            if (!(mode == "all" || mode == "minimum" || mode == "exact")
                || !(value["exact_amounts"] is JArray amounts) || amounts.Count > 20)
                throw new ArgumentException("Проверьте режим озвучки.");
            // Duplicates are refused in every mode, even when the list is ignored because the mode
            // is not exact.
            var seen = new HashSet<long>();
            foreach (JToken amountToken in amounts)
                if (!seen.Add(WidgetInput.Integer(amountToken, 1, int.MaxValue)))
                    throw new ArgumentException("Суммы не должны повторяться.");
            if ((string)value["amount_mode"] == "exact" && amounts.Count == 0)
                throw new ArgumentException("Укажите хотя бы одну сумму.");
            return value;
        }

        public JObject Snapshot()
        {
            lock (_gate)
            {
                if (!File.Exists(_path)) return Envelope(Defaults(), 0);
                JObject raw = JObject.Parse(AtomicFile.ReadAllText(_path));
                WidgetInput.Keys(raw, "value", "version");
                // The stored version must be at least 1, since only Save writes the file and it
                // always writes version plus one; the upper bound is the largest integer a double
                // holds exactly.
                return Envelope(Validate(raw["value"]), WidgetInput.Integer(raw["version"], 1, 9007199254740991L));
            }
        }

        private JObject Envelope(JObject value, long version)
        {
            // The manifest's presence only sets the available flag; it is not part of the stored
            // value.
            bool modelOnDisk = PiperSpeechAssets.TryResolve(_basePath, "/tts-v1/manifest.json", out string manifest) && File.Exists(manifest);
            return new JObject
            {
                ["value"] = value,
                ["version"] = version,
                ["available"] = modelOnDisk,
                ["engine"] = "piper-local-v1"
            };
        }
        /// <summary>
        /// Speech counts as on only when the model is present and the setting is enabled; any read
        /// or validation error yields false.
        /// </summary>
        public bool Enabled { get { try { JObject snapshot = Snapshot(); return (bool)snapshot["available"] && (bool)snapshot["value"]["enabled"]; } catch { return false; } } }
        public JObject Save(JObject input)
        {
            WidgetInput.Keys(input, "value", "version");
            JObject value = Validate(input["value"]);
            // The bound is one less than the read limit so that version plus one still passes the
            // check in Snapshot.
            long version = WidgetInput.Integer(input["version"], 0, 9007199254740991L - 1);
            lock (_gate)
            {
                // Snapshot takes the same lock again, which is allowed because C# locks are
                // reentrant. Example: two windows both load version 3; the first save writes 4,
                // the second still sends 3 and is refused.
                if ((long)Snapshot()["version"] != version) throw new InvalidOperationException("Озвучка изменена в другом окне. Загрузите настройки заново.");
                var envelope = new JObject { ["value"] = value, ["version"] = version + 1 };
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                AtomicFile.WriteAllText(_path, envelope.ToString(Formatting.None));
                return Envelope(value, version + 1);
            }
        }
    }

    /// <summary>Общий срез клиентов Daltavo Cloud в этом процессе.</summary>
    public sealed class PlaybackLease
    {
        /// <summary>
        /// Capacity is clamped to 1 through 8; the clock can be injected, and otherwise the current
        /// UTC time is used.
        /// </summary>
        public PlaybackLease(Func<DateTime> clock = null, int capacity = 1)
        {
            _clock = clock ?? (static () => DateTime.UtcNow);
            _capacity = Math.Clamp(capacity, 1, 8);
        }
        private readonly Func<DateTime> _clock; private readonly int _capacity;
        private readonly object _gate = new(); private readonly Dictionary<string, DateTime> _owners = new();
        public const int LeaseMilliseconds = 4000;
        /// <summary>
        /// An entry expires once its deadline is at or before the current time.
        /// </summary>
        private void Prune() { foreach (string id in _owners.Where(row => row.Value <= _clock()).Select(row => row.Key).ToArray()) _owners.Remove(id); }
        public string[] Clients { get { lock (_gate) { Prune(); return _owners.Keys.ToArray(); } } }
        public static bool ValidClientId(string id) => id != null && id.Length is >= 8 and <= 128 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
        public bool TryAcquire(string clientId)
        {
            if (!ValidClientId(clientId)) return false;
            // A client that already holds a lease renews it even when the set is full, while a new
            // id is refused. Example: capacity 1, A acquires at t and holds until t+4s, so B is
            // refused until then, and the next attempt after that succeeds.
            lock (_gate) { Prune(); if (!_owners.ContainsKey(clientId) && _owners.Count >= _capacity) return false; _owners[clientId] = _clock().AddMilliseconds(LeaseMilliseconds); return true; }
        }
        public bool Active => Clients.Length > 0;
        /// <summary>
        /// Drops every holder at once rather than one client.
        /// </summary>
        public void Release() { lock (_gate) _owners.Clear(); }
    }
}
