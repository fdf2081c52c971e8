using DaltaVo.Models;
using DaltaVo.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DaltaVo.Tests;

public class BankIntakeTests
{
    /// <summary>
    /// Only the listed bank ids are enabled for the test folder.
    /// </summary>
    static TestFolder Folder(params string[] banks) => new(settings => settings.EnabledBankIds = [.. banks]);

    [Fact]
    public async Task IphoneBluetoothNotificationsOfEnabledBanksBecomeDonations()
    {
        using var folder = Folder("kaspi", "halyk");
        var banks = new BankIntegrationService(folder.Path, folder.Settings, folder.Queue);
        var phone = new StandInIphone();
        await using var bluetooth = new IphoneBluetoothService(banks, phone, TimeSpan.Zero, TimeSpan.FromMilliseconds(10));
        await bluetooth.StartAsync("BluetoothLE#stand-in-iphone");
        await phone.Connected.WaitAsync(TimeSpan.FromSeconds(10));

        // Freedom is not enabled: its notification is read no further than the app id.
        phone.Post("ffinbank.MyFreedom", "Freedom", "", "Пополнение от Айдар +900 ₸");
        var kaspi = await folder.NextDonation(() => phone.Post("kz.kaspi.mobile", "Kaspi.kz", "", "Пополнение 3 000 ₸ от Алия К."));
        var halyk = await folder.NextDonation(() => phone.Post("kz.homebank.mobile", "Halyk", "", "Вы получили перевод 5 000 ₸ от Ерлан Б."));

        // The space in "3 000" groups the digits, so the amount is 3000, not 3.
        Assert.Equal(("kaspi", "Алия К.", 3000m, "kaspi_ancs"), (kaspi.BankId, kaspi.Name, kaspi.Amount, kaspi.Source));
        Assert.Equal(("halyk", "Ерлан Б.", 5000m), (halyk.BankId, halyk.Name, halyk.Amount));
        // Exactly two history rows shows that the Freedom notification, posted first, added
        // nothing.
        Assert.Equal(2, folder.Donations.GetHistorySnapshot().Count);
        Assert.Equal(2, bluetooth.Status.AcceptedCount);
        Assert.True(bluetooth.Status.Connected);
    }

    [Fact]
    public async Task FailedProbeExplainsTheIssue()
    {
        var phone = new StandInIphone { Refuse = new AncsConnectionException(BluetoothIssue.AncsUnavailable, "services") };
        var probe = await IphoneBluetoothService.ProbeAsync(phone, "BluetoothLE#stand-in-iphone", CancellationToken.None);
        Assert.False(probe.Ready);
        Assert.Equal((BluetoothIssue.AncsUnavailable, "services"), (probe.Issue, probe.DiagnosticStep));
        Assert.Equal(BluetoothDiagnostics.Explain(BluetoothIssue.AncsUnavailable), probe.Message);
        Assert.True((await IphoneBluetoothService.ProbeAsync(new StandInIphone(), "BluetoothLE#stand-in-iphone", CancellationToken.None)).Ready);
    }

    [Fact]
    public async Task PhoneLinkTextBecomesDonationOncePerAppearance()
    {
        using var folder = Folder("kaspi");
        var banks = new BankIntegrationService(folder.Path, folder.Settings, folder.Queue);
        var ledger = new NotificationPresenceLedger(folder.Path);
        const string text = "Kaspi Gold\nПополнение 1 500 ₸\nДана С.\n12.12.2026 в 20:15";
        var admitted = new List<string>();
        void Scan(bool onScreen)
        {
            // Observe calls the admit callback only for a hash it has not yet admitted during the
            // current appearance.
            if (onScreen) ledger.Observe("hash-1", id => { admitted.Add(id); banks.ReceivePhone(text, id); });
            ledger.CompleteScan(onScreen ? new HashSet<string> { "hash-1" } : new HashSet<string>());
        }

        var first = await folder.NextDonation(() => Scan(true));
        // A second scan while the notification is still on screen must not admit it again.
        Scan(true);
        Assert.Equal(("Дана С.", 1500m), (first.Name, first.Amount));
        Assert.Single(admitted);

        // A restart still sees the notification on screen and does not admit it again.
        var restarted = new NotificationPresenceLedger(folder.Path);
        // The ledger keeps seen hashes in seen_hashes.txt, and importing them restores that state
        // after a restart.
        restarted.ImportSeenHashes(File.ReadAllLines(Path.Combine(folder.Path, "seen_hashes.txt")));
        Assert.False(restarted.Observe("hash-1", _ => throw new InvalidOperationException()));

        // A scan that no longer sees the hash ends its appearance, so the next sighting counts as
        // new.
        Scan(false);
        await folder.NextDonation(() => Scan(true));
        // Each appearance is admitted under its own id.
        Assert.Equal(2, admitted.Distinct().Count());
        Assert.Equal(2, folder.Donations.GetHistorySnapshot().Count);

        // An admit that fails leaves the text to be tried on the next scan.
        Assert.Throws<IOException>(() => ledger.Observe("hash-2", _ => throw new IOException()));
        // Observe returns true once the admit callback has run without throwing.
        Assert.True(ledger.Observe("hash-2", _ => { }));
    }

    [Fact]
    public async Task AndroidTextFromBankPackageBecomesDonation()
    {
        using var folder = Folder("kaspi", "sber");
        var banks = new BankIntegrationService(folder.Path, folder.Settings, folder.Queue);
        var item = await folder.NextDonation(() => banks.Receive("sber", "СберБанк", "", "Зачисление 500 ₽ от Иван П.", "android-7", "android", "ru.sberbankmobile"));

        Assert.Equal(("sber", "RUB", 500m, "sber_android"), (item.BankId, item.Currency, item.Amount, item.Source));
        // A package that does not belong to the named bank is refused.
        Assert.Throws<ArgumentException>(() => banks.Receive("sber", "", "", "Зачисление 500 ₽", "android-8", "android", "kz.kaspi.mobile"));
        Assert.Throws<BankDisabledException>(() => banks.Receive("halyk", "", "", "Вы получили перевод 100 ₸", "android-9", "android", "kz.homebank.mobile"));
        // An outgoing purchase is reported as ignored rather than thrown.
        var outgoing = banks.Receive("sber", "", "", "Покупка 200 ₽", "android-10", "android", "ru.sberbankmobile");
        Assert.Equal((false, "ignored"), (outgoing.Accepted, outgoing.Outcome));
    }

    [Fact]
    public void BankCatalogShipsEveryBankTheCodeNames()
    {
        // An empty folder still yields the full catalog without falling back.
        var profiles = BankProfiles.Load(Directory.CreateTempSubdirectory().FullName);
        Assert.False(profiles.UsedFallback);
        // Order matters here: the catalog is compared as a sequence.
        Assert.Equal(new[] { "kaspi", "kaspi_pay", "halyk", "freedom", "bcc", "sber" }, profiles.All.Select(p => p.Id));
        Assert.Equal("halyk", profiles.ResolveHeading("Halyk: Вы получили перевод 100 ₸").Id);
    }
}
