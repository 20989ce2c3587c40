namespace Program.Tests.MultiPilot;

public class CharacterSelectTests
{
    private static InteractionPromptRelatedText Text(string owner, int offset, string text, long vtable)
        => new(owner, offset, text, "0x0", "0x0", vtable);

    [Fact]
    public void ExtractorKeepsTheRowListsThatHoldTheTargetName()
    {
        InteractionPromptRelatedText[] texts =
        [
            Text("0xA000", 0x10, "Bren", 0x100), Text("0xA000", 0x30, "92", 0x100),
            Text("0xB000", 0x10, "Ayla", 0x100), Text("0xB000", 0x30, "95", 0x100),
            Text("0xb000", 0x10, "Ayla", 0x100), Text("0xC000", 0x10, "Ayla", 0x200),
            Text("0xD000", 0x10, "ayla", 0x300),
        ];

        var lists = CharacterSelectListExtractor.Extract(texts, "Ayla");

        // Levels share the rows but not the name field; the name match is exact, and one owner
        // gives one row.
        Assert.Equal(2, lists.Count);
        Assert.Equal([new CharacterSelectCardDto(0, "Bren", "0xA000"), new CharacterSelectCardDto(1, "Ayla", "0xB000")], lists[0].Cards);
        Assert.Equal((1, "0xC000"), (lists[1].List, lists[1].Cards.Single().Owner));
    }
}
