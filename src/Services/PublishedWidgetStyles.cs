/*
 * Lets each widget kind pin one style from a catalog published by the Daltavo service, and stores
 * these picks in a local JSON file keyed by kind. The catalog is fetched at most every 20 seconds
 * and kept in memory, and a failed fetch keeps the last good copy. Choose checks the requested
 * style against the current catalog, then writes the catalog's own id, name and look (and art if
 * asked) under the shared per-root lock. Each kind has a revision counter, so a stale window
 * cannot overwrite a newer pick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services
{
    /// <summary>Локально выбирает одно из опубликованных стилей и вставляет только его элементы.</summary>
    internal sealed class PublishedWidgetStyles
    {
        private readonly HttpClient _http;
        private readonly string _path;
        private readonly object _gate;
        private readonly object _catalogGate = new();
        private JArray _catalog;
        private DateTime _nextFetch;
        private static readonly HttpClient Client = new(new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false
        }) { Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 1024 * 1024 };

        internal PublishedWidgetStyles(string root, HttpClient http = null)
        {
            _http = http ?? Client;
            _path = Path.Combine(root, "private", "widgets", "published-styles.json");
            _gate = CloudSettingsAdapter.GateFor(root);
        }

        internal JArray Catalog()
        {
            lock (_catalogGate)
            {
                if (DateTime.UtcNow >= _nextFetch)
                {
                    // The next fetch time is moved forward before the request, so a failure also
                    // waits 20 seconds instead of retrying on every call.
                    _nextFetch = DateTime.UtcNow.AddSeconds(20);
                    try
                    {
                        var body = JObject.Parse(_http.GetStringAsync("https://daltavo.stream/api/styles/published").GetAwaiter().GetResult());
                        if (!(body["items"] is JArray items) || items.Count > 128) throw new InvalidDataException("Неверный ответ каталога.");
                        if (body["collection"] is JArray collection)
                        {
                            if (collection.Count > 16) throw new InvalidDataException("Неверный размер коллекции.");
                            // Collection entries are added to the end of the item list, so a
                            // catalog can hold up to 144 rows.
                            foreach (JToken item in collection) items.Add(item.DeepClone());
                        }
                        // Only a response that passed every check replaces the cached catalog.
                        _catalog = items;
                    }
                    catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException)
                    {
                        // Сбой сети не должен приводить к ошибкам выборочной подстановки.
                    }
                }
                // Throws only when no fetch has ever succeeded; otherwise a stale catalog is
                // returned.
                return _catalog ?? throw new IOException("Каталог временно недоступен.");
            }
        }

        private static string Family(string kind)
        {
            // Numbered top and roulette variants map to their base family, and a style's target is
            // matched against that family rather than the exact kind.
            if (kind == "custom_top" || Regex.IsMatch(kind, @"\Atop_[1-5]\z")) return "top";
            if (Regex.IsMatch(kind, @"\Aroulette_[1-5]\z")) return "roulette";
            if (kind is not ("top" or "bar" or "goal" or "info" or "pubg" or "text" or "donation" or "roulette"
                or "music" or "timer" or "ticker" or "faceit" or "social_likes_top"
                or "social_gifts_top" or "social_gifts_goal" or "social_likes_goal"))
                throw new ArgumentException("Неизвестный виджет.");
            return kind;
        }

        private JObject Read() => File.Exists(_path)
            ? JObject.Parse(AtomicFile.ReadAllText(_path)) : new JObject();

        internal JObject Choices(string kind)
        {
            lock (_gate)
            {
                // A null kind returns the whole file with every kind's entry.
                if (kind == null) return Read();
                Family(kind);
                // A kind with no stored pick reports revision 0, which is the revision a first
                // Choose must send.
                return Read()[kind] as JObject ?? new JObject { ["revision"] = 0 };
            }
        }

        internal JObject Choose(JObject input)
        {
            // A null id clears the pick and allows no style fields, and art is only an allowed key
            // when the caller sent it.
            if (input["id"]?.Type == JTokenType.Null) WidgetInput.Keys(input, "kind", "revision", "id");
            else if (input.ContainsKey("art")) WidgetInput.Keys(input, "kind", "revision", "id", "name", "look", "art");
            else WidgetInput.Keys(input, "kind", "revision", "id", "name", "look");
            string kind = WidgetInput.Text(input["kind"], 32, false);
            string family = Family(kind);
            long revision = WidgetInput.Integer(input["revision"], 0, 9007199254740991L - 1);
            var stored = new JObject { ["revision"] = revision + 1 };
            if (input["id"]?.Type != JTokenType.Null)
            {
                string item = (string)input["id"];
                if (!Guid.TryParseExact(item, "D", out _)) throw new ArgumentException("Неверный идентификатор стиля.");
                // The catalog is fetched before the file lock is taken, so a slow request does not
                // hold the lock shared with other settings.
                JObject found = Catalog().OfType<JObject>().FirstOrDefault(row => (string)row["id"] == item);
                JArray hidden = found?["excludedKinds"] as JArray;
                // The name, look and art the caller saw must still equal the catalog's, so a style
                // edited since the page loaded is refused instead of being saved silently.
                if (found == null || ((string)found["target"] != "all" && (string)found["target"] != family)
                    || (hidden != null && hidden.Values<string>().Contains(kind))
                    || (input.ContainsKey("art") && !JToken.DeepEquals(found["art"] ?? JValue.CreateNull(), input["art"]))
                    || !JToken.DeepEquals(found["look"], input["look"]) || !JToken.DeepEquals(found["name"], input["name"]))
                    throw new InvalidOperationException("Стиль изменился. Обновите каталог.");
                if (input["art"] is JObject)
                {
                    // Art is stored only when the caller sent an object and the catalog entry has
                    // one.
                    if (found["art"] is JObject art) stored["art"] = art.DeepClone();
                }
                // Stored fields are copied from the catalog entry, not from the input.
                foreach (string field in new[] { "id", "name", "look" }) stored[field] = found[field].DeepClone();
            }
            lock (_gate)
            {
                var root = Read();
                // A missing entry counts as revision 0. Example: stored revision 2, a caller
                // sending 2 writes 3, and a second caller still sending 2 is refused.
                if (((long?)root[kind]?["revision"]).GetValueOrDefault() != revision) throw new InvalidOperationException("Оформление изменилось в другом окне.");
                root[kind] = stored;
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                AtomicFile.WriteAllText(_path, root.ToString(Formatting.None));
                return stored;
            }
        }
    }
}
