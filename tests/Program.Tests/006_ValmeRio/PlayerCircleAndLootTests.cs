using System.Text.Json;
using TorraLix.Runtime;
using ValmeRio.Radar;
using ValmeRio.Shared;

namespace Program.Tests.ValmeRio;

public class PlayerCircleAndLootTests
{
    private static RadarPlayerCircleSettings Circles(double presenceRadius, double xpRadius, string ranges, int mainPlayer, int mask)
        => RadarPlayerCircleSettings.Parse(true, presenceRadius, "", 85, 20, 150, true, "", true, xpRadius, "", "", 85, 0, 8,
            true, ranges, "", 80, 1.5, 5, mainPlayer, mask);

    [Fact]
    public void CircleSettingsTakePercentsAndClampEveryValue()
    {
        var settings = Circles(1, 999, "10,abc,400", 9, 0xFF);

        Assert.Equal((5.0, 300.0, 0.85, 1.0, 12.0, 0.5), (settings.PresenceRadius, settings.XpRadius, settings.PresenceOpacity,
            settings.PresenceBackgroundOpacity, settings.PresenceBorderSize, settings.XpBorderSize));
        Assert.Equal("#69E8A7", settings.PresenceColor);
        Assert.Equal([20, 0, 300, 0, 0, 0], settings.CombatRangeRadii);
        Assert.Equal((6, 63), (settings.MainPlayer, settings.ActivePlayerMask));
        Assert.Equal("150,42.5,0,0,0,0", RadarPlayerCircleDefaults.FormatCombatRanges([150, 42.5]));
        Assert.Equal([0, 0, 0, 0, 0, 0], RadarPlayerCircleDefaults.ParseCombatRanges(" "));
        Assert.Equal(0.85, RadarPlayerCircleSettings.Default.PresenceOpacity);
    }

    [Fact]
    public void CombatRangeRadiusIsPerPlayerNumber()
    {
        var settings = Circles(50, 100, "30,45", 1, 3);

        Assert.Equal(45, settings.CombatRangeRadius(2));
        Assert.Equal(0, settings.CombatRangeRadius(3));
        Assert.Equal(0, settings.CombatRangeRadius(0));
        Assert.Equal(0, (settings with { CombatRangeRadii = [30] }).CombatRangeRadius(2));
    }

    [Fact]
    public void OutsideWarningsUseAStrictDistanceFromTheMainPlayer()
    {
        var settings = Circles(50, 60, "", 2, 63);
        var players = new Dictionary<int, (double X, double Y)> { [2] = (10, 10), [3] = (40, 50), [4] = (41, 50) };

        Assert.False(settings.IsOutsideRadius(3, players));
        Assert.True(settings.IsOutsideRadius(4, players));
        Assert.False(settings.IsOutsideRadius(2, players));
        Assert.False(settings.IsOutsideRadius(5, players));
        Assert.False(settings.HasOutsideXpPlayer(players));
        Assert.True(settings.HasOutsideXpPlayer(new Dictionary<int, (double X, double Y)> { [2] = (0, 0), [1] = (0, 61) }));
        Assert.False((settings with { MainPlayer = 1 }).IsOutsideRadius(4, players));
    }

    private static readonly LootStyleResolver Styles = LootStyleResolver.Parse(JsonDocument.Parse("""
        {
          "lootCategoryStyles": { "Currency": { "color": "#111111", "opacity": 40 }, "armour": 5 },
          "lootCurrencyStyles": { "currencyrerollrare": { "icon": "chaos orb", "color": "#333333" } },
          "lootItemStyles": {
            "metadata/items/currency/CurrencyRerollRare": { "icon": "Star" },
            "unique-base:elan-vital": { "color": "#222222" },
            "unique:Belt1": { "icon": "Crown" },
            "Belt1": { "icon": "Key", "opacity": "x", "color": 7 }
          }
        }
        """).RootElement);

    [Fact]
    public void LootStylesLayerCategoryThenCurrencyThenOneItemPatch()
    {
        Assert.Equal(CurrencyRadarStyle.Default, LootStyleResolver.Default.Resolve(Loot("Metadata/Items/Currency/CurrencyRerollRare", "CurrencyRerollRare", "currency")));
        Assert.Equal(new CurrencyRadarStyle("Star", "#333333", 0.4),
            Styles.Resolve(Loot("Metadata/Items/Currency/CurrencyRerollRare", "Other", "currency")));
        // A category other than currency skips the currency layer.
        Assert.Equal(CurrencyRadarStyle.Default, Styles.Resolve(Loot("Metadata/Items/Misc/currencyrerollrare", "X", "misc")));
    }

    [Fact]
    public void UniquesMatchTheirBaseNameThenTheirBaseIdThenTheItemKeys()
    {
        var belt = "Metadata/Items/Belts/Belt1";

        Assert.Equal("#222222", Styles.Resolve(Loot(belt, "Belt1", "belt", MonsterRarity.Unique, "Élan Vital (Unique)")).Color);
        Assert.Equal("Crown", Styles.Resolve(Loot(belt, "Belt1", "belt", MonsterRarity.Unique, "Other Name")).Icon);
        // Ill-typed fields change nothing, and a non-object value is not a patch.
        Assert.Equal(CurrencyRadarStyle.Default with { Icon = "Key" }, Styles.Resolve(Loot(belt, "Belt1", "armour")));
        Assert.Equal("unique-base:elan-vital", LootStyleResolver.UniqueBaseStyleId("  Élan Vital (Unique)"));
        Assert.Equal("unique-base:belly-of-the-beast", LootStyleResolver.UniqueBaseStyleId("Belly of the Beast"));
        Assert.Equal("", LootStyleResolver.UniqueBaseStyleId(" "));
    }

    [Fact]
    public void CurrencyMarkersAreClassifiedByCatalogueId()
    {
        Assert.Equal(CurrencyMarkerKind.Divine, CurrencyMarkerRules.Classify("Metadata/Items/Currency/CurrencyModValues"));
        Assert.Equal(CurrencyMarkerKind.Chaos, CurrencyMarkerRules.Classify("Metadata/Items/Currency/CurrencyRerollRare3"));
        Assert.Equal(CurrencyMarkerKind.Chaos, CurrencyMarkerRules.Classify("x", "metadata\\items\\currencyrerollrare\\"));
        Assert.Equal(CurrencyMarkerKind.Generic, CurrencyMarkerRules.Classify(ExchangeCurrencyCatalog.All.First(item => !item.Id.StartsWith("CurrencyRerollRare") && item.Id != "CurrencyModValues").Id));
        Assert.Equal(CurrencyMarkerKind.None, CurrencyMarkerRules.Classify("Chaos Orb", ""));
        Assert.True(CurrencyMarkerRules.IsGold("Metadata/Items/Currency/GoldCoin"));
        Assert.True(CurrencyMarkerRules.IsGold("Metadata/Items/Other", "", "gold"));
        Assert.False(CurrencyMarkerRules.IsGold("Gold Ring", "Metadata/Items/Rings/Ring1"));
        Assert.Equal("c", CurrencyMarkerRules.ItemId("a\\b\\c/"));
    }

    private static LootMarkerMetadata Loot(string path, string baseId, string category, MonsterRarity rarity = MonsterRarity.Normal, string baseName = "")
        => new(path, baseId, category, rarity, baseName);
}
