using System.Buffers.Binary;
using System.Text;
using TorraLix.Offsets.Reading;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;

namespace TorraLix.Offsets.Example;

/// <summary>
/// The memory image of a game holding eight inventories, two of them filled (the 12x5 backpack and
/// a 12x12 stash tab), laid out with the offsets and anchor signatures this build compiles with.
/// Records are (address, bytes); the stand-in game copies module records into its image section
/// and maps the heap record at its own address. The heap grows as callers allocate more, so
/// images of areas and their entities are built on top of this one.
/// </summary>
public sealed class DemoImage
{
    /// <summary>Where the stand-in game's module starts.</summary>
    public const long ModuleBase = 0x1000_0000;
    public const long HeapBase = 0x100_0000_0000;

    private const long CodeRva = 0x20000;
    private const long GlobalsRva = 0x30000;

    private byte[] _heap = new byte[0x10000];
    private readonly List<(long Address, byte[] Bytes)> _module = [];
    private readonly List<long> _entities = [];
    private readonly List<long> _playerData = [];
    private readonly long _moduleBase;
    private readonly long _serverData;
    private int _used;

    public DemoImage(long moduleBase = ModuleBase)
    {
        _moduleBase = moduleBase;
        IngameState = Alloc(0x200);
        AreaInstance = Alloc(0x1000);
        var areaInstance = AreaInstance;
        var serverData = _serverData = Alloc(0x200);
        PlayerData = Alloc(0x400);
        _playerData.Add(PlayerData);
        WriteInt64(IngameState + O.InGameStateAreaInstanceOffset, areaInstance);
        WriteInt64(areaInstance + O.AreaInstancePlayerInfoOffset, serverData);
        WriteVector(serverData + O.ServerDataPlayerServerDataVectorOffset, Store([PlayerData]), 1, 8);

        (int Id, int Width, int Height, (string Path, int X, int Y, int W, int H, int Stack, int Rarity)[] Items)[] inventories =
        [
            (1, 12, 5, [("Metadata/Items/Currency/CurrencyAddModToRare", 0, 0, 1, 1, 12, 0), ("Metadata/Items/Rings/Ring1", 3, 1, 1, 1, 1, 1)]),
            (2, 2, 2, []), (3, 2, 3, []), (4, 2, 4, []), (5, 1, 1, []), (6, 1, 1, []), (7, 2, 1, []),
            (40, 12, 12, [("Metadata/Items/Currency/CurrencyModValues", 0, 0, 1, 1, 2, 0), ("Metadata/Items/Armours/BodyArmours/BodyStr1", 8, 0, 2, 3, 1, 2)]),
        ];
        var table = Alloc(inventories.Length * O.InventoryArrayStructSize);
        for (var i = 0; i < inventories.Length; i++)
        {
            var entry = table + i * O.InventoryArrayStructSize;
            WriteInt32(entry, inventories[i].Id);
            WriteInt64(entry + O.InventoryArrayInventoryPtr0Offset, Inventory(inventories[i].Width, inventories[i].Height, inventories[i].Items, moduleBase));
        }

        WriteVector(PlayerData + O.PlayerDataInventoriesVectorOffset, table, inventories.Length, O.InventoryArrayStructSize);

        var gameState = Alloc(0x100);
        WriteInt64(gameState + SiftInventoryOffsets.InGameStateOffsetFromGameState, IngameState);
        var anchors = OffsetCatalog.Active.Anchors;
        for (var i = 0; i < anchors.Count; i++)
        {
            var global = moduleBase + GlobalsRva + i * 8;
            var code = moduleBase + CodeRva + i * 0x100;
            _module.Add((global, BitConverter.GetBytes(anchors[i].Name == "GameState" ? gameState : IngameState)));
            _module.Add((code, Code(anchors[i], code, global)));
        }
    }

    public long IngameState { get; }

    public long AreaInstance { get; }

    public long PlayerData { get; }

    /// <summary>Every local player's PlayerData, in the order of the server data's player vector.</summary>
    public IReadOnlyList<long> AllPlayerData => _playerData;

    /// <summary>Item entities in the order the inventories list them.</summary>
    public IReadOnlyList<long> Entities => _entities;

    public IEnumerable<(long Address, byte[] Bytes)> Records => _module.Append((HeapBase, _heap));

    public void WriteInt64(long address, long value) => BinaryPrimitives.WriteInt64LittleEndian(_heap.AsSpan((int)(address - HeapBase)), value);

    public void WriteInt32(long address, int value) => BinaryPrimitives.WriteInt32LittleEndian(_heap.AsSpan((int)(address - HeapBase)), value);

    public void WriteBytes(long address, byte[] bytes) => bytes.CopyTo(_heap, address - HeapBase);

    public long ReadInt64(long address) => BinaryPrimitives.ReadInt64LittleEndian(_heap.AsSpan((int)(address - HeapBase)));

    /// <summary>Bytes at a module address (inside the stand-in's image section), such as a global slot.</summary>
    public void WriteModule(long address, byte[] bytes) => _module.Add((address, bytes));

    /// <summary>
    /// A further local player's PlayerData holding one inventory, a 12x5 backpack with the given
    /// items; the server data's player vector then lists every PlayerData in the order made.
    /// </summary>
    public long AddPlayerData(params (string Path, int X, int Y, int W, int H, int Stack, int Rarity)[] backpack)
    {
        var playerData = Alloc(0x400);
        var table = Alloc(O.InventoryArrayStructSize);
        WriteInt32(table, 1);
        WriteInt64(table + O.InventoryArrayInventoryPtr0Offset, Inventory(12, 5, backpack, _moduleBase));
        WriteVector(playerData + O.PlayerDataInventoriesVectorOffset, table, 1, O.InventoryArrayStructSize);
        _playerData.Add(playerData);
        WriteVector(_serverData + O.ServerDataPlayerServerDataVectorOffset, Store(_playerData.ToArray()), _playerData.Count, 8);
        return playerData;
    }

    /// <summary>The image file of the records (by default this image's), each read-write.</summary>
    public void WriteFile(string path, IEnumerable<(long Address, byte[] Bytes)>? records = null)
        => WriteRecords(path, (records ?? Records).Select(record => (record.Address, record.Bytes, 4u)));

    /// <summary>The stand-in game's image file. Each record: u64 address, u64 length, u32 protection (a Win32 PAGE_* value), then its bytes.</summary>
    public static void WriteRecords(string path, IEnumerable<(long Address, byte[] Bytes, uint Protection)> records)
    {
        using var writer = new BinaryWriter(File.Create(path));
        foreach (var (address, bytes, protection) in records)
        {
            writer.Write(address);
            writer.Write((long)bytes.Length);
            writer.Write(protection);
            writer.Write(bytes);
        }
    }

    /// <summary>
    /// The signature with its wildcards zeroed, and the 7-byte RIP-relative load at its pattern
    /// offset aimed at the global.
    /// </summary>
    private static byte[] Code(AnchorSignature anchor, long code, long global)
    {
        var bytes = anchor.ToPattern().Bytes.Select(static b => b ?? 0).ToArray();
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(anchor.PatternOffset + 3), (int)(global - (code + anchor.PatternOffset + 7)));
        return bytes;
    }

    /// <summary>A stash-like grid gets one item slot per cell, each cell of an item naming its entry.</summary>
    private long Inventory(int width, int height, (string Path, int X, int Y, int W, int H, int Stack, int Rarity)[] items, long moduleBase)
    {
        var inventory = Alloc(512);
        WriteInt32(inventory + O.InventoryTotalBoxesOffset, width);
        WriteInt32(inventory + O.InventoryTotalBoxesYOffset, height);
        WriteInt32(inventory + O.InventoryServerRequestCounterOffset, 7);
        if (items.Length == 0)
        {
            return inventory;
        }

        var slots = Alloc(width * height * 8);
        foreach (var item in items)
        {
            var entry = Item(item.Path, item.X, item.Y, item.W, item.H, item.Stack, item.Rarity, moduleBase);
            for (var y = item.Y; y < item.Y + item.H; y++)
            {
                for (var x = item.X; x < item.X + item.W; x++)
                {
                    WriteInt64(slots + (y * width + x) * 8, entry);
                }
            }
        }

        WriteVector(inventory + O.InventoryItemListVectorOffset, slots, width * height, 8);
        return inventory;
    }

    private long Item(string path, int x, int y, int w, int h, int stack, int rarity, long moduleBase)
    {
        var stackComponent = Alloc(0x100);
        var modsComponent = Alloc(0x100);
        WriteInt64(stackComponent, moduleBase + O.StackComponentVtableRva);
        WriteInt32(stackComponent + O.StackComponentSizeOffset, stack);
        WriteInt64(modsComponent, moduleBase + O.ModsComponentVtableRva);
        WriteInt32(modsComponent + O.ModsComponentRarityOffset, rarity);
        var entity = Entity(path, 0, (O.StackComponentTypeName, stackComponent), (O.ModsComponentTypeName, modsComponent));
        _entities.Add(entity);

        var entry = Alloc(24);
        WriteInt64(entry, entity);
        WriteInt32(entry + 8, x);
        WriteInt32(entry + 12, y);
        WriteInt32(entry + 16, x + w);
        WriteInt32(entry + 20, y + h);
        return entry;
    }

    /// <summary>
    /// An entity with its id, its details (metadata path, and the by-name lookup of its
    /// components: name pointer and index per entry) and its component-pointer array.
    /// </summary>
    public long Entity(string path, uint id, params (string Name, long Component)[] components)
    {
        var entity = Alloc(0x100);
        var details = Alloc(0x40);
        WriteInt64(entity + O.EntityDetailsPtrOffset, details);
        WriteInt32(entity + AreaEntityOffsets.EntityIdOffset, (int)id);
        WriteWString(details + O.EntityDetailsPathOffset, path);
        WriteVector(entity + O.EntityComponentListOffset, Store(components.Select(c => c.Component).ToArray()), components.Length, 8);
        var lookup = Alloc(components.Length * AreaEntityOffsets.ComponentLookupEntrySize);
        for (var i = 0; i < components.Length; i++)
        {
            var entry = lookup + i * AreaEntityOffsets.ComponentLookupEntrySize;
            WriteInt64(entry, Store(Encoding.ASCII.GetBytes(components[i].Name + "\0")));
            WriteInt32(entry + AreaEntityOffsets.ComponentLookupIndexOffset, i);
        }

        WriteVector(details + AreaEntityOffsets.EntityDetailsComponentLookupOffset, lookup, components.Length, AreaEntityOffsets.ComponentLookupEntrySize);
        return entity;
    }

    /// <summary>A std::wstring whose text lies behind a data pointer: length and capacity at +0x10 and +0x18.</summary>
    public void WriteWString(long at, string text)
    {
        WriteInt64(at, Store(Encoding.Unicode.GetBytes(text)));
        WriteInt64(at + 0x10, text.Length);
        WriteInt64(at + 0x18, text.Length);
    }

    public void WriteVector(long at, long first, int count, int elementSize)
    {
        WriteInt64(at, first);
        WriteInt64(at + 8, first + count * elementSize);
        WriteInt64(at + 16, first + count * elementSize);
    }

    public long Store(long[] values)
    {
        var at = Alloc(values.Length * 8);
        for (var i = 0; i < values.Length; i++)
        {
            WriteInt64(at + i * 8, values[i]);
        }

        return at;
    }

    public long Store(byte[] bytes)
    {
        var at = Alloc(bytes.Length);
        bytes.CopyTo(_heap, at - HeapBase);
        return at;
    }

    public long Alloc(int size)
    {
        var at = HeapBase + _used;
        _used += (size + 15) & ~15;
        if (_used > _heap.Length)
        {
            Array.Resize(ref _heap, Math.Max(_used, _heap.Length * 2));
        }

        return at;
    }
}
