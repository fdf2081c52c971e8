/*
 * Runs a loopback HTTP server on port 9999 that serves the dashboard and overlay files and a JSON
 * API over the app's settings and services. Start binds the listener and starts a background
 * accept loop. The loop caps concurrent work with a 32-slot semaphore and hands each request to
 * the thread pool. HandleRequest adds security headers, enforces the local-origin, CORS and POST
 * content rules, then dispatches to HandleGet or HandlePost and maps exceptions to JSON error
 * codes. Settings-changing POSTs and a few reads are serialized by a per-serve-path gate shared
 * with the cloud settings adapter. Presentation mode and theme are read and written under their
 * own lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Globalization;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using NAudio.Wave;
using DaltaVo.Models;

namespace DaltaVo.Services
{
    public partial class LocalWebServer
    {
        /// <summary>
        /// Root directory handed to every file-backed service created here. Also used to resolve
        /// public files and the JSON documents this class writes, such as goal.json and
        /// widget_design.json.
        /// </summary>
        private readonly string _servePath;
        private readonly AppSettings _settings;
        private readonly DonationService _donationService;
        private readonly ExtraTopService _extraTops;
        private readonly DonationQueueService _queueService;
        /// <summary>
        /// Returned unchanged as the hwid field of /api/license.
        /// </summary>
        private readonly string _hwid;
        private readonly MusicQueueService _music;
        private readonly RouletteService _roulette;
        private readonly StudioDataService _studio;
        private readonly InfoBarService _info;
        private readonly CountdownService _timer;
        private readonly PublishedWidgetStyles _publishedStyles;
        private readonly TextWidgetService _textWidget;
        private readonly PiperSpeechSettings _piperSpeech;
        private readonly AlertRulesService _alertRules;
        private readonly AlertMediaService _media;
        private readonly GamingSettings _gaming;
        /// <summary>
        /// Not readonly because AttachCloudSync sets it after construction. It can be null until
        /// then, so gaming routes reach it through null-conditional access or only after checking
        /// that it reports a connection.
        /// </summary>
        private CloudSyncService _cloud;
        private readonly ManualTopService _manualTop;
        private readonly ExtraRouletteService _extraRoulettes;
        private readonly BankIntegrationService _banks;
        /// <summary>
        /// True when the constructor created the studio service itself; Stop disposes the studio
        /// service only in that case.
        /// </summary>
        private readonly bool _ownsStudio;
        /// <summary>
        /// True when the constructor created the roulette service itself; Stop disposes the
        /// roulette service only in that case.
        /// </summary>
        private readonly bool _ownsRoulette;
        private HttpListener _listener;
        private Thread _serverThread;
        /// <summary>
        /// Tick count of the last ping whose status was healthy, or 0 after any other ping. It is
        /// written with Interlocked.Exchange and read with Interlocked.Read, and it is static, so
        /// every server instance shares it.
        /// </summary>
        private static long _lastHealthyAndroidPing;
        public event Action OnSettingsReset;
        /// <summary>
        /// Builds a new adapter on each call, over the same serve path, settings object, info bar
        /// and roulette service this server uses. Cloud edits and local edits therefore act on the
        /// same state.
        /// </summary>
        public ICloudSettingsAdapter CreateCloudSettingsAdapter()
        {
            return new CloudSettingsAdapter(_servePath, _settings, _info, _roulette);
        }
        /// <summary>
        /// Replaces any previously attached cloud service. Requests handled before this call see no
        /// cloud, and the gaming check answers 409.
        /// </summary>
        public void AttachCloudSync(CloudSyncService cloud) => _cloud = cloud;

        /// <summary>
        /// True when the last healthy ping is less than 8 seconds old. Example: a ping at T queried
        /// at T+5s gives true, and queried at T+9s gives false. A ping with another status stores
        /// 0, so the difference is huge and the result is false at once.
        /// </summary>
        public static bool AndroidConnected
        {
            get
            {
                return DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastHealthyAndroidPing)
                    < TimeSpan.FromSeconds(8).Ticks;
            }
        }

        /// <summary>
        /// Keeps VisualMode and VisualTheme consistent as a pair, so PresentationState never sees
        /// half of a SavePresentation or half of its rollback.
        /// </summary>
        private readonly object _presentationSync = new();
        private readonly WindowsProfileService _profile = new();
        /// <summary>
        /// At most 32 requests are handled at once. ServerLoop takes a slot without waiting and the
        /// worker gives it back in a finally block.
        /// </summary>
        private readonly SemaphoreSlim _requestSlots = new(32, 32);

        /// <summary>
        /// Optional services are built here when the caller passes null. Only the studio and
        /// roulette services record that they are owned, so Stop disposes only those two. The extra
        /// tops, manual top, extra roulettes, info bar, countdown, styles, text widget, speech,
        /// alert rules, media and gaming services are always created here over the same serve path.
        /// </summary>
        public LocalWebServer(string servePath, AppSettings settings, DonationService donationService, DonationQueueService queueService, string hwid, MusicQueueService music = null, RouletteService roulette = null, StudioDataService studio = null, BankIntegrationService banks = null)
        {
            _servePath = servePath;
            _settings = settings;
            _donationService = donationService;
            _extraTops = new ExtraTopService(servePath, donationService);
            _manualTop = new ManualTopService(servePath);
            _extraRoulettes = new ExtraRouletteService(servePath, donationService);
            _queueService = queueService;
            _hwid = hwid;
            _music = music ?? new MusicQueueService(servePath, settings, donationService);
            _ownsRoulette = roulette is null;
            _ownsStudio = studio is null;
            _roulette = roulette ?? new RouletteService(servePath, donationService);
            _studio = studio ?? new StudioDataService(donationService);
            _info = new InfoBarService(servePath);
            _timer = new CountdownService(servePath);
            _publishedStyles = new PublishedWidgetStyles(servePath);
            _textWidget = new TextWidgetService(servePath);
            _piperSpeech = new PiperSpeechSettings(servePath);
            _alertRules = new AlertRulesService(servePath);
            _media = new AlertMediaService(servePath, settings);
            _gaming = new GamingSettings(servePath);
            _banks = banks ?? new BankIntegrationService(servePath, settings, queueService);
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:9999/");
            try
            {
                _listener.Start();
            }
            catch (Exception ex)
            {
                // Резервный localhost.
                System.Console.WriteLine("WebServer 127.0.0.1 қатесі: " + ex.Message + ". Localhost байқалуда...");
                try
                {
                    _listener = new HttpListener();
                    _listener.Prefixes.Add("http://localhost:9999/");
                    _listener.Start();
                }
                catch (Exception ex2)
                {
                    System.Console.WriteLine("WebServer localhost қатесі: " + ex2.Message);
                    // Rethrows the localhost failure to the caller of Start.
                    throw;
                }
            }
            // Marked as a background thread, so it does not keep the process alive after the UI
            // exits.
            _serverThread = new Thread(ServerLoop) { IsBackground = true, Name = "DaltaVo-WebServer" };
            _serverThread.Start();
            System.Console.WriteLine("🌐 Веб-сервер іске қосылды: http://127.0.0.1:9999");
        }

        /// <summary>
        /// Disposes the extra roulette service every time because the constructor always creates
        /// it. Stopping the listener makes the blocked GetContext throw HttpListenerException,
        /// which ends ServerLoop; any error while closing is swallowed.
        /// </summary>
        public void Stop()
        {
            if (_ownsStudio) _studio.Dispose();
            if (_ownsRoulette) _roulette.Dispose();
            _extraRoulettes.Dispose();
            try
            {
                _listener?.Stop();
                _listener?.Close();
                System.Console.WriteLine("⏹ Веб-сервер тоқтатылды.");
            }
            catch { }
        }

        /// <summary>
        /// Blocks in GetContext for each connection and only queues the work, so one slow request
        /// never holds up the accept loop. An HttpListenerException ends the loop and any other
        /// error is logged and the loop continues.
        /// </summary>
        private void ServerLoop()
        {
            while (_listener?.IsListening == true)
            {
                try
                {
                    var ctx = _listener.GetContext();
                    // Bound worker-thread growth: shed load fast under a request
                    // burst instead of spawning unbounded threads into the
                    // UI-owning process.
                    if (!_requestSlots.Wait(0))
                    {
                        // With all 32 slots busy, the client gets 503 with Retry-After: 1 at once
                        // instead of waiting for a slot.
                        ctx.Response.StatusCode = 503;
                        ctx.Response.AddHeader("Retry-After", "1");
                        ctx.Response.Close();
                        continue;
                    }
                    // The slot is released in finally, so it is returned even if HandleRequest
                    // throws past its own handlers.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { HandleRequest(ctx); }
                        finally { _requestSlots.Release(); }
                    });
                }
                catch (HttpListenerException) { break; }
                catch (Exception ex) { Console.WriteLine("Server error: " + ex.Message); }
            }
        }

        private void HandleRequest(HttpListenerContext ctx)
        {
            // Aborts the response if handling takes more than 45 seconds. The using disposes the
            // timer when the handler returns first, so a finished request is not aborted later.
            // The 35-second gaming check fits under this limit.
            using var requestWatchdog = new Timer(_ => { try { ctx.Response.Abort(); } catch { } }, null,
                TimeSpan.FromSeconds(45), Timeout.InfiniteTimeSpan);
            try
            {
                var req = ctx.Request;
                var res = ctx.Response;

                // Security headers apply to every response.
                res.AddHeader("X-Content-Type-Options", "nosniff");
                res.AddHeader("Cross-Origin-Resource-Policy", "same-origin");
                res.AddHeader("Content-Security-Policy",
                    "frame-ancestors 'self' http://localhost:9999 http://127.0.0.1:9999");

                // Runs before any CORS header is added, so a rejected request gets a 403 without
                // Access-Control-Allow-Origin.
                if (!LocalHttpSecurity.IsAllowedRequest(req))
                {
                    SendJson(res, new { error = "Local origin required" }, 403);
                    return;
                }

                string origin = req.Headers["Origin"];
                if (origin is not null)
                {
                    // Echoes the caller's Origin only after the local-origin check has passed.
                    // Vary: Origin keeps a cached reply from being reused for a different origin.
                    res.AddHeader("Access-Control-Allow-Origin", origin);
                    res.AddHeader("Vary", "Origin");
                    res.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                    res.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                }
                // Preflight requests get the CORS headers and an empty 200 and go no further.
                if (req.HttpMethod == "OPTIONS") { res.StatusCode = 200; res.Close(); return; }

                var path = req.Url?.AbsolutePath ?? "/";

                // Every JSON mutation must use one content type and one size
                // cap. This removes "simple request" cross-origin writes.
                if (req.HttpMethod == "POST")
                {
                    // Only the media type before any ';' is compared. Example: "application/json;
                    // charset=utf-8" passes, while "text/plain" or a missing header gets 415.
                    if (!string.Equals(req.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase))
                    {
                        SendJson(res, new { error = "JSON required" }, 415);
                        return;
                    }
                    // This compares only the declared length against the per-path limit. A body
                    // sent without Content-Length reports -1 here.
                    if (req.ContentLength64 > LocalHttpSecurity.BodyLimit(path))
                    {
                        SendJson(res, new { error = "Request body is too large." }, 413);
                        return;
                    }
                }

                if (req.HttpMethod == "GET")
                    HandleGet(path, req, res);
                else if (req.HttpMethod == "POST")
                    HandlePost(path, req, res);
                else
                    SendJson(res, new { error = "Method not allowed" }, 405);
            }
            catch (LocalHttpInputException ex)
            {
                try
                {
                    // Closes the connection after this reply, so bytes from a partly read body are
                    // not left on it.
                    ctx.Response.KeepAlive = false;
                    SendJson(ctx.Response, new { error = ex.Message }, ex.StatusCode);
                }
                catch { ctx.Response.Abort(); }
            }
            catch (Exception ex) when (ex is (JsonException or FormatException or OverflowException or ArgumentException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException))
            {
                try { SendJson(ctx.Response, new { error = "Invalid request." }, 400); }
                catch { ctx.Response.Abort(); }
            }
            catch (Exception ex)
            {
                // Any other failure is logged and answered with 500. If the response was already
                // sent or closed, SendJson throws and the connection is aborted instead.
                AppLog.Error("http-request", ex);
                try { SendJson(ctx.Response, new { error = "Request failed; see logs." }, 500); }
                catch { ctx.Response.Abort(); }
            }
        }

        /// <summary>
        /// A first-match chain in which order matters. The custom media prefix and studio extras
        /// are checked first, then the music redirect and the currency check that guards three
        /// later routes. Exact API paths follow, then the refusal of legacy control paths, and
        /// anything left is served as a static file.
        /// </summary>
        private void HandleGet(string path, HttpListenerRequest req, HttpListenerResponse res)
        {
            if (path.StartsWith("/api/custom-alert-media/", StringComparison.Ordinal))
            {
                // ReadMedia returns null for an unknown item, which gives a JSON 404. Found media
                // is cached privately for one day and marked immutable.
                var media = _alertRules.ReadMedia(path);
                if (media is null) { SendJson(res, new { error = "not_found" }, 404); return; }
                res.ContentType = media.Value.ContentType;
                res.Headers["X-Content-Type-Options"] = "nosniff";
                res.Headers["Cache-Control"] = "private, max-age=86400, immutable";
                res.ContentLength64 = media.Value.Bytes.Length;
                res.OutputStream.Write(media.Value.Bytes);
                res.Close();
                return;
            }
            // The false argument marks this as a GET. A true result means the request was fully
            // answered there.
            if (HandleStudioExtras(path, req, res, false)) return;
            if (path == "/music.html" && req.Url?.Host == "127.0.0.1" &&
                req.QueryString["preview"] != "1" && req.QueryString["demo"] != "1")
            {
                res.StatusCode = 302;
                res.RedirectLocation = "http://localhost:9999/music.html" + req.Url.Query;
                res.AddHeader("Cache-Control", "no-store");
                res.Close();
                return;
            }
            // A currency query on these three routes must be KZT or RUB; ?currency=USD gets 400.
            // With no currency parameter the check passes, and NativeCurrency later yields null.
            if ((path == "/api/stats" || path == "/api/analytics" || path == "/api/bar") &&
                req.QueryString["currency"] is { } requestedCurrency &&
                requestedCurrency != "KZT" && requestedCurrency != "RUB")
            {
                SendJson(res, new { error = "Поддерживаются только KZT и RUB." }, 400);
                return;
            }

            if (path == "/api/shared-settings")
            {
                // The settings are read under the same gate that guards saves.
                var gate = CloudSettingsAdapter.GateFor(_servePath);
                bool gateTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(gate, ref gateTaken);
                    SendJson(res, new { revision = CloudSettingsAdapter.CaptureSettings(_settings) });
                }
                finally { if (gateTaken) System.Threading.Monitor.Exit(gate); }
                return;
            }
            if (path == "/api/gaming") { SendJson(res, GamingSnapshot()); return; }
            if (path == "/api/gaming/design") { SendJson(res, _gaming.ReadDesign()); return; }
            if (path == "/api/presentation")
            {
                var presentation = PresentationState;
                SendJson(res, new { mode = presentation.Mode, theme = presentation.Theme });
                return;
            }
            if (path == "/api/banks") { SendJson(res, _banks.GetSnapshot()); return; }
            if (path == "/api/widgets/tops") { SendJson(res, _extraTops.Snapshot(NativeCurrency(req))); return; }
            if (path == "/api/donors/blacklist") { SendJson(res, new { items = _donationService.GetBlockedNames() }); return; }
            if (path == "/api/widgets/top-period") { SendJson(res, _donationService.GetTopPeriod(req.QueryString["period"] ?? "all", NativeCurrency(req))); return; }
            if (path == "/api/accounting") { SendJson(res, _donationService.GetAccounting()); return; }
            if (path == "/widget_design.json")
            {
                if (!LocalHttpSecurity.TryResolvePublicFile(_servePath, path, out var designPath))
                { SendJson(res, new { error = "Forbidden file." }, 403); return; }
                // When widget_design.json does not exist, the defaults file is read instead. If
                // neither exists, an empty object is sent with only the added fields.
                if (!File.Exists(designPath) && !LocalHttpSecurity.TryResolvePublicFile(_servePath, "/widget-design-defaults.json", out designPath))
                { SendJson(res, new { error = "Forbidden file." }, 403); return; }
                JObject design = File.Exists(designPath) ? JObject.Parse(AtomicFile.ReadAllText(designPath)) : new JObject();
                // Include the revision that edits this exact design document. Presentation is separate.
                if (_settings.ConnectionMode == "cloud") design["_edit_revision"] = CloudSettingsAdapter.DesignRevision(design);
                var presentation = PresentationState;
                // Presentation is attached from settings on every read. The save route strips it
                // again, so it never lands in the stored design.
                design["_presentation"] = new JObject { ["mode"] = presentation.Mode, ["theme"] = presentation.Theme };
                SendJson(res, design);
                return;
            }
            if (path == "/api/profile") { SendJson(res, _profile.GetSnapshot()); return; }
            if (path == "/api/profile/avatar")
            {
                var avatar = _profile.GetAvatar();
                // With no avatar, the reply is a bare 404 with no body.
                if (avatar is null) { res.StatusCode = 404; res.Close(); return; }
                res.ContentType = "image/png"; res.AddHeader("Cache-Control", "private, max-age=300");
                res.ContentLength64 = avatar.Length; res.OutputStream.Write(avatar, 0, avatar.Length); res.Close(); return;
            }
            if (path == "/api/analytics")
            {
                // Only 7, 30 or 90 are accepted; a missing or other value such as 14 falls back to
                // 7.
                var days = int.TryParse(req.QueryString["days"], out var requested) && requested is 7 or 30 or 90 ? requested : 7;
                SendJson(res, _studio.GetAnalytics(days, currency: NativeCurrency(req))); return;
            }
            if (path == "/api/bar") { SendJson(res, _studio.GetBar(NativeCurrency(req))); return; }
            if (path == "/api/alerts") { SendJson(res, _donationService.AlertPlayback); return; }
            if (path == "/api/timer") { SendJson(res, _timer.Snapshot()); return; }
            if (path == "/api/alert-media") { SendJson(res, _media.Snapshot()); return; }
            if (path == "/api/ticker") { SendJson(res, _studio.GetTicker(NativeCurrency(req))); return; }
            if (path == "/api/info") { SendJson(res, _info.GetSnapshot()); return; }
            if (path == "/api/roulette") { SendJson(res, _roulette.GetSnapshot()); return; }
            if (path == "/api/overlay")
            {
                // Query values here go through ExtractQueryParam. An unparsable "after" leaves 0,
                // and a negative one is raised to 0 by Math.Max.
                long.TryParse(ExtractQueryParam(req.Url?.Query ?? "", "after"), out var after);
                var clientId = ExtractQueryParam(req.Url?.Query ?? "", "client_id");
                // True unless the query has preview=1.
                var previewWithoutVisibleClient = ExtractQueryParam(req.Url?.Query ?? "", "preview") != "1";
                // The completed and playing values become null when missing or not numeric.
                long? completed = long.TryParse(req.QueryString["completed"], out var completedId) ? completedId : null;
                SendJson(res, _donationService.GetOverlayEvents(Math.Max(0, after), clientId,
                    previewWithoutVisibleClient, completed, req.QueryString["session"],
                    long.TryParse(req.QueryString["playing"], out var playing) ? playing : null));
                return;
            }
            if (path == "/api/music/blocklist")
            {
                var gate = CloudSettingsAdapter.GateFor(_servePath);
                bool gateTaken = false;
                // Read under the settings gate so the reply never mixes the state before and after
                // a concurrent blocklist save.
                try { System.Threading.Monitor.Enter(gate, ref gateTaken); SendJson(res, MusicBlocklistService.Read(_settings)); }
                finally { if (gateTaken) System.Threading.Monitor.Exit(gate); }
                return;
            }
            if (path == "/api/music") { SendJson(res, _music.GetSnapshot()); return; }
            if (path == "/api/stats") { SendJson(res, _donationService.GetStats(NativeCurrency(req))); return; }
            // related_smm is the queue count. ram is true when the last overlay poll happened
            // within 5 seconds, and rebo mirrors AndroidConnected.
            if (path == "/api/status") { SendJson(res, new { related_smm = _queueService.QueueCount, ram = (DateTime.UtcNow - _donationService.LastOverlayPollUtc).TotalSeconds < 5, rebo = AndroidConnected }); return; }
            if (path == "/api/license")
            {
                var lic = _settings.LicenseKey;
                long expiration = 0;
                bool unlimited = false;
                // Only a key with exactly three dash-separated parts is examined. Any other key
                // reports expiration 0 and unlimited false.
                if (!string.IsNullOrEmpty(lic) && lic.Split('-').Length == 3)
                {
                    var expiryPart = lic.Split('-')[0];
                    // A first part of FFFFFFFF sets unlimited. Any other first part is read as
                    // hexadecimal, so 0000FFFF gives 65535, and unparsable text leaves 0.
                    if (expiryPart == "FFFFFFFF") unlimited = true;
                    else
                    {
                        try { expiration = Convert.ToInt64(expiryPart, 16); }
                        catch { }
                    }
                }

                SendJson(res, new { hwid = _hwid, expiration, unlimited, valid = true, expected_hwid = Environment.MachineName });
                return;
            }

            if (path == "/api/chat") { SendJson(res, _donationService.GetHistorySnapshot()); return; }
            if (path == "/goal.json")
            {
                if (!LocalHttpSecurity.TryResolvePublicFile(_servePath, path, out var file))
                { SendJson(res, new { error = "Forbidden file." }, 403); return; }
                // A missing goal.json, or one whose content deserializes to null, is answered with
                // an empty object.
                object data = file != null && File.Exists(file)
                    ? JsonConvert.DeserializeObject(AtomicFile.ReadAllText(file)) ?? new { }
                    : new { };
                SendJson(res, data); return;
            }
            if (path == "/goal_settings.json")
            {
                if (!LocalHttpSecurity.TryResolvePublicFile(_servePath, path, out var file))
                { SendJson(res, new { error = "Forbidden file." }, 403); return; }
                // Missing or null content is answered with an empty object, in the same way as
                // goal.json.
                object data = File.Exists(file)
                    ? JsonConvert.DeserializeObject(AtomicFile.ReadAllText(file)) ?? new { }
                    : new { };
                SendJson(res, data); return;
            }
            if (path == "/app_config.json")
            {
                // Exposes only these settings under snake_case names. limiter_amount carries
                // TtsMin.
                SendJson(res, new
                {
                    enable_tts = _settings.TtsEnabled,
                    tts_voice = _settings.TtsVoice,
                    media_min = _settings.MediaMin,
                    media_exact_amount = _settings.MediaExactAmount,
                    music_start_after_alert = _settings.MusicStartAfterAlert,
                    limiter_amount = _settings.TtsMin,
                    limit_default = _settings.LimitDefault,
                    audio_volume = _settings.AudioVolume,
                    yt_volume = _settings.YtVolume,
                    yt_duration = _settings.YtDuration
                }); return;
            }
            // Legacy control paths change state, so GET is refused with 405 and Allow: POST; they
            // run only through HandlePostCore.
            if (IsLegacyControl(path)) { res.AddHeader("Allow", "POST"); SendJson(res, new { error = "Use POST with a JSON body." }, 405); return; }
            ServeStaticFile(path, res);
        }

        /// <summary>
        /// The five control paths that HandleLegacyControl serves.
        /// </summary>
        private static bool IsLegacyControl(string path) => path is "/stop-yt" or "/set-volume" or "/set-yt-volume" or "/test-donation" or "/play-music";

        /// <summary>
        /// Reads its parameters from the URL query string, not from the JSON body that the POST
        /// must still carry.
        /// </summary>
        private void HandleLegacyControl(string path, HttpListenerRequest req, HttpListenerResponse res)
        {
            if (path == "/stop-yt") { _music.Command("pause"); _donationService.StopOverlay(); SendJson(res, new { ok = true }); return; }
            if (path == "/set-volume")
            {
                // A missing volume counts as "100". Values are clamped to 0..100, so 150 becomes
                // 100 and -5 becomes 0. Non-numeric input changes nothing, but the reply still
                // reports the current volume.
                if (int.TryParse(ExtractQueryParam(req.Url?.Query ?? "", "volume") ?? "100", out var v))
                { _settings.AudioVolume = Math.Clamp(v, 0, 100); SettingsService.Save(_settings, _servePath); _donationService.UpdateOverlay("", 0, "", null, false, true, null, null); }
                SendJson(res, new { ok = true, volume = _settings.AudioVolume }); return;
            }
            if (path == "/set-yt-volume")
            {
                // Works the same way as /set-volume, for the YouTube volume, with a default of
                // "80".
                if (int.TryParse(ExtractQueryParam(req.Url?.Query ?? "", "volume") ?? "80", out var v))
                { _settings.YtVolume = Math.Clamp(v, 0, 100); SettingsService.Save(_settings, _servePath); _donationService.UpdateOverlay("", 0, "", null, true, true, null, null); }
                SendJson(res, new { ok = true, volume = _settings.YtVolume }); return;
            }
            if (path == "/test-donation")
            {
                // Publishes a fixed test donation with AmountMinor 500000. Each call gets a new id
                // of "test-" plus 32 hex digits.
                _donationService.PublishTestDonation(new StructuredDonation { AmountMinor = 500000, Name = "Тест", Comment = "Сәлем, бұл тексеріс!", Source = "test", SourceIsNotification = false }, "test-" + Guid.NewGuid().ToString("N"));
                SendJson(res, new { ok = true }); return;
            }
            if (path == "/play-music")
            {
                var q = req.Url?.Query ?? "";
                string url = ExtractQueryParam(q, "url") ?? "";
                string name = ExtractQueryParam(q, "name") ?? "Заказ";
                // A comma is turned into a dot and the invariant culture is used, so "1,5" becomes
                // 1.5. Unparsable input leaves amount at 0.
                decimal.TryParse((ExtractQueryParam(q, "amount") ?? "0").Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount);
                if (!string.IsNullOrEmpty(url))
                {
                    // Amount rules come from settings. The 400 reply carries the limit and the
                    // exact-amount flag so the caller can show the rule.
                    if (!MusicQueueService.AcceptsAmount(_settings, amount))
                    {
                        SendJson(res, new
                        {
                            error = _settings.MediaExactAmount
                                ? $"Для заказа нужна точная сумма: {_settings.MediaMin} ₸."
                                : $"Минимальная сумма: {_settings.MediaMin} ₸.",
                            limit = _settings.MediaMin,
                            exact = _settings.MediaExactAmount
                        }, 400);
                        return;
                    }
                    // An ArgumentException from Enqueue becomes a 400 with its message. On success
                    // the new queue id is returned.
                    try { var id = _music.Enqueue(url, name, amount); SendJson(res, new { ok = true, id }); }
                    catch (ArgumentException ex) { SendJson(res, new { error = ex.Message }, 400); }
                }
                else SendJson(res, new { error = "url param missing" }, 400);
            }
        }

        /// <summary>
        /// Studio extras get the first chance with isPost true. The listed paths run HandlePostCore
        /// under the shared settings gate, so these saves serialize with the gated GET reads and
        /// with each other; every other path runs without it.
        /// </summary>
        private void HandlePost(string path, HttpListenerRequest req, HttpListenerResponse res)
        {
            if (HandleStudioExtras(path, req, res, true)) return;
            if (path is "/save-widget-design" or "/save-goal" or "/api/reset" or "/clear-goal" or "/set-volume" or "/save-app-config" or "/save-limits" or "/set-yt-volume" or "/api/info" or "/api/roulette" or "/api/shared-settings" or "/api/music/blocklist")
            {
                var gate = CloudSettingsAdapter.GateFor(_servePath);
                bool gateTaken = false;
                try { System.Threading.Monitor.Enter(gate, ref gateTaken); HandlePostCore(path, req, res); }
                finally { if (gateTaken) System.Threading.Monitor.Exit(gate); }
                return;
            }
            HandlePostCore(path, req, res);
        }

        /// <summary>
        /// A first-match chain. Timer, alert media and gaming routes parse their own bodies, studio
        /// routes go to HandleStudioPost, and the remaining routes share one body read and parse.
        /// </summary>
        private void HandlePostCore(string path, HttpListenerRequest req, HttpListenerResponse res)
        {
            if (path is "/api/timer" or "/api/alert-media")
            {
                // Parsed before the try block, so malformed JSON reaches HandleRequest's 400
                // handler. Only an InvalidOperationException from the command maps to 409.
                var command = JObject.Parse(LocalHttpSecurity.ReadBody(req));
                try
                {
                    if (path == "/api/timer") SendJson(res, _timer.Command(command));
                    else { _media.Reset(InputText(command, "effect"), InputText(command, "type")); SendJson(res, new { ok = true }); }
                }
                catch (InvalidOperationException ex) { SendJson(res, new { error = ex.Message }, 409); }
                return;
            }
            if (path is "/api/gaming" or "/api/gaming/check" or "/api/gaming/design")
            {
                try
                {
                    var gamingBody = JObject.Parse(ReadBody(req));
                    // After saving settings or design, a cloud sync is requested when cloud is
                    // attached. The settings route then falls through to reply with a fresh gaming
                    // snapshot, while the design route replies with SaveDesign's result.
                    if (path == "/api/gaming") { _gaming.Save(gamingBody); _cloud?.RequestSync(); }
                    else if (path == "/api/gaming/design") { SendJson(res, _gaming.SaveDesign(gamingBody)); _cloud?.RequestSync(); return; }
                    else
                    {
                        // The check body must hold exactly one key, "provider", whose string value
                        // is one of the two accepted providers. Anything else is a 400.
                        if (gamingBody.Count != 1 || gamingBody["provider"]?.Type != JTokenType.String ||
                            ((string)gamingBody["provider"] is not ("faceit" or "pubg")))
                            throw new ArgumentException("Выберите FACEIT или PUBG.");
                        // The check needs cloud mode and an attached, connected cloud service;
                        // otherwise it answers 409 without calling out.
                        if (_settings.ConnectionMode != "cloud" || _cloud?.Status.Connected != true)
                        { SendJson(res, new { error = "Подключите DaltaVo Cloud в приложении, затем повторите проверку." }, 409); return; }
                        // Waits synchronously for up to 35 seconds. A timeout surfaces as
                        // OperationCanceledException and becomes a 503.
                        using var checkTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
                        _cloud.CheckGamingAsync((string)gamingBody["provider"], checkTimeout.Token).GetAwaiter().GetResult();
                    }
                    SendJson(res, GamingSnapshot());
                }
                catch (InvalidOperationException ex) { SendJson(res, new { error = ex.Message }, 409); }
                catch (ArgumentException ex) { SendJson(res, new { error = ex.Message }, 400); }
                catch (IOException) { SendJson(res, new { error = "Не удалось проверить статистику. Проверьте облачное подключение и повторите." }, 503); }
                catch (OperationCanceledException) { SendJson(res, new { error = "Проверка заняла слишком много времени. Повторите позже." }, 503); }
                return;
            }

            if (path is "/api/alerts" or "/api/goal/current" or "/api/widgets/tops" or "/api/music/player" or "/api/presentation" or "/api/notification" or "/api/donations/remove" or "/api/donors/blacklist" or "/api/reset" or "/api/music" or "/api/banks" or "/api/info" or "/api/info/icon" or "/api/roulette" or "/api/banks/preview" or "/api/accounting")
            {
                // These routes read their bodies themselves, so no body is read here.
                HandleStudioPost(path, req, res);
                return;
            }

            if (path == "/save-design") { SendJson(res, new { error = "Raw HTML design updates are no longer supported. Use the widget design editor." }, 410); return; }

            // From here on, one body is read and parsed as a JSON object for every remaining
            // route. A non-object body therefore fails with 400 before any route runs.
            var body = ReadBody(req);
            var data = JObject.Parse(body);

            if (path == "/api/shared-settings")
            {
                // The response includes the revision read under the same gate that validates and saves it.
                var current = CloudSettingsAdapter.CaptureSettings(_settings);
                // Uses optimistic concurrency: the client's "base" must deep-equal the settings
                // captured now, under the gate. Any change since the client's read gives 409 and
                // nothing is applied.
                if (!JToken.DeepEquals(data["base"], current)) { SendJson(res, new { error = "Настройки изменились. Обновите форму, сохранив свой черновик." }, 409); return; }
                // A missing or non-object "value" throws ArgumentException, which gives a 400.
                CloudSettingsAdapter.ApplySettings(_settings, data["value"] as JObject ?? throw new ArgumentException("Invalid settings."), _servePath);
                SendJson(res, new { revision = CloudSettingsAdapter.CaptureSettings(_settings) }); return;
            }

            if (IsLegacyControl(path)) { HandleLegacyControl(path, req, res); return; }

            if (path == "/save-top5")
            {
                // The body already parsed as an object. It is re-serialized indented rather than
                // written as received.
                var jsonObj = JsonConvert.DeserializeObject(body);
                AtomicFile.WriteAllText(Path.Combine(_servePath, "top5_settings.json"), JsonConvert.SerializeObject(jsonObj, Formatting.Indented));
                SendJson(res, new { status = "success" }); return;
            }

            if (path == "/save-limits")
            {
                // Missing fields stay null and leave their setting unchanged. A value that cannot
                // convert to int throws, and the request ends as 400.
                int? lm = (int?)data["limit_mega"]; int? lb = (int?)data["limit_big"]; int? ld = (int?)data["limit_default"]; int? ls = (int?)data["limit_scary"];
                if (lm.HasValue) _settings.LimitMega = lm.Value; if (lb.HasValue) _settings.LimitBig = lb.Value; if (ld.HasValue) _settings.LimitDefault = ld.Value; if (ls.HasValue) _settings.LimitScary = ls.Value;
                // DesignVersion rises on every call, even when no limit field was sent.
                _settings.DesignVersion++; SettingsService.Save(_settings, _servePath);
                SendJson(res, new { success = true, message = "Лимиттер сақталды!" }); return;
            }

            if (path == "/save-goal")
            {
                var goalPath = Path.Combine(_servePath, "goal.json");
                var update = data.ToObject<GoalData>() ?? throw new ArgumentException("Invalid goal.");
                // Read before the file update, so the stored Current reflects the donation total
                // at the time of this request.
                var current = _donationService.GoalCurrent;
                // Merges into the existing goal instead of replacing it. A null Title or EndTime
                // keeps the stored one, and Target changes only when positive: stored 1000 with
                // update 0 stays 1000. Every save also sets Active to true.
                AtomicFile.UpdateAllText(goalPath, text =>
                {
                    var goal = string.IsNullOrWhiteSpace(text)
                        ? new GoalData()
                        : JsonConvert.DeserializeObject<GoalData>(text) ?? new GoalData();
                    goal.Title = update.Title ?? goal.Title;
                    goal.Target = update.Target > 0 ? update.Target : goal.Target;
                    goal.EndTime = update.EndTime ?? goal.EndTime;
                    goal.Active = true;
                    goal.Current = current;
                    return JsonConvert.SerializeObject(goal);
                });
                SendJson(res, new { ok = true }); return;
            }
            if (path == "/clear-goal")
            {
                var goalPath = Path.Combine(_servePath, "goal.json");
                // Nothing is written when goal.json does not exist. Otherwise only Active is
                // cleared and every other field is kept.
                if (File.Exists(goalPath))
                    AtomicFile.UpdateAllText(goalPath, text =>
                    {
                        var goal = JsonConvert.DeserializeObject<GoalData>(text) ?? new GoalData();
                        goal.Active = false;
                        return JsonConvert.SerializeObject(goal);
                    });
                SendJson(res, new { ok = true }); return;
            }
            // Writes the raw body text. It already parsed as a JSON object above.
            if (path == "/save-goal-settings") { AtomicFile.WriteAllText(Path.Combine(_servePath, "goal_settings.json"), body); SendJson(res, new { ok = true }); return; }

            if (path == "/api/music/blocklist")
            {
                // The body must hold exactly "revision" (an integer) and "config" (an object). Any
                // other shape is a 400.
                if (data.Count != 2 || data["revision"]?.Type != JTokenType.Integer ||
                    data["config"] is not JObject) throw new ArgumentException("Некорректный чёрный список музыки.");
                // A revision that differs from the stored one gives 409 music_blocklist_conflict.
                // The reply after a save is the freshly read state, which includes its revision.
                if ((long)data["revision"] != _settings.MusicBlocklistRevision)
                { SendJson(res, new { error = "music_blocklist_conflict" }, 409); return; }
                MusicBlocklistService.Save(_settings, _servePath, data["config"]);
                SendJson(res, MusicBlocklistService.Read(_settings)); return;
            }
            if (path == "/save-app-config")
            {
                // Each guarded field must come with a boolean expected_ twin that holds the value
                // the client saw. The save is refused with 409 if the current setting differs from
                // it.
                if (data["media_exact_amount"] is not null &&
                    (data["media_exact_amount"]!.Type != JTokenType.Boolean ||
                     data["expected_media_exact_amount"]?.Type != JTokenType.Boolean))
                    throw new ArgumentException("Некорректный режим суммы заказа музыки.");
                if (data["media_exact_amount"] != null &&
                    (bool)data["expected_media_exact_amount"] != _settings.MediaExactAmount)
                { SendJson(res, new { error = "Условие суммы изменилось. Обновите настройки перед сохранением." }, 409); return; }
                if (data["music_start_after_alert"] is not null &&
                    (data["music_start_after_alert"]!.Type != JTokenType.Boolean ||
                     data["expected_music_start_after_alert"]?.Type != JTokenType.Boolean))
                    throw new ArgumentException("Invalid music playback setting.");
                if (data["music_start_after_alert"] != null &&
                    (bool)data["expected_music_start_after_alert"] != _settings.MusicStartAfterAlert)
                { SendJson(res, new { error = "Режим запуска музыки изменился. Обновите настройки перед сохранением." }, 409); return; }
                // When expected_media_min is sent, it and media_min must both be integers and the
                // expectation must match the current MediaMin.
                if (data["expected_media_min"] is not null &&
                    (data["expected_media_min"]!.Type != JTokenType.Integer ||
                     data["media_min"]?.Type != JTokenType.Integer ||
                     (long)data["expected_media_min"] != _settings.MediaMin))
                { SendJson(res, new { error = "Минимальная сумма заказа изменилась. Обновите настройки перед сохранением." }, 409); return; }
                // Rejects values outside 0..int.MaxValue before the int? cast below; for example
                // -1 gives 400.
                if (data["media_min"] is not null &&
                    (data["media_min"]!.Type != JTokenType.Integer ||
                     (long)data["media_min"] is < 0 or > int.MaxValue))
                    throw new ArgumentException("Минимальная сумма заказа — целое число от 0 до 2 147 483 647 ₸.");
                var ttsEn = (bool?)data["tts_enabled"];
                var ttsVo = (string)data["tts_voice"];
                int? ld = (int?)data["limit_default"]; int? lt = (int?)data["tts_min"]; int? lm = (int?)data["media_min"]; int? yd = (int?)data["yt_duration"];
                // The old values of the three guarded settings are kept so they can be restored if
                // saving fails.
                int oldMediaMin = _settings.MediaMin;
                bool oldExactAmount = _settings.MediaExactAmount;
                if (data["media_exact_amount"] != null)
                    _settings.MediaExactAmount = (bool)data["media_exact_amount"];
                bool oldStartAfterAlert = _settings.MusicStartAfterAlert;
                if (data["music_start_after_alert"] != null)
                    _settings.MusicStartAfterAlert = (bool)data["music_start_after_alert"];
                if (ttsEn.HasValue) _settings.TtsEnabled = ttsEn.Value;
                if (ttsVo != null) _settings.TtsVoice = ttsVo;
                if (ld.HasValue) _settings.LimitDefault = ld.Value;
                if (lt.HasValue) _settings.TtsMin = lt.Value;
                if (lm.HasValue) _settings.MediaMin = lm.Value;
                if (yd.HasValue) _settings.YtDuration = yd.Value;
                try { SettingsService.Save(_settings, _servePath); }
                catch { _settings.MediaMin = oldMediaMin; _settings.MediaExactAmount = oldExactAmount; _settings.MusicStartAfterAlert = oldStartAfterAlert; throw; }
                SendJson(res, new { ok = true }); return;
            }
            // The body is parsed again inside HandleUploadMedia.
            if (path == "/upload-media") { HandleUploadMedia(body, res); return; }
            if (path == "/api/ping")
            {
                var status = (string)data["status"];
                // Set on every ping whatever its status, in local time.
                LastPingReceived = DateTime.Now;
                // "active" or "connected" stores the current UTC ticks. Any other status stores 0,
                // so AndroidConnected turns false without waiting out the 8-second window.
                Interlocked.Exchange(ref _lastHealthyAndroidPing, status == "active" || status == "connected" ? DateTime.UtcNow.Ticks : 0);
                SendJson(res, new { ok = true }); return;
            }

            if (path == "/save-widget-design")
            {
                // In cloud mode the client must send back the _edit_revision it received from GET
                // /widget_design.json. If the stored design has changed since then, the save is
                // refused with 409.
                if (_settings.ConnectionMode == "cloud" &&
                    (string)data["_edit_revision"] != CloudSettingsAdapter.DesignRevision(CloudSettingsAdapter.ReadDesign(_servePath)))
                { SendJson(res, new { error = "Дизайн изменился на сайте или в программе. Сохраните черновик и обновите редактор." }, 409); return; }
                // Presentation and the edit revision are not part of the stored design.
                data.Remove("_presentation");
                // Both added keys are removed before writing, so the stored file holds only the
                // design itself.
                data.Remove("_edit_revision");
                AtomicFile.WriteAllText(Path.Combine(_servePath, "widget_design.json"), data.ToString(Formatting.Indented));
                // The returned revision is computed over the stored content, matching what the
                // next GET would report.
                SendJson(res, new { ok = true, message = "Дизайн сақталды!", revision = CloudSettingsAdapter.DesignRevision(data) }); return;
            }
            SendJson(res, new { error = "Not found" }, 404);
        }

        /// <summary>
        /// A null mode keeps the old mode when it is studio, glass or daltavo, and otherwise
        /// becomes "lite". A null theme keeps "light", and anything else becomes "dark". Example:
        /// an old mode "foo" with a null mode saves "lite". If the save throws, both old values are
        /// restored under the same lock.
        /// </summary>
        private (string Mode, string Theme) SavePresentation(string mode, string theme)
        {
            lock (_presentationSync)
            {
                var oldMode = _settings.VisualMode; var oldTheme = _settings.VisualTheme;
                _settings.VisualMode = mode ?? (oldMode is "studio" or "glass" or "daltavo" ? oldMode : "lite");
                _settings.VisualTheme = theme ?? (oldTheme == "light" ? "light" : "dark");
                try
                {
                    SettingsService.Save(_settings, _servePath);
                    return (_settings.VisualMode, _settings.VisualTheme);
                }
                catch
                {
                    _settings.VisualMode = oldMode; _settings.VisualTheme = oldTheme; throw;
                }
            }
        }

        /// <summary>
        /// Passes null cloud state and age when no cloud service is attached.
        /// </summary>
        private JObject GamingSnapshot()
            => _gaming.Snapshot(_cloud?.LatestGamingState, _settings.ConnectionMode == "cloud", _cloud?.LatestStateAge);

        /// <summary>
        /// Normalizes the stored values on every read: an unknown mode is reported as "lite" and
        /// any theme other than "light" as "dark".
        /// </summary>
        private (string Mode, string Theme) PresentationState
        {
            get
            {
                lock (_presentationSync)
                    return (_settings.VisualMode is "studio" or "glass" or "daltavo" ? _settings.VisualMode : "lite", _settings.VisualTheme == "light" ? "light" : "dark");
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive, so "rub" or a missing parameter gives null.
        /// </summary>
        private static string NativeCurrency(HttpListenerRequest request)
            => request.QueryString["currency"] == "RUB" ? "RUB" : request.QueryString["currency"] == "KZT" ? "KZT" : null;

        /// <summary>
        /// A missing field returns the fallback. A field of any non-string JSON type throws
        /// ArgumentException, which HandleRequest turns into a 400.
        /// </summary>
        private static string InputText(JObject data, string name, string fallback = "")
        {
            if (data[name] == null) return fallback;
            if (data[name].Type != JTokenType.String) throw new ArgumentException("Некорректный текст поля " + name);
            return (string)data[name];
        }

        /// <summary>
        /// Every writable AppSettings property outside the preserve set is copied from a fresh
        /// instance, and settings are saved before any file is touched. The widget design is then
        /// restored from the defaults file, or {} if that file is missing. The overlay, top5 and
        /// goal-settings files are emptied, the overlay is refreshed, and OnSettingsReset is raised
        /// last.
        /// </summary>
        private void ResetPresentationSettings()
        {
            var fresh = new AppSettings();
            HashSet<string> preserve = new() { "LicenseKey", "CurrentSum", "VisualMode", "VisualTheme", "EnabledBankIds", "AccountingMode", "RubToKztRate", "TotalCount", "TopDonors", "ConnectionMode", "AdbWifiEndpoint", "IphoneBluetoothDeviceId", "MonitoringProfile", "IosPublicEndpoint" };
            foreach (var p in typeof(AppSettings).GetProperties())
                if (p.CanWrite && !preserve.Contains(p.Name)) p.SetValue(_settings, p.GetValue(fresh));
            SettingsService.Save(_settings, _servePath);
            var designDefaults = Path.Combine(_servePath, "widget-design-defaults.json");
            var defaultText = File.Exists(designDefaults) ? AtomicFile.ReadAllText(designDefaults) : "{}";
            // The defaults text is parsed first, so invalid JSON throws before widget_design.json
            // is overwritten.
            JObject.Parse(defaultText); AtomicFile.WriteAllText(Path.Combine(_servePath, "widget_design.json"), defaultText);
            AtomicFile.WriteAllText(Path.Combine(_servePath, "overlay_design.json"), "{}");
            AtomicFile.WriteAllText(Path.Combine(_servePath, "top5_settings.json"), "{}");
            AtomicFile.WriteAllText(Path.Combine(_servePath, "goal_settings.json"), "{}");
            _donationService.UpdateOverlay("", 0, "", null, false, true, null, null);
            OnSettingsReset?.Invoke();
        }

        private void HandleUploadMedia(string body, HttpListenerResponse res)
        {
            var data = JObject.Parse(body);
            var effect = InputText(data, "effect");
            var type = InputText(data, "type");
            // Only the four listed effects are accepted. The type and data strings are handed to
            // the media service unchecked here.
            if (effect != "mega" && effect != "big" && effect != "scary" && effect != "default")
            { SendJson(res, new { error = "Unsupported effect." }, 400); return; }
            _media.Upload(effect, type, InputText(data, "data"));
            SendJson(res, new { ok = true });
        }

        private void ServeStaticFile(string urlPath, HttpListenerResponse res)
        {
            // The root path serves dashboard.html.
            if (urlPath == "/") urlPath = "/dashboard.html";
            if (urlPath == "/settings.json")
            {
                // settings.json is built from the in-memory settings rather than read from disk,
                // with LicenseKey removed.
                var settingsJson = JObject.FromObject(_settings);
                settingsJson.Remove("LicenseKey");
                SendJson(res, settingsJson);
                return;
            }
            // Paths that LocalHttpSecurity does not resolve to a public file get a bare 403.
            if (!LocalHttpSecurity.TryResolvePublicFile(_servePath, urlPath, out var fullPath))
            { res.StatusCode = 403; res.Close(); return; }
            var extension = Path.GetExtension(fullPath).ToLowerInvariant();
            // JSON is never cached. Other files may be cached but must be revalidated.
            res.AddHeader("Cache-Control", extension == ".json" ? "no-store" : "no-cache");
            if (!File.Exists(fullPath)) { res.StatusCode = 404; res.Close(); return; }
            var ext = Path.GetExtension(fullPath).ToLower();
            res.ContentType = ext switch { ".html" => "text/html; charset=utf-8", ".js" => "application/javascript", ".css" => "text/css", ".svg" => "image/svg+xml", ".ttf" => "font/ttf", ".wasm" => "application/wasm", ".json" => "application/json", ".gif" => "image/gif", ".png" => "image/png", ".jpeg" or ".jpg" => "image/jpeg", ".wav" => "audio/wav", ".mp3" => "audio/mpeg", ".ogg" => "audio/ogg", ".ico" => "image/x-icon", _ => "application/octet-stream" };
            // JSON is frequently replaced atomically, so it is read through AtomicFile.
            if (ext == ".json") { var bytes = Encoding.UTF8.GetBytes(AtomicFile.ReadAllText(fullPath)); res.ContentLength64 = bytes.Length; res.OutputStream.Write(bytes); res.Close(); return; }
            // The share flags let other code write, replace or delete the file while it is being
            // streamed.
            using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            res.ContentLength64 = fs.Length;
            fs.CopyTo(res.OutputStream);
            res.Close();
        }

        /// <summary>
        /// Sets the status, writes the body and closes the response, so callers must return right
        /// after calling it and must not write to the response again.
        /// </summary>
        private static void SendJson(HttpListenerResponse res, object data, int statusCode = 200)
        {
            res.StatusCode = statusCode; res.ContentType = "application/json; charset=utf-8";
            res.AddHeader("Cache-Control", "no-store");
            var json = JsonConvert.SerializeObject(data);
            var bytes = Encoding.UTF8.GetBytes(json);
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        private static string ReadBody(HttpListenerRequest req) => LocalHttpSecurity.ReadBody(req);

        /// <summary>
        /// Works on the raw query string and requires a leading '?'. The first pair with the exact
        /// key wins and its value is percent-decoded, while pairs without '=' are skipped. Example:
        /// "?volume=50&amp;x" with key "volume" gives "50", and a missing key gives null.
        /// </summary>
        private static string ExtractQueryParam(string query, string key)
        {
            if (!query.StartsWith("?")) return null;
            foreach (var pair in query[1..].Split('&'))
            { var parts = pair.Split('=', 2); if (parts.Length == 2 && parts[0] == key) return Uri.UnescapeDataString(parts[1]); }
            return null;
        }

        /// <summary>
        /// Local time of the most recent /api/ping, whatever its status; DateTime.MinValue means no
        /// ping yet.
        /// </summary>
        public static DateTime LastPingReceived { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Clears the music queue, pending spins in both roulette services and the donation stream
        /// data, in that order.
        /// </summary>
        private void ClearStreamScreen()
        {
            _music.Command("clear");
            _roulette.ClearPending();
            _extraRoulettes.ClearPending();
            _donationService.ResetStreamData();
        }
    }
}
