/*
 * Stores up to five extra donor tops, each with a kind, request id, title, period and design, in
 * extra-tops.json together with one revision for the whole set. Each Change re-reads the file
 * under the gate, checks the caller's revision against the stored one, edits the list, raises the
 * revision by one and writes it back. Snapshot reads the stored set and fills each top's live
 * ranking from DonationService for its period, so rankings are never saved, only the settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

/// <summary>
/// Up to five extra top widgets (top_1 to top_5), each a donor top over its own period with its own
/// title and design. Changes are compare-and-set on one revision for the whole set.
/// </summary>
public sealed class ExtraTopService
{
    private const long MaxRevision = 9007199254740990L;
    private readonly string _path;
    private readonly DonationService _donations;
    private readonly object _gate = new();

    public ExtraTopService(string basePath, DonationService donations)
    {
        _path = Path.Combine(basePath, "private", "widgets", "extra-tops.json");
        _donations = donations;
    }

    /// <summary>
    /// Nothing is cached; each call parses the file afresh, and a missing file reads as revision 0
    /// with no tops.
    /// </summary>
    private JObject Read() => File.Exists(_path) ? JObject.Parse(AtomicFile.ReadAllText(_path)) : new JObject { ["revision"] = 0, ["tops"] = new JArray() };

    public JObject Snapshot(string? currency)
    {
        // Only the read is locked; rankings are fetched afterwards into this parsed copy, which is
        // never written back.
        JObject state; lock (_gate) state = Read();
        foreach (var top in ((JArray)state["tops"]!).OfType<JObject>())
            top["top"] = JObject.FromObject(_donations.GetTopPeriod((string)top["period"]!, currency))["top"];
        return state;
    }

    /// <summary>
    /// create {revision, request, title, period}, save {revision, kind, title, period, design},
    /// remove {revision, kind}. A repeated create with the same request returns the set as it is.
    /// </summary>
    public JObject Change(JObject input)
    {
        var action = WidgetInput.Text(input["action"], 8);
        WidgetInput.Keys(input, action switch
        {
            "create" => ["action", "revision", "request", "title", "period"],
            "save" => ["action", "revision", "kind", "title", "period", "design"],
            "remove" => ["action", "revision", "kind"],
            _ => throw new ArgumentException("Неизвестное действие."),
        });
        // Create, save and remove all must send the revision they last saw.
        var revision = WidgetInput.Integer(input["revision"], 0, MaxRevision);
        // Remove takes no title or period, so both are left empty and the period check is skipped
        // for it.
        var title = action == "remove" ? "" : WidgetInput.Text(input["title"], 80);
        var period = action == "remove" ? "" : WidgetInput.Text(input["period"], 8);
        if (action != "remove" && period is not ("all" or "day" or "week" or "month" or "year")) throw new ArgumentException("Неизвестный период топа.");
        lock (_gate)
        {
            var state = Read();
            var tops = (JArray)state["tops"]!;
            // A create whose request is already stored returns the set before the revision check,
            // so a retried create with a now-stale revision still gets the set rather than a
            // conflict.
            if (action == "create" && tops.Any(t => (string?)t["request"] == (string?)input["request"])) return Snapshot(null);
            // A stale revision means another window saved first; nothing is changed and the studio
            // answers 409.
            if (revision != (long)state["revision"]!) throw new InvalidOperationException("Топы изменены в другом окне. Загрузите сохранённый вариант.");
            if (action == "create")
            {
                var request = WidgetInput.Text(input["request"], 128);
                // The first kind not in use is taken, so after top_2 is removed the next create
                // reuses top_2.
                var kind = Enumerable.Range(1, 5).Select(i => "top_" + i).FirstOrDefault(k => !tops.Any(t => (string?)t["kind"] == k))
                    ?? throw new InvalidOperationException("Можно создать до 5 дополнительных топов.");
                tops.Add(new JObject { ["kind"] = kind, ["request"] = request, ["title"] = title, ["period"] = period, ["design"] = new JObject() });
            }
            else
            {
                // Save and remove both need an existing kind; an unknown one is a bad value, not a
                // conflict.
                var top = tops.OfType<JObject>().FirstOrDefault(t => (string?)t["kind"] == (string?)input["kind"]) ?? throw new ArgumentException("Топ не найден.");
                if (action == "remove") top.Remove();
                else { top["title"] = title; top["period"] = period; top["design"] = WidgetInput.Design(input["design"]); }
            }
            // For example, a change sent with revision 4 against a stored 4 stores 5, and a second
            // window still holding 4 is then refused.
            state["revision"] = revision + 1;
            AtomicFile.WriteAllText(_path, state.ToString(Formatting.None));
        }
        // The answer is read back from the file with rankings in the default currency.
        return Snapshot(null);
    }
}
