using ValmeRio.Shared;

namespace Program.Tests.ValmeRio;

public class CatalogueTests
{
    [Fact]
    public void IconsAreFoundByNameAndSearchedByEveryTerm()
    {
        Assert.Equal(211, RadarIconCatalog.All.Count);
        Assert.Equal("Default", RadarIconCatalog.All[0].Name);
        Assert.Same(RadarIconCatalog.All[0], RadarIconCatalog.Find("no such icon"));
        Assert.Equal("Chaos Orb", RadarIconCatalog.Find("CHAOS ORB").Name);

        var rings = RadarIconCatalog.Search("ring").Select(icon => icon.Name).ToArray();
        Assert.Contains("Ring", rings);
        Assert.Contains("Orb of Scouring", rings);
        Assert.Contains("Divine Orb", RadarIconCatalog.Search(" orb  divine").Select(icon => icon.Name));
        Assert.DoesNotContain("Orb", RadarIconCatalog.Search("orb divine").Select(icon => icon.Name));
        Assert.Equal(RadarIconCatalog.All, RadarIconCatalog.Search(""));
        Assert.Equal(["restore", "built", "in", "original"], RadarIconCatalog.All[0].SearchTags);
    }

    [Fact]
    public void ExchangeCurrenciesAreLookedUpByIdIgnoringCase()
    {
        Assert.Equal(661, ExchangeCurrencyCatalog.All.Count);
        Assert.Equal(661, ExchangeCurrencyCatalog.All.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.Equal(ExchangeCurrencyCatalog.All.Select(item => item.Id), ExchangeCurrencyCatalog.DefaultIds);
        Assert.True(ExchangeCurrencyCatalog.ContainsId("currencyrerollrare"));
        Assert.False(ExchangeCurrencyCatalog.ContainsId(" CurrencyRerollRare"));
        Assert.False(ExchangeCurrencyCatalog.ContainsId(null));
        Assert.Equal("CurrencyRerollRare", ExchangeCurrencyCatalog.Find("CURRENCYREROLLRARE")?.Id);
        Assert.Null(ExchangeCurrencyCatalog.Find(ExchangeCurrencyCatalog.Find("CurrencyRerollRare")!.Name));
    }

    [Fact]
    public void BeastFamiliesComeFromTheRuntimePath()
    {
        Assert.Equal(9, CompanionHunterBeastCatalog.Types.Count);
        Assert.Equal(478, CompanionHunterBeastCatalog.BeastPathCount);
        Assert.Equal("Metadata/Monsters/Wolves/Wolf1", CompanionHunterBeastCatalog.NormalizePath(" Metadata/Monsters/Wolves/Wolf1@73 "));
        Assert.Equal("Wolf1@7a", CompanionHunterBeastCatalog.NormalizePath("Wolf1@7a"));
        Assert.Equal("A@1", CompanionHunterBeastCatalog.NormalizePath("A@1@2"));
        Assert.Equal(["mammal", "rodent"], CompanionHunterBeastCatalog.TypeIds("metadata/monsters/leagueritual/demonfaction/demonrat@5"));
        Assert.Empty(CompanionHunterBeastCatalog.TypeIds(null));

        var monkey = "Metadata/Monsters/Monkeys/MonkeyJungle";
        Assert.True(CompanionHunterBeastCatalog.IsSelectedBeast(monkey, ["primate"]));
        Assert.False(CompanionHunterBeastCatalog.IsSelectedBeast(monkey, ["rodent", "", "Mammal"]));
        Assert.False(CompanionHunterBeastCatalog.IsSelectedBeast(monkey, []));
        Assert.True(CompanionHunterBeastCatalog.IsSelectedBeast(monkey, null));
        Assert.False(CompanionHunterBeastCatalog.IsSelectedBeast("Metadata/Monsters/Unknown", null));
        Assert.True(CompanionHunterBeastCatalog.TryGetTypes(monkey, out var types));
        Assert.Equal(CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Primate, types);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("Metadata/Items/Currency/CurrencyRerollRare")]
    public void NoItemIsListedAsAlwaysAccountBound(string? path)
        => Assert.False(AccountBoundItemCatalog.IsAlwaysBound(path));
}
