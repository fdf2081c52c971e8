/*
 * Runs the local web server on the fixed local port 9999 over a temporary folder and checks its
 * HTTP routes from outside. A Studio fixture connects the folder's settings, donation service and
 * queue with a music queue and bank integration, and it owns one started server. Tests enqueue
 * donations or post them as phone notifications, then read overlay, stats, chat, goal, timer,
 * roulette, widget, music and alert rule routes. Several routes take a revision, and a stale
 * revision gets 409. The last test checks refusals by host, origin, fetch site and content type.
 */
using System.Net;
using System.Text;
using DaltaVo.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DaltaVo.Tests;

/// <summary>Every test here uses the server's fixed port 9999, so they run one after another.</summary>
public class LocalWebServerTests
{
    /// <summary>
    /// BaseAddress lets tests pass bare paths; the client is shared, so its requests can reuse a
    /// kept-alive connection, and the alert media loop depends on that.
    /// </summary>
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:9999") };

    sealed class Studio : IDisposable
    {
        /// <summary>
        /// Only kaspi and halyk are enabled, which decides which bank notifications the server
        /// takes.
        /// </summary>
        public TestFolder Folder { get; } = new(settings => settings.EnabledBankIds = ["kaspi", "halyk"]);
        public LocalWebServer Server { get; }
        readonly MusicQueueService _music;

        /// <summary>
        /// The server starts inside the constructor, so each using block owns a running server for
        /// its whole test.
        /// </summary>
        public Studio()
        {
            _music = new MusicQueueService(Folder.Path, Folder.Settings, Folder.Donations);
            var banks = new BankIntegrationService(Folder.Path, Folder.Settings, Folder.Queue);
            Server = new LocalWebServer(Folder.Path, Folder.Settings, Folder.Donations, Folder.Queue, "HWID", _music, null, null, banks);
            Server.Start();
        }

        /// <summary>
        /// Every Studio binds the same port, so each one must be disposed before the next test
        /// builds another.
        /// </summary>
        public void Dispose() { Server.Stop(); Folder.Dispose(); }
    }

    static async Task<(HttpStatusCode Status, JToken Body)> Get(string path)
    {
        using var response = await Http.GetAsync(path);
        var text = await response.Content.ReadAsStringAsync();
        // An empty reply body becomes JSON null, so callers can still read Status on replies that
        // carry no JSON.
        return (response.StatusCode, text.Length == 0 ? JValue.CreateNull() : JToken.Parse(text));
    }

    static async Task<(HttpStatusCode Status, JToken Body)> Post(string path, object body)
    {
        using var response = await Http.PostAsync(path, new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? JValue.CreateNull() : JToken.Parse(text));
    }

    [Fact]
    public async Task DonationReachesOverlayStatsAndChatAndTestAlertOnlyTheOverlay()
    {
        using var studio = new Studio();
        await studio.Folder.NextDonation(() => studio.Folder.Queue.Enqueue("Kaspi Gold\nПополнение 3 000 ₸\nМарат К.: Сәлем!", "web-1"));

        var overlay = (await Get("/api/overlay?after=0&client_id=client-0001")).Body;
        Assert.Equal("Марат К.", (string?)overlay["events"]![0]!["Name"]);
        Assert.Equal(3000m, (decimal)(await Get("/api/stats")).Body["totalDonations"]!);
        Assert.Equal("Сәлем!", (string?)(await Get("/api/chat")).Body[0]!["Comment"]);

        // The test alert reaches the overlay flagged IsTest but adds no chat row: chat still holds
        // only the real donation's comment.
        Assert.Equal(HttpStatusCode.OK, (await Post("/test-donation", new { })).Status);
        var events = (JArray)(await Get("/api/overlay?after=0")).Body["events"]!;
        Assert.True((bool)events.Last()["IsTest"]!);
        Assert.Single((JArray)(await Get("/api/chat")).Body);
    }

    [Fact]
    public async Task GoalTimerAndRouletteWork()
    {
        using var studio = new Studio();
        // Saving only Title and Target gives a goal.json with Active set to true.
        Assert.Equal(HttpStatusCode.OK, (await Post("/save-goal", new { Title = "На микрофон", Target = 50000 })).Status);
        var goal = (await Get("/goal.json")).Body;
        Assert.Equal(("На микрофон", 50000m, true), ((string?)goal["Title"], (decimal)goal["Target"]!, (bool)goal["Active"]!));

        await Post("/api/timer", new { action = "set", seconds = 600 });
        Assert.True((bool)(await Post("/api/timer", new { action = "start" })).Body["running"]!);
        // A pause after start leaves remaining_ms between 590000 and 600000 out of the 600 seconds
        // set, and a later GET reports the same frozen value.
        var paused = (await Post("/api/timer", new { action = "pause" })).Body;
        Assert.False((bool)paused["running"]!);
        Assert.InRange((long)paused["remaining_ms"]!, 590_000, 600_000);
        Assert.Equal((long)paused["remaining_ms"]!, (long)(await Get("/api/timer")).Body["remaining_ms"]!);
        // A second pause on a paused timer gets 409, and setting zero seconds gets 400.
        Assert.Equal(HttpStatusCode.Conflict, (await Post("/api/timer", new { action = "pause" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/timer", new { action = "set", seconds = 0 })).Status);

        // A test spin makes the requester the current entry; a save whose config holds only
        // enabled is refused with 400.
        var spun = (await Post("/api/roulette", new { action = "spin", requester = "Стример", test = true, request_id = "spin-1" })).Body;
        Assert.Equal("Стример", (string?)spun["current"]!["requester"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/roulette", new { action = "save", config = new { enabled = true } })).Status);
    }

    [Fact]
    public async Task ExtraTopsAndRoulettesAreCreatedReadAndRemoved()
    {
        using var studio = new Studio();
        await studio.Folder.NextDonation(() => studio.Folder.Queue.Enqueue("Kaspi Gold\nПополнение 800 ₸\nЖанна", "top-1"));
        // Creating a top at revision 0 names it top_1 and moves the revision to 1. Removing with
        // revision 0 therefore gets 409, and removing with 1 empties the list.
        var created = (await Post("/api/widgets/tops", new { action = "create", revision = 0, request = "r1", title = "Топ дня", period = "day" })).Body;
        Assert.Equal("top_1", (string?)created["tops"]![0]!["kind"]);
        // The new day top already lists the donor enqueued just before it was created.
        Assert.Equal("Жанна", (string?)(await Get("/api/widgets/tops")).Body["tops"]![0]!["top"]![0]!["name"]);
        Assert.Equal(HttpStatusCode.Conflict, (await Post("/api/widgets/tops", new { action = "remove", revision = 0, kind = "top_1" })).Status);
        Assert.Empty((JArray)(await Post("/api/widgets/tops", new { action = "remove", revision = 1, kind = "top_1" })).Body["tops"]!);

        var wheel = (await Post("/api/widgets/roulettes", new { action = "create", request = "w1" })).Body;
        Assert.Equal("roulette_1", (string?)wheel["kind"]);
        Assert.Equal("roulette_1", (string?)(await Get("/api/widgets/roulettes?kind=roulette_1")).Body["kind"]);
        // Removing a roulette takes the design_revision that the create reply returned.
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/widgets/roulettes", new { action = "remove", kind = "roulette_1", revision = (long)wheel["design_revision"]! })).Status);
        Assert.Empty((JArray)(await Get("/api/widgets/roulettes")).Body["roulettes"]!);
    }

    [Fact]
    public async Task YoutubeLinkInCommentIsQueuedAndPlayed()
    {
        using var studio = new Studio();
        // MediaMin is set to zero before the donation, so its default does not decide whether the
        // link is queued.
        studio.Folder.Settings.MediaMin = 0;
        await studio.Folder.NextDonation(() => studio.Folder.Queue.Enqueue("Kaspi Gold\nПополнение 1 000 ₸\nАлия К.: https://youtu.be/dQw4w9WgXcQ", "music-1"));
        var current = (await Get("/api/music")).Body["current"]!;
        // The video id is taken from the short link in the comment, and the item waits for a
        // player.
        Assert.Equal(("dQw4w9WgXcQ", "waiting"), ((string?)current["video_id"], (string?)current["status"]));

        var itemId = (string?)current["id"];
        // A player claims the item by client id and then reports started with title, duration and
        // elapsed, which moves the item to playing with that title; a claim without item_id gets
        // 400.
        Assert.True((bool)(await Post("/api/music/player", new { client_id = "player-0001", action = "claim", item_id = itemId })).Body["leaseClaimed"]!);
        var started = (await Post("/api/music/player", new { client_id = "player-0001", action = "started", item_id = itemId, title = "Песня", duration = 212.0, elapsed = 0.0 })).Body;
        Assert.Equal(("playing", "Песня"), ((string?)started["snapshot"]!["current"]!["status"], (string?)started["snapshot"]!["current"]!["title"]));
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/music/player", new { client_id = "x", action = "claim" })).Status);
    }

    [Fact]
    public async Task StaleTextWidgetRevisionIsRefusedAndAlertMediaIsServedBack()
    {
        using var studio = new Studio();
        var text = (await Get("/api/widgets/text")).Body;
        var config = text["config"]!; config["text"] = "Спасибо за донаты!";
        // Saving with the revision just read succeeds; that save makes the revision stale, so
        // repeating it gets 409.
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/widgets/text", new { config, revision = text["revision"] })).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await Post("/api/widgets/text", new { config, revision = text["revision"] })).Status);

        // The 64 bytes carry the RIFF tag at offset 0 and the WAVE tag at offset 8; all other
        // bytes are zero.
        var wav = new byte[64]; "RIFF"u8.CopyTo(wav); "WAVE"u8.CopyTo(wav.AsSpan(8));
        // The custom_ suffix of the kind equals the rule id used below, and the returned url is
        // stored as that rule's sound_url at revision 0.
        var upload = (await Post("/api/alert-rules/upload", new { kind = "custom_0123456789abcdef", type = "audio", data = Convert.ToBase64String(wav) })).Body;
        var url = (string)upload["url"]!;
        var rule = new { id = "0123456789abcdef", name = "Кофе", amount = 500, match = "exact", enabled = true, sound_url = url, gif_url = "" };
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/alert-rules", new { rules = new[] { rule }, revision = 0 })).Status);
        Assert.Equal(url, (string?)(await Get("/api/alert-rules")).Body["rules"]![0]!["sound_url"]);
        // Twice over one kept-alive connection: the first reply must be closed for the second.
        for (var i = 0; i < 2; i++)
            Assert.Equal(wav, await Http.GetByteArrayAsync(url).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task AndroidNotificationAfterPingBecomesDonation()
    {
        using var studio = new Studio();
        // After the ping, the server's static AndroidConnected flag reads true.
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/ping", new { status = "active" })).Status);
        Assert.True(LocalWebServer.AndroidConnected);
        // A bank app package with transfer text is accepted and becomes a halyk donation from the
        // halyk_android source; an unknown package is answered with accepted false.
        var item = await studio.Folder.NextDonation(async () =>
            Assert.True((bool)(await Post("/api/notification", new { package = "kz.homebank.mobile", title = "Halyk", subtitle = "", text = "Вы получили перевод 4 000 ₸ от Дина А.", id = "a-1" })).Body["accepted"]!));
        Assert.Equal(("halyk", 4000m, "halyk_android"), (item.BankId, item.Amount, item.Source));
        Assert.False((bool)(await Post("/api/notification", new { package = "com.example.game", title = "Игра", subtitle = "", text = "Бонус 100 ₸", id = "a-2" })).Body["accepted"]!);
    }

    [Fact]
    public async Task AndroidNotificationWaitsWhileTheIntakeIsStopped()
    {
        using var studio = new Studio();
        // With Receiving off, the notification gets 423 with reason receiving_paused, and nothing
        // reaches history.
        studio.Server.Receiving = false;
        var paused = await Post("/api/notification", new { package = "kz.homebank.mobile", title = "Halyk", subtitle = "", text = "Вы получили перевод 900 ₸ от Ая Б.", id = "p-1" });
        Assert.Equal((HttpStatusCode.Locked, "receiving_paused"), (paused.Status, (string?)paused.Body["reason"]));
        Assert.Empty(studio.Folder.Donations.GetHistorySnapshot());

        studio.Server.Receiving = true;
        // The same id p-1 is accepted after receiving resumes, so a paused refusal does not record
        // the id as seen.
        var item = await studio.Folder.NextDonation(async () =>
            Assert.True((bool)(await Post("/api/notification", new { package = "kz.homebank.mobile", title = "Halyk", subtitle = "", text = "Вы получили перевод 900 ₸ от Ая Б.", id = "p-1" })).Body["accepted"]!));
        Assert.Equal(900m, item.Amount);
    }

    [Fact]
    public async Task ShippedPagesAreServedAndTheStudioOpensAtRoot()
    {
        using var studio = new Studio();
        // The page files from the folder next to the test binaries are copied into the data
        // folder, and the server serves them from there.
        foreach (var page in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "kaspi_alerts")))
            File.Copy(page, Path.Combine(studio.Folder.Path, Path.GetFileName(page)));
        Assert.Contains("<title>Студия</title>", await Http.GetStringAsync("/"));
        // Each named widget page must come back as text/html, and widget_design.json must return
        // the top5 title.
        foreach (var page in new[] { "donation", "top5", "goal", "bar", "ticker", "info", "roulette", "timer", "text", "faceit", "pubg" })
            Assert.Equal("text/html", (await Http.GetAsync("/" + page + ".html")).Content.Headers.ContentType?.MediaType);
        Assert.Equal("Топ донатеров", (string?)(await Get("/widget_design.json")).Body["top5"]!["title"]);
    }

    [Fact]
    public async Task ForeignHostOrOriginAndNonJsonPostAreRefused()
    {
        using var studio = new Studio();
        // A foreign Host never reaches the handlers: the listener only answers 127.0.0.1:9999.
        using var foreignHost = new HttpRequestMessage(HttpMethod.Get, "/api/stats");
        foreignHost.Headers.Host = "evil.example:9999";
        Assert.False((await Http.SendAsync(foreignHost)).IsSuccessStatusCode);
        using var foreignOrigin = new HttpRequestMessage(HttpMethod.Get, "/api/stats");
        foreignOrigin.Headers.Add("Origin", "https://evil.example");
        // A foreign Origin and a cross-site Sec-Fetch-Site are each refused with 403, even on a
        // plain GET.
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(foreignOrigin)).StatusCode);
        using var crossSite = new HttpRequestMessage(HttpMethod.Get, "/api/stats");
        crossSite.Headers.Add("Sec-Fetch-Site", "cross-site");
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(crossSite)).StatusCode);
        // A form-encoded POST is refused with 415, so only a JSON body reaches the reset route.
        using var form = await Http.PostAsync("/api/reset", new StringContent("scope=stream", Encoding.UTF8, "application/x-www-form-urlencoded"));
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, form.StatusCode);
    }
}
