using System.Text.Json;
using Microsoft.Data.Sqlite;
using TorraLix.Core.Sorting;
using TorraLix.Offsets.Example;
using TorraLix.Runtime;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;

namespace Program.Tests.Runtime;

/// <summary>
/// The stash export against the stand-in game running the 005 example's image, whose one stash tab
/// (inventory 40, 12x12) holds a Divine Orb and a body armour.
/// </summary>
public class StashExportTests
{
    internal static string NewFolder() => Path.Combine(Path.GetTempPath(), "torralix-" + Path.GetRandomFileName());

    [Fact]
    public void ExportWritesTheStashAsJsonSqliteAndAnHtmlViewer()
    {
        var image = new DemoImage();
        // The armour's stack component gets a foreign vtable, so its stack size is not read.
        var armour = image.Entities[3];
        image.WriteInt64(image.ReadInt64(image.ReadInt64(armour + O.EntityComponentListOffset)), 0);
        using var game = new StandInGame(image.Records.AsImageRecords());
        var folder = NewFolder();

        var result = StashExport.Export(game.Process, folder);

        Assert.True(result.Success, result.Error);
        Assert.Equal([".json", ".sqlite", ".html"], new[] { result.JsonPath, result.DbPath, result.HtmlPath }.Select(Path.GetExtension));

        using var json = JsonDocument.Parse(File.ReadAllText(result.JsonPath));
        var tab = json.RootElement.GetProperty("Tabs").EnumerateArray().Single();
        Assert.Equal(("Maps #40", 40, 2.0), (tab.GetProperty("Name").GetString(), tab.GetProperty("InventoryId").GetInt32(),
            json.RootElement.GetProperty("Valuation").GetProperty("TotalDivine").GetDouble()));
        Assert.Equal(
            ["Divine Orb Currency 0,0 1x1 2 Normal 300", " Misc 8,0 2x3  Rare 0"],
            tab.GetProperty("Items").EnumerateArray().Select(i => $"{i.GetProperty("Name")} {i.GetProperty("Category")} {i.GetProperty("CellX")},{i.GetProperty("CellY")}"
                + $" {i.GetProperty("Width")}x{i.GetProperty("Height")} {i.GetProperty("StackSize")} {i.GetProperty("Rarity")} {i.GetProperty("ValueExalted")}"));

        using (var db = new SqliteConnection("Data Source=" + result.DbPath))
        {
            db.Open();
            string Rows(string sql)
            {
                using var command = db.CreateCommand();
                command.CommandText = sql;
                using var reader = command.ExecuteReader();
                var rows = new List<string>();
                while (reader.Read())
                {
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "NULL" : reader.GetValue(i))));
                }

                return string.Join("; ", rows);
            }

            Assert.Equal("1|2|300|2|Standard", Rows("SELECT tab_count, item_count, total_exalted, total_divine, league FROM stash"));
            Assert.Equal("0|Maps #40|40|12|12", Rows("SELECT * FROM tab"));
            Assert.Equal("0|Divine Orb|Currency|2|Normal|300; 0||Misc|NULL|Rare|0", Rows("SELECT tab_ord, name, category, stack_size, rarity, value_exalted FROM item"));
        }

        var html = File.ReadAllText(result.HtmlPath);
        Assert.Contains("const DATA=[{\"Name\":\"Maps #40\",\"InventoryId\":40,\"Items\":[{\"Name\":\"Divine Orb\"", html);
        Assert.Contains("const TOP=[{\"Name\":\"Divine Orb\",\"Tab\":\"Maps #40\"", html);
        Assert.Contains("<div id=\"top\" class=\"top\"></div>\n<div id=\"tabsval\" class=\"tabsval\"></div>", html.ReplaceLineEndings("\n"));
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ExportWritesNothingWithoutALoadedTabOrWithoutItsAnchor()
    {
        var image = new DemoImage();
        // The stash tab's inventory id becomes one that no stash tab has.
        var table = image.ReadInt64(image.PlayerData + O.PlayerDataInventoriesVectorOffset);
        image.WriteInt32(table + 7 * O.InventoryArrayStructSize, 8);
        using var game = new StandInGame(image.Records.AsImageRecords());
        var folder = NewFolder();

        var noTabs = StashExport.Export(game.Process, folder);
        game.Apply(image.Records.Where(record => record.Address < DemoImage.HeapBase).Select(record => new ImageRecord(record.Address, new byte[record.Bytes.Length])));
        var noAnchor = StashExport.Export(game.Process, folder);

        Assert.Equal((false, 0), (noTabs.Success, noTabs.Snapshot!.TabCount));
        Assert.StartsWith("No loaded stash tabs found", noTabs.Error);
        Assert.Equal((false, "inventory anchor unresolved — the game paths may have changed", null), (noAnchor.Success, noAnchor.Error, noAnchor.Snapshot));
        Assert.Empty(StashExport.Capture(game.Process).Tabs);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void ValuateTotalsRanksAtMostFifteenAndRollsUpEveryTab()
    {
        static ExportedItem Item(string name, double value) => new(name, "Misc", "", 0, 0, 1, 1, null, "Normal", "", value);
        ExportedTab[] tabs =
        [
            new("A", 1, 12, 12, [Item("a0", 0), .. Enumerable.Range(1, 16).Select(i => Item($"a{i}", 10))]),
            new("Empty", 2, 12, 12, []),
            new("B", 3, 12, 12, [Item("b", 140)]),
        ];

        var valuation = StashExport.Valuate(tabs, "League", 150);

        Assert.Equal(("League", 300.0, 2.0, 17), (valuation.League, valuation.TotalExalted, valuation.TotalDivine, valuation.PricedItemCount));
        Assert.Equal(["b", .. Enumerable.Range(1, 14).Select(i => $"a{i}")], valuation.TopItems.Select(i => i.Name));
        Assert.Equal([new TabValue("A", 160, 17, 16), new TabValue("B", 140, 1, 1), new TabValue("Empty", 0, 0, 0)], valuation.TabValues);
        Assert.Equal(0, StashExport.Valuate(tabs, "League", 0).TotalDivine);
    }

    [Theory]
    [InlineData("Metadata/Items/Currency/CurrencyEssenceGreed", ItemCategory.Essence)]
    [InlineData("Metadata/Items/Currency/DistilledEmotion3", ItemCategory.DistilledEmotion)]
    [InlineData("Metadata/Items/Currency/CurrencyRerollRare", ItemCategory.Currency)]
    [InlineData("Metadata/Items/Gems/SupportGemFork", ItemCategory.SupportGem)]
    [InlineData("Metadata/Items/Gems/SkillGemFireball", ItemCategory.SkillGem)]
    [InlineData("Metadata/Items/Amulets/Amulet3", ItemCategory.Amulet)]
    [InlineData("Metadata/Items/Armours/Helmets/HelmetStrInt6", ItemCategory.Misc)]
    [InlineData(null, ItemCategory.Misc)]
    public void CategoryIsTheFirstMatchingPathRule(string? path, ItemCategory category)
        => Assert.Equal(category, ItemCategoryClassifier.Classify(path!));
}
