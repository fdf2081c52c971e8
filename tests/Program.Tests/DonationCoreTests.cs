/*
 * Runs the donation core against a temporary data folder. Bank notification text or a structured
 * donation goes into the folder's queue, and each test reads the resulting donation back from
 * history, statistics, overlay events, the widget bar and the goal file. Later tests cover
 * removal, separate and combined currency accounting, roulette configuration kept on disk, and
 * hardware id and licence key checks.
 */
using DaltaVo.Models;
using DaltaVo.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DaltaVo.Tests;

public class DonationCoreTests
{
    /// <summary>
    /// Turns a service result into a JObject so assertions can index it by its serialized names,
    /// such as totalDonations or top.
    /// </summary>
    static JObject Json(object value) => JObject.FromObject(value);

    [Fact]
    public async Task KaspiNotificationTextBecomesDonationEverywhere()
    {
        using var folder = new TestFolder();
        // The goal file is written before the donation, so the later check on Current shows that
        // the donation raised it to 5000.
        File.WriteAllText(Path.Combine(folder.Path, "goal.json"), "{\"Title\":\"Цель\",\"Target\":10000,\"Active\":true}");
        // The text has a bank line, an amount with a space as thousands separator, then the
        // sender, a colon and the comment; the id n-1 is what marks the later repeat.
        var item = await folder.NextDonation(() => folder.Queue.Enqueue("Kaspi Gold\nПополнение 5 000 ₸\nАлия К.: Привет, стример!", "n-1"));

        Assert.Equal(("Алия К.", 5000m, "KZT"), (item.Name, item.Amount, item.Currency));
        Assert.Single(folder.Donations.GetHistorySnapshot(), row => row.Id == item.Id && row.Comment == "Привет, стример!");
        var stats = Json(folder.Donations.GetStats());
        Assert.Equal(5000m, (decimal)stats["totalDonations"]!);
        Assert.Equal("Алия К.", (string)stats["top"]![0]!["name"]!);
        var overlay = Json(folder.Donations.GetOverlayEvents(0));
        Assert.Equal("Алия К.", (string)overlay["events"]![0]!["Name"]!);
        Assert.Equal(5000m, JObject.Parse(File.ReadAllText(Path.Combine(folder.Path, "goal.json")))["Current"]!.Value<decimal>());
        // The same notification id is one donation, even after a restart of the core.
        Assert.False(folder.Queue.Enqueue("Kaspi Gold\nПополнение 5 000 ₸\nАлия К.", "n-1"));
        // A new DonationService over the same folder reads back exactly one row, so history is
        // kept on disk and the refused repeat added nothing.
        Assert.Single(new DonationService(folder.Path, SettingsService.Load(folder.Path)).GetHistorySnapshot());
        // Punctuation right after a grouped amount ends it; it is neither a cut nor the sender.
        Assert.Equal(("Алия К.", 5000m), KaspiNotificationParser.Parse("Kaspi Gold\nПеревод 5 000, от Алия К.") is var p ? (p.Name, p.Amount) : default);
    }

    [Fact]
    public async Task StructuredBankDonationKeepsItsBankAndAmount()
    {
        using var folder = new TestFolder();
        // AmountMinor is in minor units: 123450 / 100 = 1234.50, the value asserted below for the
        // donation, the widget bar total and the goal.
        var item = await folder.NextDonation(() => folder.Queue.Enqueue(new StructuredDonation { Name = "Ерлан", Comment = "Сәлем", AmountMinor = 123450, BankId = "halyk", Source = "halyk_ancs", SourceIsNotification = true }, "halyk-1"));

        Assert.Equal(("halyk", 1234.50m, "halyk_ancs"), (item.BankId, item.Amount, item.Source));
        Assert.Equal(1234.50m, (decimal)Json(folder.Donations.GetWidgetBar())["total"]!);
        Assert.Equal(1234.50m, folder.Donations.GoalCurrent);
        Assert.Equal("halyk", (string)Json(folder.Donations.GetOverlayEvents(0))["events"]![0]!["BankId"]!);
    }

    [Fact]
    public async Task RemovedDonationLeavesHistoryTotalsAndTop()
    {
        using var folder = new TestFolder();
        var kept = await folder.NextDonation(() => folder.Queue.Enqueue("Kaspi Gold\nПополнение 700 ₸\nБолат", "a"));
        var removed = await folder.NextDonation(() => folder.Queue.Enqueue("Kaspi Gold\nПополнение 2 000 ₸\nДана", "b"));

        // The first removal reports true and the second false, so a repeat removal is answered
        // rather than thrown.
        Assert.True((bool)Json(folder.Donations.RemoveDonation(removed.Id))["removed"]!);
        Assert.False((bool)Json(folder.Donations.RemoveDonation(removed.Id))["removed"]!);
        Assert.Equal(new[] { kept.Id }, folder.Donations.GetHistorySnapshot().Select(row => row.Id));
        var stats = Json(folder.Donations.GetStats());
        Assert.Equal(700m, (decimal)stats["totalDonations"]!);
        Assert.Equal(new[] { "Болат" }, stats["top"]!.Select(row => (string)row["name"]!));
        // An id that does not parse as a GUID throws ArgumentException instead of answering
        // removed false.
        Assert.Throws<ArgumentException>(() => folder.Donations.RemoveDonation("not-a-guid"));
    }

    [Fact]
    public async Task RubDonationCountsSeparatelyOrCombinedAtTheRate()
    {
        using var folder = new TestFolder();
        await folder.NextDonation(() => folder.Queue.Enqueue("Kaspi Gold\nПополнение 1 000 ₸\nАрман", "kzt"));
        await folder.NextDonation(() => folder.Queue.Enqueue(new StructuredDonation { Name = "Иван", Comment = "", AmountMinor = 50000, Currency = "RUB", BankId = "sber", Source = "sber_android" }, "rub"));

        // By default currencies are kept apart: the tenge total is 1000, and only asking for RUB
        // gives the 500 roubles (50000 minor units).
        var separate = Json(folder.Donations.GetStats());
        Assert.Equal(1000m, (decimal)separate["totalDonations"]!);
        Assert.Equal(500m, (decimal)Json(folder.Donations.GetStats("RUB"))["totalDonations"]!);

        folder.Donations.SaveAccounting("combined", 5.5m);
        var combined = Json(folder.Donations.GetStats());
        // In combined mode at rate 5.5, 500 roubles count as 2750, so the total is 3750 and the
        // rouble donor outranks the 1000 tenge donor.
        Assert.Equal(1000m + 2750m, (decimal)combined["totalDonations"]!);
        Assert.Equal("Иван", (string)combined["top"]![0]!["name"]!);
        Assert.Equal("combined", SettingsService.Load(folder.Path).AccountingMode);

        // A zero rate is refused, and so is a currency that Normalize does not accept; with
        // default settings the RUB threshold conversion gives null.
        Assert.Throws<ArgumentException>(() => folder.Donations.SaveAccounting("combined", 0m));
        Assert.Throws<ArgumentException>(() => CurrencyAccounting.Normalize("USD"));
        Assert.Null(CurrencyAccounting.ThresholdAmountKzt(100m, "RUB", new AppSettings()));
    }

    [Fact]
    public void RouletteConfigurationSavedIsReadBackAndBadOneRefused()
    {
        using var folder = new TestFolder();
        using var roulette = new RouletteService(folder.Path, folder.Donations);
        // The snapshot config uses snake_case keys; after it is edited and saved, a second service
        // over the folder must return an identical JSON tree.
        var config = (JObject)Json(roulette.GetSnapshot())["config"]!;
        config["minimum_amount"] = 2500.5m;
        config["auto"] = true;
        ((JArray)config["items"]!).RemoveAt(0);
        roulette.SaveConfiguration(config);

        var reread = Json(new RouletteService(folder.Path, folder.Donations).GetSnapshot())["config"]!;
        Assert.True(JToken.DeepEquals(config, reread));

        var bad = (JObject)config.DeepClone(); bad["match_mode"] = "sometimes";
        Assert.Throws<ArgumentException>(() => roulette.SaveConfiguration(bad));
        // A PascalCase key in place of minimum_amount is refused rather than mapped, and the final
        // check shows that neither refused save changed the stored config.
        var pascal = (JObject)config.DeepClone(); pascal.Remove("minimum_amount"); pascal["MinimumAmount"] = 100;
        Assert.Throws<ArgumentException>(() => roulette.SaveConfiguration(pascal));
        Assert.True(JToken.DeepEquals(config, Json(roulette.GetSnapshot())["config"]));
    }

    [Fact]
    public void LicenceCheckRefusesMalformedAndWrongKeys()
    {
        // The hardware id must be stable across calls and exactly 16 uppercase hex digits;
        // malformed, empty and mismatched keys all report valid as false.
        var hwid = LicenseService.GetHwid();
        Assert.Equal(hwid, LicenseService.GetHwid());
        Assert.Matches("^[0-9A-F]{16}$", hwid);
        Assert.False(LicenseService.CheckLicenseKey(hwid, "not-a-key").valid);
        Assert.False(LicenseService.CheckLicenseKey(hwid, "").valid);
        Assert.False(LicenseService.CheckLicenseKey(hwid, "FFFFFFFF-ABCD-1234").valid);
    }
}
