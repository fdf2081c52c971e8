/*
 * Drives the phone notification receiver over real HTTP on the fixed local port 10001. A helper
 * builds a temporary folder, queue, bank service and receiver, enables the receiver with a freshly
 * rotated bearer key and starts it. Tests then post JSON notifications and check outcomes,
 * donations and status. Two custom message handlers take the network's place when the receiver
 * probes a public endpoint: one relays the probe to the local listener and the other returns a
 * fixed reply. The last test runs the tunnel service with a scripted runtime and reads the public
 * address it reports.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using DaltaVo.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DaltaVo.Tests;

/// <summary>Every test here uses the receiver's fixed port 10001, so they run one after another.</summary>
public class IosShortcutTests
{
    /// <summary>
    /// One client serves both the tests and the Relay handler, so a relayed probe really reaches
    /// the local listener.
    /// </summary>
    static readonly HttpClient Http = new();

    /// <summary>Relays a request for the public address to this PC's listener, as a working tunnel does.</summary>
    sealed class Relay : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Only the path and query of the public address are kept, so a probe of the public
            // notification URL lands on the same route of the local listener.
            var local = new HttpRequestMessage(request.Method, "http://127.0.0.1:10001" + request.RequestUri!.PathAndQuery);
            return await Http.SendAsync(local, token);
        }
    }

    /// <summary>
    /// Returns the given status and body for every request, so a test decides what the probed
    /// endpoint answers.
    /// </summary>
    sealed class Answer(HttpStatusCode code, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body) });
    }

    /// <summary>
    /// When setup is given, the receiver uses it for endpoint checks. Only kaspi and halyk are
    /// enabled banks, and the Locked reply for another bank depends on that.
    /// </summary>
    static (TestFolder, IosIntegrationService, string) Receiver(HttpMessageHandler? setup = null)
    {
        var folder = new TestFolder(settings => settings.EnabledBankIds = ["kaspi", "halyk"]);
        var banks = new BankIntegrationService(folder.Path, folder.Settings, folder.Queue);
        var ios = new IosIntegrationService(folder.Path, folder.Settings, folder.Donations, folder.Queue, banks, null, setup);
        ios.SetEnabled(true);
        // The rotated key is returned to callers, who send it as the bearer token.
        var key = ios.RotateKey();
        ios.SetReceiving(true);
        ios.Start();
        return (folder, ios, key);
    }

    static async Task<(HttpStatusCode, JObject)> Post(string path, string? key, string json)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:10001" + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (key is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = await Http.SendAsync(request);
        // Every reply is parsed as a JSON object, so each status tested here must come with a JSON
        // body, error statuses included.
        return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
    }

    /// <summary>
    /// Builds a notification with every field the receiver reads; bank defaults to kaspi, and the
    /// caller supplies the event id so that repeats can be tested.
    /// </summary>
    static string Notice(string eventId, string body, string bank = "kaspi") => new JObject
    {
        ["event_id"] = eventId, ["title"] = "Kaspi.kz", ["subtitle"] = "", ["body"] = body,
        ["triggered_at"] = "2026-12-14T12:00:00+05:00", ["bank_id"] = bank
    }.ToString();

    [Fact]
    public async Task PostedNotificationBecomesDonationOnceAndKeyAndPauseAreEnforced()
    {
        var (folder, ios, key) = Receiver();
        using var _ = folder; using var __ = ios;
        var eventId = Guid.NewGuid().ToString("D");
        var notice = Notice(eventId, "Пополнение 2 500 ₸ от Арман Т.");

        var item = await folder.NextDonation(async () => Assert.Equal("recognized", (string)(await Post(IosIntegrationService.NotificationPath, key, notice)).Item2["outcome"]!));
        Assert.Equal(("Арман Т.", 2500m, "kaspi_ios"), (item.Name, item.Amount, item.Source));

        // Posting the same event id again answers 200 with duplicate. A new id with identical text
        // is also a duplicate, while the same id with different text is a 409 conflict, and
        // history keeps one row throughout.
        var again = await Post(IosIntegrationService.NotificationPath, key, notice);
        Assert.Equal((HttpStatusCode.OK, "duplicate"), (again.Item1, (string)again.Item2["outcome"]!));
        var resent = await Post(IosIntegrationService.NotificationPath, key, Notice(Guid.NewGuid().ToString("D"), "Пополнение 2 500 ₸ от Арман Т."));
        Assert.Equal("duplicate", (string)resent.Item2["outcome"]!);
        Assert.Equal(HttpStatusCode.Conflict, (await Post(IosIntegrationService.NotificationPath, key, Notice(eventId, "Пополнение 1 ₸"))).Item1);
        Assert.Single(folder.Donations.GetHistorySnapshot());
        Assert.Equal("recognized", ios.GetStatus().LastOutcome);

        // A wrong key gives 401. A body with only event_id gives 400 with a per-field error. A
        // bank outside the enabled list gives 423, and after SetReceiving(false) even a valid
        // notice gives 423.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(IosIntegrationService.NotificationPath, "dx_ios_wrong", Notice(Guid.NewGuid().ToString("D"), "Пополнение 100 ₸"))).Item1);
        var invalid = await Post(IosIntegrationService.NotificationPath, key, "{\"event_id\":\"x\"}");
        Assert.Equal(HttpStatusCode.BadRequest, invalid.Item1);
        Assert.NotNull(invalid.Item2["field_errors"]!["event_id"]);
        Assert.Equal(HttpStatusCode.Locked, (await Post(IosIntegrationService.NotificationPath, key, Notice(Guid.NewGuid().ToString("D"), "Пополнение 100 ₸ от Ли", "freedom"))).Item1);
        ios.SetReceiving(false);
        Assert.Equal(HttpStatusCode.Locked, (await Post(IosIntegrationService.NotificationPath, key, Notice(Guid.NewGuid().ToString("D"), "Пополнение 100 ₸"))).Item1);
    }

    [Fact]
    public async Task PreparedPayloadPostedBackIsAccepted()
    {
        var (folder, ios, key) = Receiver();
        using var _ = folder; using var __ = ios;
        // Test mode is switched off before preparing, and the body returned by the prepare route
        // is then posted unchanged as a notification.
        ios.SetShortcutTestMode(false);
        var prepared = await Post(IosShortcutService.PreparePath, key, "{\"app\":\"Halyk\",\"body\":\"Вы получили перевод 3 000 ₸ от Ерлан Б.\"}");
        Assert.Equal("prepared", (string)prepared.Item2["status"]!);

        // The posted-back body is recognized and keeps the bank and amount from the app text,
        // where 3 000 becomes 3000.
        var item = await folder.NextDonation(async () => Assert.Equal("recognized", (string)(await Post(IosIntegrationService.NotificationPath, key, (string)prepared.Item2["body"]!)).Item2["outcome"]!));
        Assert.Equal(("halyk", 3000m), (item.BankId, item.Amount));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(IosShortcutService.PreparePath, "dx_ios_wrong", "{\"body\":\"x\"}")).Item1);
    }

    [Fact]
    public async Task EndpointCheckNeedsTheNonceThisComputerIssued()
    {
        const string endpoint = "https://phone.example" + IosIntegrationService.NotificationPath;
        // Through the relay the probe reaches this same receiver, and with that route the
        // bank-aware status is reported.
        var (folder, ios, _) = Receiver(new Relay());
        using (folder) using (ios)
        {
            // The receiver reads bank_id, so the probe reports the bank-aware Shortcut as available.
            Assert.Equal(IosEndpointStatus.V3Available, (await ios.Setup.CheckEndpointAsync(endpoint)).Status);
            // A plain http endpoint on the same path is reported Invalid.
            Assert.Equal(IosEndpointStatus.Invalid, (await ios.Setup.CheckEndpointAsync("http://phone.example" + IosIntegrationService.NotificationPath)).Status);
        }
        // A 200 reply carrying a nonce that this computer did not issue is reported as ServerRisk;
        // a 404 reply is reported as Invalid.
        var (other, foreign, _) = Receiver(new Answer(HttpStatusCode.OK, "{\"nonce\":\"" + new string('a', 43) + "\"}"));
        using (other) using (foreign)
            Assert.Equal(IosEndpointStatus.ServerRisk, (await foreign.Setup.CheckEndpointAsync(endpoint)).Status);
        var (missing, absent, _) = Receiver(new Answer(HttpStatusCode.NotFound, ""));
        using (missing) using (absent)
            Assert.Equal(IosEndpointStatus.Invalid, (await absent.Setup.CheckEndpointAsync(endpoint)).Status);
    }

    [Fact]
    public async Task QuickTunnelReportsItsPublicAddress()
    {
        var tool = Encoding.ASCII.GetBytes("cloudflared stand-in");
        // The runtime emits three log lines, and the expected base URL appears only in the one
        // framed by pipes.
        var runtime = new StandInTunnelRuntime(tool, "INF Requesting new quick Tunnel", "INF |  https://quiet-river-42.trycloudflare.com  |", "INF Registered tunnel connection connIndex=0");
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The tool's size and SHA-256 hex digest are computed from the same bytes the runtime
        // holds, so they agree; two ten-second spans are passed to the service.
        using var tunnel = new IosTunnelService(folder, new IosTunnelTool(new Uri("https://tools.invalid/cloudflared.exe"), "test", tool.Length, Convert.ToHexString(SHA256.HashData(tool))), runtime, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));

        var status = await tunnel.StartAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("ready", "https://quiet-river-42.trycloudflare.com"), (status.State, status.PublicBaseUrl));
        // The notification URL is the public base with the receiver's notification path appended,
        // and the started process's arguments include the local listener address.
        Assert.Equal("https://quiet-river-42.trycloudflare.com/api/integrations/ios/notifications", tunnel.GetStatus().NotificationUrl);
        Assert.Contains("http://127.0.0.1:10001", runtime.Started!.ArgumentList);
        await tunnel.StopAsync();
        Assert.Equal("stopped", tunnel.GetStatus().State);
    }
}
