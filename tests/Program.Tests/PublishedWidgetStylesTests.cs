/*
 * Checks that PublishedWidgetStyles reads a catalog through the given HttpClient, saves a widget
 * kind's choice of an entry with its revision raised from 0 to 1, and refuses a choice that no
 * longer matches its entry or targets an excluded kind.
 */
using DaltaVo.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DaltaVo.Tests;

public class PublishedWidgetStylesTests
{
    [Fact]
    public void CatalogEntryIsStoredWithNextRevisionAndStaleOrExcludedChoiceRefused()
    {
        using var folder = new TestFolder();
        const string neon = "0b6f3c8e-3f4a-4c53-9a55-2a1d7f0e9c11", frost = "5c2e8d41-7b9f-4e0a-8f6d-93c1a4b2d7e0";
        var catalog = new JObject
        {
            ["items"] = new JArray(new JObject { ["id"] = neon, ["name"] = "Неон", ["target"] = "top", ["look"] = new JObject { ["theme"] = "neon" }, ["excludedKinds"] = new JArray("custom_top") }),
            ["collection"] = new JArray(new JObject { ["id"] = frost, ["name"] = "Иней", ["target"] = "all", ["look"] = new JObject { ["theme"] = "frost" } })
        };
        var styles = new PublishedWidgetStyles(folder.Path, new HttpClient(new StandInStyleCatalog(catalog)));
        JObject Choice(string kind, string id, string name, string theme) =>
            new() { ["kind"] = kind, ["revision"] = 0, ["id"] = id, ["name"] = name, ["look"] = new JObject { ["theme"] = theme } };

        // The count of 2 shows entries come from both the "items" and "collection" arrays.
        Assert.Equal(2, styles.Catalog().Count);
        var stored = styles.Choose(Choice("top_1", neon, "Неон", "neon"));
        Assert.Equal((1L, neon), ((long)stored["revision"]!, (string?)stored["id"]));
        Assert.Equal("frost", (string?)styles.Choose(Choice("goal", frost, "Иней", "frost"))["look"]!["theme"]);
        Assert.Equal(1L, (long)styles.Choices("top_1")["revision"]!);

        // The look's theme "gold" differs from the catalog's "neon", so the choice is refused.
        Assert.Throws<InvalidOperationException>(() => styles.Choose(Choice("top_2", neon, "Неон", "gold")));
        // Refused because "custom_top" is listed in the neon entry's excludedKinds.
        Assert.Throws<InvalidOperationException>(() => styles.Choose(Choice("custom_top", neon, "Неон", "neon")));
        // Revision 0 shows the refused choice left nothing stored.
        Assert.Equal(0L, (long)styles.Choices("custom_top")["revision"]!);
    }
}
