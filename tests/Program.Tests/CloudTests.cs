using System.Text;
using DaltaVo.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DaltaVo.Tests;

public class CloudTests
{
    // DPAPI is Windows only; the tests keep the credential under a reversible stand-in.
    static byte[] Scramble(byte[] data) => data.Select(b => (byte)(b ^ 0x5A)).ToArray();

    sealed class Linked : IDisposable
    {
        public TestFolder Folder { get; } = new();
        public StandInCloud Server { get; } = new();
        public StandInCloud.Account Account { get; } = new("4242");
        public RouletteService Roulette { get; }
        public CloudSyncService Cloud { get; }

        public Linked(bool connect = true)
        {
            Roulette = new RouletteService(Folder.Path, Folder.Donations);
            var adapter = new CloudSettingsAdapter(Folder.Path, Folder.Settings, new InfoBarService(Folder.Path), Roulette);
            // Scramble is passed both to protect and to unprotect: XOR with 0x5A twice gives back
            // the input.
            Cloud = new CloudSyncService(Folder.Path, Folder.Settings, Folder.Queue, adapter, false, Server, Scramble, Scramble);
            if (connect) Cloud.ConnectAsync(Server.IssueCode(Account), false, CancellationToken.None).GetAwaiter().GetResult();
        }

        public JToken Section(string name) => Account.Sections[name].Value;

        public void Dispose() { Cloud.Dispose(); Roulette.Dispose(); Folder.Dispose(); }
    }

    static async Task Eventually(Func<bool> condition)
    {
        // Polls every 50 ms and fails once 15 seconds pass without the condition holding.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < deadline, "condition not reached in time");
    }

    [Fact]
    public async Task ConnectingWithCodeSavesCredentialAndBadCodeIsExplained()
    {
        using var linked = new Linked(connect: false);
        var bad = await Assert.ThrowsAsync<ArgumentException>(() => linked.Cloud.ConnectAsync("ABCDEF1234", false, CancellationToken.None));
        Assert.Contains("Код не подошёл", bad.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => linked.Cloud.ConnectAsync("код с пробелом", false, CancellationToken.None));
        Assert.False(linked.Cloud.Status.Connected);

        var code = linked.Server.IssueCode(linked.Account);
        await linked.Cloud.ConnectAsync(code, false, CancellationToken.None);
        Assert.Equal((true, "4242"), (linked.Cloud.Status.Connected, linked.Cloud.Status.AccountId));
        // The credential file holds base64 of the scrambled UTF-8 JSON, so it is decoded in
        // reverse order.
        var stored = JObject.Parse(Encoding.UTF8.GetString(Scramble(Convert.FromBase64String(File.ReadAllText(Path.Combine(linked.Folder.Path, "private", "cloud", "connection.dpapi"))))));
        Assert.Equal(("https://stream-hub.example", "4242", linked.Account.Token), ((string?)stored["Origin"], (string?)stored["AccountId"], (string?)stored["Token"]));
        // Connecting pushed this PC's sections to the account.
        Assert.Equal(100, (int)linked.Section("music_config")["minimum_amount"]!);
        // A code is used once.
        await Assert.ThrowsAsync<ArgumentException>(() => linked.Cloud.ConnectAsync(code, false, CancellationToken.None));
    }

    [Fact]
    public async Task SettingsFlowBothWaysAndConflictsAreResolvedEitherWay()
    {
        using var linked = new Linked();
        var cloud = linked.Cloud;

        linked.Folder.Settings.MediaMin = 500;
        await cloud.SyncAsync(CancellationToken.None);
        Assert.Equal(500, (int)linked.Section("music_config")["minimum_amount"]!);

        // A site edit raises that section's revision, and the next sync pulls it here.
        linked.Server.EditOnSite(linked.Account, "music_match", new JObject { ["exact_amount"] = true });
        await cloud.SyncAsync(CancellationToken.None);
        Assert.True(linked.Folder.Settings.MediaExactAmount);
        Assert.Empty(cloud.Status.Conflicts);

        // Both sides change the same sections between syncs, so each ends up as a conflict, not an
        // overwrite.
        linked.Folder.Settings.MediaMin = 700;
        linked.Server.EditOnSite(linked.Account, "music_config", new JObject { ["minimum_amount"] = 900 });
        linked.Folder.Settings.MediaExactAmount = false;
        linked.Server.EditOnSite(linked.Account, "music_match", new JObject { ["exact_amount"] = true });
        linked.Server.EditOnSite(linked.Account, "music_match", new JObject { ["exact_amount"] = true });
        await cloud.SyncAsync(CancellationToken.None);
        Assert.Equal(new[] { "music_config", "music_match" }, cloud.Status.Conflicts);

        // false adopts the site's value here (MediaMin becomes 900). true pushes this PC's value
        // to the account.
        await cloud.ResolveSectionAsync("music_config", false, CancellationToken.None);
        Assert.Equal(900, linked.Folder.Settings.MediaMin);
        await cloud.ResolveSectionAsync("music_match", true, CancellationToken.None);
        Assert.False((bool)linked.Section("music_match")["exact_amount"]!);
        Assert.Empty(cloud.Status.Conflicts);
        // Once resolved, a further sync finds nothing left to conflict.
        await cloud.SyncAsync(CancellationToken.None);
        Assert.Empty(cloud.Status.Conflicts);
    }

    [Fact]
    public async Task ForwardedDonationIsRelayedToTheAccount()
    {
        using var linked = new Linked();
        await linked.Cloud.SetForwardingAsync(true, CancellationToken.None);
        Assert.True(linked.Account.Forwarding);

        // 1 200 ₸ is relayed as 120000 minor units (amount × 100).
        linked.Folder.Queue.Enqueue("Kaspi Gold\nПополнение 1 200 ₸\nАйжан", "relay-1");
        await Eventually(() => linked.Account.Donations.Count == 1 && linked.Cloud.RelayPending == 0);
        Assert.Equal((120000L, "Айжан"), ((long)linked.Account.Donations[0]["amount_minor"]!, (string?)linked.Account.Donations[0]["name"]));
        // A forwarded donation goes to the account and is not kept in local history.
        Assert.Empty(linked.Folder.Donations.GetHistorySnapshot());

        // While a donation still waits for this account, another account is refused.
        linked.Folder.Queue.Pause();
        linked.Folder.Queue.Enqueue("Kaspi Gold\nПополнение 300 ₸\nБерик", "relay-2");
        var other = new StandInCloud.Account("7");
        // Connecting to another account is refused while relay-2 is still queued for this one.
        await Assert.ThrowsAsync<InvalidDataException>(() => linked.Cloud.ConnectAsync(linked.Server.IssueCode(other), false, CancellationToken.None));
        Assert.Equal("4242", linked.Cloud.Status.AccountId);
    }

    [Fact]
    public async Task InCloudModeTheAccountsDonationsAreAlertedHereOnce()
    {
        using var linked = new Linked();
        linked.Folder.Settings.ConnectionMode = "cloud";
        // 250000 minor units is 2500 ₸. The installation id "phone" is not this PC's, so the
        // account returns the donation here.
        linked.Account.Donations.Add(new JObject { ["id"] = 7, ["installation_id"] = "phone", ["name"] = "Ерлан", ["comment"] = "С сайта", ["amount_minor"] = 250000, ["currency"] = "KZT", ["bank_id"] = "kaspi" });

        // While the intake is stopped the donation waits in the account.
        linked.Cloud.Receiving = false;
        linked.Cloud.Start();
        // A fixed wait gives the stopped intake a chance to act if it were going to.
        await Task.Delay(500);
        Assert.Empty(linked.Folder.Donations.GetHistorySnapshot());

        var item = await linked.Folder.NextDonation(() => { linked.Cloud.Receiving = true; linked.Cloud.RequestSync(); });
        Assert.Equal(("Ерлан", 2500m, "daltavo_cloud"), (item.Name, item.Amount, item.Source));
        linked.Cloud.RequestSync();
        // A further sync must not alert the same account donation a second time.
        await Task.Delay(300);
        Assert.Single(linked.Folder.Donations.GetHistorySnapshot());
    }

    [Fact]
    public async Task IphonePairingLinkExpires()
    {
        using var linked = new Linked();
        linked.Server.PairingLifetime = TimeSpan.FromMinutes(1);
        var payload = await linked.Cloud.PairIphoneAsync(CancellationToken.None);
        // expires_in of 60 s less the 1 s margin gives 59 s. A 2-minute margin exceeds the whole
        // lifetime, so the link is refused.
        var (url, lifetime) = CloudSyncService.ValidateIphonePair(payload, TimeSpan.FromSeconds(1));
        Assert.StartsWith("https://", url);
        Assert.Equal(TimeSpan.FromSeconds(59), lifetime);
        Assert.Throws<InvalidDataException>(() => CloudSyncService.ValidateIphonePair(payload, TimeSpan.FromMinutes(2)));
    }

    [Fact]
    public async Task ChatSettingsWithStaleRevisionAreRefused()
    {
        using var linked = new Linked();
        var chat = await linked.Cloud.GetChatAsync(CancellationToken.None);
        Assert.Equal("4242", (string?)chat["_account_id"]);
        var value = (JObject)chat["value"]!;
        value["twitch"]!["enabled"] = true;
        var saved = await linked.Cloud.SaveChatAsync(value, (long)chat["revision"]!, "4242", CancellationToken.None);
        Assert.Equal((long)chat["revision"]! + 1, (long)saved["revision"]!);
        // The revision used above is now stale, so saving with it again is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => linked.Cloud.SaveChatAsync(value, (long)chat["revision"]!, "4242", CancellationToken.None));
        // Even with the current revision, a different account id is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => linked.Cloud.SaveChatAsync(value, (long)saved["revision"]!, "other", CancellationToken.None));
    }

    [Fact]
    public async Task TikFinityEventsReachTheAccount()
    {
        using var linked = new Linked();
        var chat = await linked.Cloud.GetChatAsync(CancellationToken.None);
        var value = (JObject)chat["value"]!;
        value["tiktok"] = new JObject { ["enabled"] = true, ["channel"] = "streamer" };
        await linked.Cloud.SaveChatAsync(value, (long)chat["revision"]!, "4242", CancellationToken.None);
        using var tikfinity = new StandInTikFinity(new JObject
        {
            ["event"] = "chat",
            ["data"] = new JObject { ["msgId"] = "m-1", ["uniqueId"] = "viewer1", ["nickname"] = "Зритель", ["comment"] = "Привет!" }
        });

        linked.Cloud.Start();
        await Eventually(() => linked.Account.TikTokEvents.Count > 0);
        Assert.Equal(("chat", "Привет!"), ((string?)linked.Account.TikTokEvents[0]["event"], (string?)linked.Account.TikTokEvents[0]["data"]?["comment"]));
    }

    [Fact]
    public async Task RefusingLicenceServersKeepTheAppBehindTheCheck()
    {
        var hwid = LicenseService.GetHwid();
        var settings = new DaltaVo.Models.AppSettings { LicenseKey = "FFFFFFFF-0000-0000" };
        var servers = new RefusingLicenceServer();
        using var renewal = new CloudLicenseRenewalService(settings, hwid, () => { }, () => new CloudLicenseRenewalService.Credential("4242", new string('a', 43)), servers);
        Assert.False(await renewal.TryRefreshAsync());
        // A refused renewal leaves the stored key unchanged.
        Assert.Equal("FFFFFFFF-0000-0000", settings.LicenseKey);

        using var managed = new ManagedDesktopLicense(Directory.CreateTempSubdirectory().FullName, hwid, servers);
        Assert.False(await managed.CheckAsync("DX2." + new string('b', 22) + "." + new string('c', 43)));
        Assert.Equal(("", false), (managed.Key, managed.Managed));
        // The renewal and the managed check each reach the server once.
        Assert.Equal(2, servers.Requests);
        Assert.False(LicenseService.CheckLicenseKey(hwid, settings.LicenseKey).valid);
    }
}
