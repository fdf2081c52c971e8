/*
 * Holds five RouletteService instances made up front for roulette_1 to roulette_5, each bound to
 * its own slot name, and treats a slot as an extra roulette only while its ExtraActive is true.
 * Change strips the action from a copy of the input and sends the rest to the chosen slot, which
 * does its own revision checks. Create picks a slot by the caller's request id, so a repeated
 * create lands on the wheel it made before instead of taking another free slot.
 */
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

/// <summary>
/// Up to five extra roulette widgets, one RouletteService slot each (roulette_1 to roulette_5).
/// A slot's widget is created, saved, removed and cleared through its own revision.
/// </summary>
public sealed class ExtraRouletteService : IDisposable
{
    private readonly RouletteService[] _slots;

    /// <summary>
    /// Slot i of the array serves roulette_(i+1); Slot relies on this order.
    /// </summary>
    public ExtraRouletteService(string basePath, DonationService donations) =>
        _slots = Enumerable.Range(1, 5).Select(i => new RouletteService(basePath, donations, slot: "roulette_" + i)).ToArray();

    /// <summary>
    /// Inactive slots are left out, so the list holds zero to five wheels.
    /// </summary>
    public JObject Snapshot() => new() { ["roulettes"] = new JArray(_slots.Where(s => s.ExtraActive).Select(s => s.ExtraSnapshot())) };

    /// <summary>
    /// An inactive slot answers as not found, which the studio wrapper turns into 409.
    /// </summary>
    public JObject Get(string kind) { var slot = Slot(kind); return slot.ExtraActive ? slot.ExtraSnapshot() : throw new InvalidOperationException("Рулетка не найдена."); }

    /// <summary>
    /// create {request}, save {kind, design_revision, config_version, config, design},
    /// remove {kind, revision}, clear {kind, request}, spin {kind, request, requester}.
    /// </summary>
    public JObject Change(JObject input)
    {
        var action = WidgetInput.Text(input["action"], 8);
        // The copy keeps the caller's object untouched while the action key is removed from what
        // the slot sees.
        var body = (JObject)input.DeepClone(); body.Remove("action");
        switch (action)
        {
            case "create":
            {
                WidgetInput.Keys(body, "request");
                var request = Request(body["request"]);
                // A repeated create returns the wheel it made the first time.
                var slot = _slots.FirstOrDefault(s => s.ExtraActive && s.ExtraRequest == request) ?? _slots.FirstOrDefault(s => !s.ExtraActive)
                    ?? throw new InvalidOperationException("Можно создать до 5 дополнительных рулеток.");
                // A slot found by its request is already active and is only shown again; only a
                // free slot is created.
                return slot.ExtraActive ? slot.ExtraSnapshot() : slot.CreateExtra(request);
            }
            // Save hands the whole body to the slot without a key check here.
            case "save": return Slot((string?)body["kind"]).SaveExtra(body);
            // After a removal the answer is the list of wheels still active.
            case "remove": WidgetInput.Keys(body, "kind", "revision"); Slot((string?)body["kind"]).RemoveExtra(WidgetInput.Integer(body["revision"], 1, 9007199254740990)); return Snapshot();
            // Clear answers with that wheel's snapshot as it stands afterwards.
            case "clear": WidgetInput.Keys(body, "kind", "request"); Slot((string?)body["kind"]).ClearExtra(Request(body["request"])); return Get((string)body["kind"]!);
            case "spin":
            {
                WidgetInput.Keys(body, "kind", "request", "requester");
                var slot = Slot((string?)body["kind"]);
                if (!slot.ExtraActive) throw new InvalidOperationException("Рулетка не найдена.");
                slot.Spin(WidgetInput.Text(body["requester"], 200, true), false, Request(body["request"]));
                return slot.ExtraSnapshot();
            }
            default: throw new ArgumentException("Неизвестное действие.");
        }
    }

    /// <summary>
    /// Only active slots are cleared.
    /// </summary>
    public void ClearPending() { foreach (var slot in _slots.Where(s => s.ExtraActive)) slot.ClearPending(); }

    public void Dispose() { foreach (var slot in _slots) slot.Dispose(); }

    /// <summary>
    /// The pattern admits only digits 1 to 5, so the last character minus '1' is always a valid
    /// index: "roulette_3" gives '3' - '1' = 2; a null kind is matched as empty and rejected.
    /// </summary>
    private RouletteService Slot(string? kind) => System.Text.RegularExpressions.Regex.IsMatch(kind ?? "", "^roulette_[1-5]$") ? _slots[kind![^1] - '1'] : throw new ArgumentException("Неизвестная рулетка.");

    private static string Request(JToken? token)
    {
        var request = WidgetInput.Text(token, 128);
        // A request id is 1 to 128 ASCII letters, digits, underscores or hyphens.
        return System.Text.RegularExpressions.Regex.IsMatch(request, "^[A-Za-z0-9_-]{1,128}$") ? request : throw new ArgumentException("Некорректный идентификатор запроса.");
    }
}
