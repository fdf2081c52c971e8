using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace DaltaVo.Services;

public sealed partial class RouletteService
{
    /// <summary>
    /// Takes exactly what the snapshot's config holds, so a configuration read from the studio or
    /// the cloud can be saved back unchanged.
    /// </summary>
    private static Configuration ParseConfiguration(JObject input)
    {
        // The config is read only from snake_case keys; the tests show that a config with
        // MinimumAmount in place of minimum_amount is refused.
        WidgetInput.Keys(input, "enabled", "auto", "minimum_amount", "match_mode", "duration_seconds", "hold_seconds", "items");
        var minimum = input["minimum_amount"]!;
        // A JSON string such as "100" is refused even if it would parse. The number is read from
        // the token's own JSON text in invariant culture, so 2500.5 is taken as written. 12.345 is
        // refused because rounding it to two places changes it.
        if (minimum.Type is not (JTokenType.Integer or JTokenType.Float) || !decimal.TryParse(minimum.ToString(Newtonsoft.Json.Formatting.None), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0 || amount > 214748364700m || decimal.Round(amount, 2) != amount)
            throw new ArgumentException("Минимальная сумма рулетки: больше 0, не более двух знаков после запятой.");
        var match = (string?)(input["match_mode"] as JValue);
        if (match is not ("at_least" or "exact")) throw new ArgumentException("Неизвестный режим суммы рулетки.");
        // A value that is not an array is refused here, as is an array with fewer than 2 or more
        // than 50 items.
        if (input["items"] is not JArray items || items.Count < 2 || items.Count > 50) throw new ArgumentException("В рулетке должно быть от 2 до 50 вариантов.");
        var options = new List<Option>();
        foreach (var item in items)
        {
            if (item is not JObject option) throw new ArgumentException("Проверьте варианты рулетки.");
            WidgetInput.Keys(option, "id", "label", "weight");
            var id = (string?)(option["id"] as JValue) ?? "";
            // A missing id becomes "", which fails the pattern. Ids are compared ordinally, so "A"
            // and "a" count as different ids.
            if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,64}$") || options.Any(o => o.Id == id)) throw new ArgumentException("У каждого варианта рулетки нужен свой идентификатор.");
            options.Add(new Option { Id = id, Label = WidgetInput.Text(option["label"], 100), Weight = ReadInteger(option["weight"], 1, 1000, "Вес варианта") });
        }
        return new Configuration
        {
            Enabled = ReadBoolean(input, "enabled"), Auto = ReadBoolean(input, "auto"), MinimumAmount = amount, MatchMode = match,
            DurationSeconds = ReadInteger(input["duration_seconds"], 1, 60, "Длительность вращения"),
            HoldSeconds = ReadInteger(input["hold_seconds"], 0, 60, "Показ результата"),
            Items = options
        };
    }
}
