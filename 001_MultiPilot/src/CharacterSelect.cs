using TorraLix.Memory.Reading;

/// <summary>
/// One structured character list on the character-select screen; List numbers the lists from 0 in
/// the order they were found.
/// </summary>
internal sealed record CharacterSelectListDto(int List, IReadOnlyList<CharacterSelectCardDto> Cards);

/// <summary>
/// One row of a character list: its position in the list, the name text and the hex address of the
/// object that holds the name.
/// </summary>
internal sealed record CharacterSelectCardDto(int Index, string Name, string Owner);

internal static class CharacterSelectListExtractor
{
    /// <summary>
    /// Texts held at the same field offset by objects of the same class (vtable) form one list of
    /// rows; a list counts only when one row's text is exactly the target name. Rows keep the order
    /// in which the scan found them, one row per owner.
    /// </summary>
    public static IReadOnlyList<CharacterSelectListDto> Extract(IReadOnlyList<InteractionPromptRelatedText> texts, string target)
    {
        var lists = new List<CharacterSelectListDto>();
        foreach (var group in texts.GroupBy(text => (text.VtableRva, text.TextFieldOffset)))
        {
            var rows = group.DistinctBy(text => text.Owner, StringComparer.OrdinalIgnoreCase).ToArray();
            if (!rows.Any(text => string.Equals(text.Text, target, StringComparison.Ordinal)))
                continue;
            lists.Add(new CharacterSelectListDto(lists.Count,
                rows.Select((text, index) => new CharacterSelectCardDto(index, text.Text, text.Owner)).ToArray()));
        }
        return lists;
    }
}

/// <summary>
/// The memory blocks watched for a character-select state change: roots maps each block address to
/// its label, noise holds the offsets that changed while the watch was learning, and baseline the
/// blocks it compares against. AddStructPointers hands over the reader before the first snapshot.
/// </summary>
internal sealed class CharacterSelectStateWatch
{
    public const int BlockSize = 0x400;

    public ProcessMemoryReader? reader;
    public Dictionary<long, string> roots = new();
    public Dictionary<long, HashSet<int>> noise = new();
    public Dictionary<long, byte[]> baseline = new();

    /// <summary>
    /// Reads BlockSize bytes at every root. A partial read keeps its readable prefix; a root with
    /// fewer than 8 readable bytes is left out of the snapshot.
    /// </summary>
    public Dictionary<long, byte[]> SnapshotRoots()
    {
        var blocks = new Dictionary<long, byte[]>();
        foreach (var root in roots.Keys)
            if (reader is not null && reader.TryReadBytesPartial((nint)root, BlockSize, out var bytes, out _) && bytes.Length >= 8)
                blocks[root] = bytes;
        return blocks;
    }
}
