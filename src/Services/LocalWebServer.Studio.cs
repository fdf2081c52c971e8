/*
 * Serves the studio's JSON routes for LocalWebServer: HandleStudioExtras takes the settings routes
 * and answers both GET and POST, HandleStudioPost takes the remaining POST routes and reads the
 * body once up front. Each route body runs inside Studio, which sends the returned object as JSON
 * or maps the thrown exception to a status code, so services report a bad value, a conflict or a
 * disabled bank just by throwing. Several saves then ask the cloud, when one is set, to sync. The
 * Receiving flag lets the main window stop Android notifications without touching any other route.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using DaltaVo.Models;

namespace DaltaVo.Services
{
    public partial class LocalWebServer
    {
        /// <summary>
        /// The studio's own settings routes, read and saved through the service that owns each.
        /// Returns false for any other path. A conflict with a newer revision answers 409, a bad
        /// value 400 with its message.
        /// </summary>
        private bool HandleStudioExtras(string path, HttpListenerRequest req, HttpListenerResponse res, bool post)
        {
            // The path check comes first so that an unknown path returns false and the caller can
            // try its other handlers.
            if (path is not ("/api/widgets/text" or "/api/speech" or "/api/alert-rules" or "/api/alert-rules/upload" or "/api/widgets/styles" or "/api/widgets/styles/catalog"
                or "/api/widgets/custom-top" or "/api/widgets/custom-top/archive" or "/api/widgets/roulettes")) return false;
            Studio(res, () =>
            {
                // The body is read only when a POST case calls Body, so GET requests never touch
                // it.
                JObject Body() => JObject.Parse(LocalHttpSecurity.ReadBody(req));
                switch (path)
                {
                    case "/api/widgets/text":
                        if (!post) return _textWidget.Snapshot();
                        var text = _textWidget.Save(Body()); _cloud?.RequestSync(); return text;
                    case "/api/speech": return post ? _piperSpeech.Save(Body()) : _piperSpeech.Snapshot();
                    case "/api/alert-rules": return post ? _alertRules.Save(Body()) : _alertRules.Snapshot();
                    // A GET on an upload-only or read-only path throws NotSupportedException,
                    // which Studio answers with 405.
                    case "/api/alert-rules/upload": return post ? _alertRules.Upload(Body()) : throw new NotSupportedException();
                    // A GET lists the style choices for the kind in the query string.
                    case "/api/widgets/styles": return post ? _publishedStyles.Choose(Body()) : _publishedStyles.Choices(req.QueryString["kind"]);
                    case "/api/widgets/styles/catalog": return post ? throw new NotSupportedException() : new JObject { ["items"] = _publishedStyles.Catalog() };
                    case "/api/widgets/custom-top": return post ? _manualTop.Save(Body()) : _manualTop.Snapshot();
                    case "/api/widgets/custom-top/archive": return post ? _manualTop.ChangeArchive(Body()) : _manualTop.Archive();
                    // The roulettes route lists every active wheel, or one wheel when the query
                    // names its kind.
                    default: return post ? _extraRoulettes.Change(Body()) : req.QueryString["kind"] is { } kind ? _extraRoulettes.Get(kind) : _extraRoulettes.Snapshot();
                }
            });
            return true;
        }

        /// <summary>
        /// The POST routes of the studio, the widgets and the Android companion (the sixteen paths
        /// HandlePostCore hands over). /api/reset, /api/info and /api/roulette arrive under the
        /// settings gate.
        /// </summary>
        private void HandleStudioPost(string path, HttpListenerRequest req, HttpListenerResponse res)
        {
            // While intake is stopped the Android route answers 423 before its body is read.
            if (path == "/api/notification" && !Receiving) { SendJson(res, new { accepted = false, outcome = "rejected", reason = "receiving_paused" }, 423); return; }
            // This parse runs outside Studio, and a JSON parse error is not one of the exceptions
            // Studio maps.
            var data = JObject.Parse(LocalHttpSecurity.ReadBody(req));
            Studio(res, () =>
            {
                switch (path)
                {
                    case "/api/alerts": return _donationService.ControlAlerts(data);
                    case "/api/goal/current":
                        WidgetInput.Keys(data, "current_minor", "expected_minor");
                        // Both amounts are in minor units and must lie between zero and the
                        // parser's largest amount.
                        return _donationService.SetGoalCurrent(WidgetInput.Integer(data["current_minor"], 0, KaspiIosParser.MaxAmountMinor), WidgetInput.Integer(data["expected_minor"], 0, KaspiIosParser.MaxAmountMinor));
                    case "/api/widgets/tops": return _extraTops.Change(data);
                    case "/api/music/player":
                        return _music.Player((string)data["client_id"], InputText(data, "action"), (string)data["item_id"], (string)data["title"],
                            (double?)data["duration"], (double?)data["elapsed"], (int?)data["error_code"]);
                    case "/api/presentation":
                    {
                        // Mode and theme are each optional; an absent one is passed as null, and a
                        // present one must be one of the listed names.
                        string mode = data["mode"] is null ? null : InputText(data, "mode"), theme = data["theme"] is null ? null : InputText(data, "theme");
                        if (mode is not (null or "lite" or "studio" or "glass" or "daltavo") || theme is not (null or "dark" or "light")) throw new ArgumentException("Неизвестный вид студии.");
                        var saved = SavePresentation(mode, theme);
                        return new { mode = saved.Mode, theme = saved.Theme };
                    }
                    case "/api/notification": return ReceiveAndroid(data);
                    case "/api/donations/remove": return _donationService.RemoveDonation(InputText(data, "id"));
                    case "/api/donors/blacklist": return _donationService.ChangeBlockedName(InputText(data, "action"), InputText(data, "name"));
                    case "/api/reset":
                    {
                        // Scopes other than stream and settings go to the donation service as a
                        // widget name.
                        var scope = InputText(data, "scope");
                        // A stream reset also drops local alerts still waiting in the queue.
                        if (scope == "stream") _queueService.ResetPending(ClearStreamScreen);
                        else if (scope == "settings") { ResetPresentationSettings(); _cloud?.RequestSync(); }
                        else _donationService.ResetWidget(scope);
                        return new { ok = true, scope };
                    }
                    case "/api/music": _music.Command(InputText(data, "action"), data["id"] is null ? null : InputText(data, "id")); return _music.GetSnapshot();
                    case "/api/banks": return _banks.SaveSelection(data);
                    case "/api/info": { var info = _info.Save(data); _cloud?.RequestSync(); return info; }
                    // Background is true only for a JSON boolean true; a string such as "true"
                    // counts as false.
                    case "/api/info/icon": return new { url = _info.UploadIcon(InputText(data, "data"), data["background"]?.Type == JTokenType.Boolean && (bool)data["background"]) };
                    case "/api/roulette":
                    {
                        var action = InputText(data, "action");
                        // Saving needs a config object; any other type is a 400.
                        if (action == "save") { var saved = _roulette.SaveConfiguration(data["config"] as JObject ?? throw new ArgumentException("Нет настроек рулетки.")); _cloud?.RequestSync(); return saved; }
                        // Test follows the same boolean rule, and request_id is passed only when
                        // sent.
                        if (action == "spin") { _roulette.Spin(InputText(data, "requester"), data["test"]?.Type == JTokenType.Boolean && (bool)data["test"], data["request_id"] is null ? null : InputText(data, "request_id")); return _roulette.GetSnapshot(); }
                        if (action == "clear") { _roulette.ClearPending(); return _roulette.GetSnapshot(); }
                        throw new ArgumentException("Неизвестное действие рулетки.");
                    }
                    case "/api/banks/preview": return _banks.Preview(InputText(data, "bank_id"), InputText(data, "title"), InputText(data, "subtitle"), InputText(data, "text"));
                    default:
                        // The default case serves the one path left, the accounting save, which
                        // takes exactly a mode and a rate.
                        WidgetInput.Keys(data, "mode", "rate");
                        return _donationService.SaveAccounting(InputText(data, "mode"), (decimal)data["rate"]);
                }
            });
        }

        /// <summary>False while the main window has stopped the intake; the Android route then answers 423.</summary>
        public bool Receiving { get; set; } = true;

        /// <summary>
        /// A notification the Android companion read on the phone: the bank is found from the
        /// app's package (and name or heading when sent), and the companion's notification id
        /// keeps a repeat from counting twice.
        /// </summary>
        private object ReceiveAndroid(JObject data)
        {
            // Package, title and text are read for every notification; app is optional.
            string package = InputText(data, "package"), title = InputText(data, "title"), text = InputText(data, "text");
            // The bank is chosen from the app name when sent, the package and the title.
            var bank = _banks.Profiles.ResolveSource(data["app"] is null ? null : InputText(data, "app"), package, title);
            // An app that matches no bank is answered as not accepted rather than as an error.
            if (bank is null) return new { accepted = false, outcome = "unknown_app" };
            var result = _banks.Receive(bank.Id, title, InputText(data, "subtitle"), text, InputText(data, "id"), "android", package);
            return new { accepted = result.Accepted, outcome = result.Outcome, bank_id = result.BankId };
        }

        private static void Studio(HttpListenerResponse res, Func<object> action)
        {
            object result;
            // Catches are tried in order: BankDisabledException gives 423,
            // InvalidOperationException 409, NotSupportedException 405, ArgumentException and its
            // subclasses 400, and IOException 503 except FileNotFoundException, which is not
            // caught here.
            try { result = action(); }
            catch (BankDisabledException ex) { SendJson(res, new { error = ex.Message }, 423); return; }
            catch (InvalidOperationException ex) { SendJson(res, new { error = ex.Message }, 409); return; }
            catch (NotSupportedException) { SendJson(res, new { error = "Method not allowed" }, 405); return; }
            catch (ArgumentException ex) { SendJson(res, new { error = ex.Message }, 400); return; }
            catch (IOException ex) when (ex is not FileNotFoundException) { SendJson(res, new { error = ex.Message }, 503); return; }
            // A result is sent only when the action returned without throwing, with SendJson's
            // default status.
            SendJson(res, result);
        }
    }
}
