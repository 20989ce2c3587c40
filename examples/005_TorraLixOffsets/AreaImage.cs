using System.Text;
using TorraLix.Offsets.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;

namespace TorraLix.Offsets.Example;

/// <summary>
/// An area for the stand-in game, built on the example's image (anchors, GameState → IngameState →
/// AreaInstance, the inventory chain), with the offsets the library compiles with:
/// - the area's live, high-id and sleeping entity maps (std::map headers at EntityListOffset and
///   the deltas after it; each map's nodes form one chain in id order), and its local-player vector;
/// - entities (id, metadata path) with named components, each a zeroed block of ComponentSize bytes
///   that the helpers below and the callers fill (Positioned grid, Render world, Life vitals, ...);
/// - backpack grids in the UI tree, laid out as the probe's backpack UI reader walks it.
/// Add entities, then start the game on <see cref="Records"/>; the maps are written there.
/// </summary>
public sealed class AreaImage
{
    public const int ComponentSize = 0x200;

    /// <summary>PlayerData's owner field: the player entity the probe joins that player's backpack to.</summary>
    public const int PlayerDataOwnerOffset = 0x300;

    /// <summary>
    /// The item-card allocator: a 32 MiB slot of private memory beside the heap whose page record
    /// (slot + (page + 3) * 0x60) gives the cell stride (+0x28) and the page base (+0x30); cards are
    /// 1792-byte cells of one 64 KiB page, each with its sub-object 800 bytes in.
    /// </summary>
    public const long CardSlotBase = DemoImage.HeapBase + 0x4000_0000, CardVtableRva = 0x60000;
    public const int CardPageIndex = 1, CardStride = 1792, CardSubobjectOffset = 800;

    private readonly List<(long Address, byte[] Bytes)> _regions = [];
    private int _cards;

    // The UI tree: IngameState + 784 → gui, gui + 1672 → scene, scene + 144 = gui. Every node: +0 a vtable inside the
    // module, +8 itself, +16/+24 its children, +136 its size, +184 its parent, bit 0x800 at +360. A grid: +792 PlayerData,
    // +848 the selected card, +856/+860 the cursor cell mirrored at +864/+868, +992 the focus byte, +1784 the inventory.
    // A card: +1248 the item entity, +1256 PlayerData, +1576 the highlight byte, +1856 the inventory.
    private const int IngameStateGuiOffset = 784, GuiSceneOffset = 1672, SceneGuiOffset = 144, UiNodeVtableRva = 0x40000;
    private readonly List<long> _uiGrids = [];
    private readonly Dictionary<long, (long Card, int X, int Y, int EndX, int EndY)[]> _uiCards = [];

    /// <summary>A character-select row: its class's vtable (module RVA) at +0, its name's text pointer and its selected byte.</summary>
    public const long CharacterRowVtableRva = 0x50000;
    public const int CharacterRowNameOffset = 0x10, CharacterRowSelectedOffset = 456;

    /// <summary>
    /// The UI tree: the module slot naming its root, the root's in-game UI node (class id 0xEB8), and
    /// per node its class id, its children (begin/end) and, here, a pointer to its text.
    /// </summary>
    public const long UiRootSlotRva = 0x04510090;
    public const int UiRootNodeOffset = 0x648, UiClassIdOffset = 0x88, UiChildrenOffset = 0x48, UiTextOffset = 0x100, InGameUiClassId = 0xEB8;

    // The probe's terrain layout (TerrainPlacementReader): area + 0xA8 points at the area id; area +
    // 0x9E0 holds columns, rows and the tile vector; each 0x20-byte tile points at +8 to its
    // details, whose first field points at the tile file's path.
    public const int AreaIdPointerOffset = 0xA8, TerrainOffset = 0x9E0, TileStride = 0x20, TileDetailsOffset = 0x08;

    // The probe's modifier layout (CompanionMonsterModifierReader): the magic-properties component's
    // vector at +0x168 of 0x40-byte elements, each pointing at +0x28 to a record whose first field
    // points at the modifier id.
    public const int ModifierVectorOffset = 0x168, ModifierElementSize = 0x40, ModifierRecordOffset = 0x28;

    private readonly Dictionary<EntityMap, List<(uint Id, long Entity)>> _maps = new() { [EntityMap.Live] = [], [EntityMap.HighId] = [], [EntityMap.Sleeping] = [] };

    public enum EntityMap { Live, HighId, Sleeping }

    public DemoImage Image { get; } = new();

    public long Area => Image.AreaInstance;

    public AreaEntity Add(uint id, string path, EntityMap map, params string[] components)
    {
        var blocks = components.Select(name => (name, Image.Alloc(ComponentSize))).ToArray();
        var entity = new AreaEntity(Image.Entity(path, id, blocks), blocks.ToDictionary(b => b.name, b => b.Item2));
        _maps[map].Add((id, entity.Address));
        return entity;
    }

    /// <summary>A live character with a position, vitals and a named Player component.</summary>
    public AreaEntity AddPlayer(uint id, string name, float gridX, float gridY)
    {
        var player = Add(id, E.CharacterPathPrefix + "Hero", EntityMap.Live, "Positioned", "Render", "Life", "Player", "Actor", "Targetable");
        Position(player, gridX, gridY);
        Image.WriteWString(player["Player"] + E.PlayerNameOffset, name);
        return player;
    }

    public void Position(AreaEntity entity, float gridX, float gridY, float z = 0)
    {
        Floats(entity["Positioned"] + E.PositionedGridOffset, gridX, gridY);
        Floats(entity["Render"] + E.RenderWorldPositionOffset, gridX * 10, gridY * 10, z);
    }

    public void Floats(long at, params float[] values) => Image.WriteBytes(at, values.SelectMany(BitConverter.GetBytes).ToArray());

    public void SetLocalPlayers(params AreaEntity[] players)
        => Image.WriteVector(Area + E.LocalPlayerVectorOffset, Image.Store(players.Select(p => p.Address).ToArray()), players.Length, 8);

    /// <summary>
    /// A ground item: a wrapper entity at the position whose WorldItem component holds the item
    /// entity (an item path) and the local player it is allocated to (none: anyone).
    /// </summary>
    public (AreaEntity Wrapper, long Item) AddGroundItem(uint id, string itemPath, float gridX, float gridY, AreaEntity? allocatedTo)
    {
        var wrapper = Add(id, "Metadata/MiscellaneousObjects/WorldItem", EntityMap.Live, "Positioned", "Render", "Targetable", E.WorldItemComponentName);
        Position(wrapper, gridX, gridY);
        var item = Image.Entity(itemPath, 0);
        Image.WriteInt64(wrapper[E.WorldItemComponentName] + E.WorldItemInnerItemOffset, item);
        Image.WriteInt64(wrapper[E.WorldItemComponentName] + E.WorldItemAllocatedToOffset, allocatedTo?.Address ?? 0);
        return (wrapper, item);
    }

    /// <summary>
    /// An item card in the next cell of the allocator page: its sub-object starts with a module
    /// vtable, names the owner (a PlayerData, whose +0x300 is its player) at +0x10 and the item it
    /// shows at +0x100. Returns the sub-object.
    /// </summary>
    public long AddItemCard(long item, long owner)
    {
        const long page = CardSlotBase + CardPageIndex * 0x10000L;
        if (_cards == 0)
        {
            var slot = new byte[0x1000];
            BitConverter.GetBytes((long)CardStride).CopyTo(slot, (CardPageIndex + 3) * 0x60 + 0x28);
            BitConverter.GetBytes(page).CopyTo(slot, (CardPageIndex + 3) * 0x60 + 0x30);
            _regions.Add((CardSlotBase, slot));
            _regions.Add((page, new byte[0x10000]));
        }

        var cell = _cards++ * CardStride;
        var bytes = _regions[^1].Bytes;
        BitConverter.GetBytes(DemoImage.ModuleBase + CardVtableRva).CopyTo(bytes, cell + CardSubobjectOffset);
        BitConverter.GetBytes(owner).CopyTo(bytes, cell + CardSubobjectOffset + 0x10);
        BitConverter.GetBytes(item).CopyTo(bytes, cell + CardSubobjectOffset + 0x100);
        return page + cell + CardSubobjectOffset;
    }

    /// <summary>
    /// The rows of a character-select list, one object of one class per name, in order; the
    /// selected row's byte is 1. 4 KiB of heap follow, so a window of 4 KiB either side reads whole.
    /// </summary>
    public long[] AddCharacterRows(string? selected, params string[] names)
    {
        var rows = names.Select(name =>
        {
            var row = Image.Alloc(0x200);
            Image.WriteInt64(row, DemoImage.ModuleBase + CharacterRowVtableRva);
            Image.WriteInt64(row + CharacterRowNameOffset, Text(name));
            Image.WriteBytes(row + CharacterRowSelectedOffset, [(byte)(name == selected ? 1 : 0)]);
            return row;
        }).ToArray();
        Image.Alloc(0x1000);
        return rows;
    }

    /// <summary>A UI node with its children and, when given, a pointer to its text.</summary>
    public long AddUiNode(string? text, params long[] children)
    {
        var node = Image.Alloc(0x140);
        if (children.Length > 0)
            Image.WriteVector(node + UiChildrenOffset, Image.Store(children), children.Length, 8);
        if (text is not null)
            Image.WriteInt64(node + UiTextOffset, Text(text));
        return node;
    }

    /// <summary>Makes the node the in-game UI under the tree's root, which the module's root slot names.</summary>
    public void SetUiRoot(long inGameUi)
    {
        var root = Image.Alloc(UiRootNodeOffset + 8);
        Image.WriteInt64(root + UiRootNodeOffset, inGameUi);
        Image.WriteInt32(inGameUi + UiClassIdOffset, InGameUiClassId);
        Image.WriteModule(DemoImage.ModuleBase + UiRootSlotRva, BitConverter.GetBytes(root));
    }

    /// <summary>The skills of the player's Actor, in order, each with its bar slot and internal id.</summary>
    public long[] AddSkills(AreaEntity player, params (int Slot, string Id)[] skills)
    {
        var objects = skills.Select(skill =>
        {
            var at = Image.Alloc(0x100);
            Image.WriteInt32(at + E.SkillBarSlotOffset, skill.Slot);
            Image.WriteWString(at + E.SkillInternalIdOffset, skill.Id);
            return at;
        }).ToArray();
        Image.WriteVector(player["Actor"] + E.ActorSkillsVectorOffset, Image.Store(objects), objects.Length, 8);
        return objects;
    }

    /// <summary>
    /// A player's bind slots in its PlayerData: a run of (id, 0xFFFF) pairs holding the ids in
    /// order, then zeros; and at each slot's index, its id (u32) in the id table and a pointer to
    /// its inventory name in the name table.
    /// </summary>
    public void AddBindSlots(long playerData, (int Offset, int Pairs) run, int idTableOffset, int nameTableOffset, params (int Index, ushort Id, string Name)[] slots)
    {
        for (var i = 0; i < run.Pairs; i++)
            Image.WriteBytes(playerData + run.Offset + i * 4, [.. BitConverter.GetBytes(i < slots.Length ? slots[i].Id : (ushort)0), 0xFF, 0xFF]);
        foreach (var slot in slots)
        {
            Image.WriteInt32(playerData + idTableOffset + slot.Index * 4, slot.Id);
            Image.WriteInt64(playerData + nameTableOffset + slot.Index * 8, Text(slot.Name));
        }
    }

    /// <summary>NUL-terminated UTF-16 text on the heap.</summary>
    public long Text(string text) => Image.Store(Encoding.Unicode.GetBytes(text + "\0"));

    public IEnumerable<(long Address, byte[] Bytes)> Records
    {
        get
        {
            WriteMap(Area + E.EntityListOffset, _maps[EntityMap.Live]);
            WriteMap(Area + E.EntityListOffset + E.HighIdEntityMapDelta, _maps[EntityMap.HighId]);
            WriteMap(Area + E.EntityListOffset + E.SleepingEntityMapDelta, _maps[EntityMap.Sleeping]);
            return Image.Records.Concat(_regions);
        }
    }

    /// <summary>
    /// The backpack grid of the player whose PlayerData is given, under the UI tree's scene, with one card per item of
    /// that PlayerData's first inventory (the 12x5 backpack). Cards carry the module base as their vtable: the stand-in's
    /// executable is no PE file, so the probe looks for card vtables at RVA 0. (IngameState's 512 bytes end before
    /// +784, so the gui pointer lies in AreaInstance's block, at a field nothing else reads.)
    /// </summary>
    public long AddBackpackGrid(long playerData)
    {
        var gui = Image.ReadInt64(Image.IngameState + IngameStateGuiOffset);
        if (gui == 0)
        {
            gui = Image.Alloc(GuiSceneOffset + 8);
            var root = UiNode(0, 0x180, UiNodeVtableRva);
            Image.WriteInt64(Image.IngameState + IngameStateGuiOffset, gui);
            Image.WriteInt64(gui + GuiSceneOffset, root);
            Image.WriteInt64(root + SceneGuiOffset, gui);
        }

        var scene = Image.ReadInt64(gui + GuiSceneOffset);
        var inventory = Image.ReadInt64(Image.ReadInt64(playerData + O.PlayerDataInventoriesVectorOffset) + O.InventoryArrayInventoryPtr0Offset);
        var grid = UiNode(scene, 0x800, UiNodeVtableRva);
        Image.WriteInt64(grid + 792, playerData);
        Image.WriteInt64(grid + 1784, inventory);
        var slots = Image.ReadInt64(inventory + O.InventoryItemListVectorOffset);
        var cards = Enumerable.Range(0, slots == 0 ? 0 : (int)(Image.ReadInt64(inventory + O.InventoryItemListVectorOffset + 8) - slots) / 8)
            .Select(i => Image.ReadInt64(slots + i * 8)).Where(entry => entry != 0).Distinct().Select(entry =>
            {
                var card = UiNode(grid, 0x760, 0);
                Image.WriteInt64(card + 1248, Image.ReadInt64(entry));
                Image.WriteInt64(card + 1256, playerData);
                Image.WriteInt64(card + 1856, inventory);
                long cell = Image.ReadInt64(entry + 8), end = Image.ReadInt64(entry + 16);
                return (card, (int)cell, (int)(cell >> 32), (int)end, (int)(end >> 32));
            }).ToArray();
        _uiCards[grid] = cards;
        Image.WriteVector(grid + 16, Image.Store(cards.Select(c => c.card).ToArray()), cards.Length, 8);
        _uiGrids.Add(grid);
        Image.WriteVector(scene + 16, Image.Store(_uiGrids.ToArray()), _uiGrids.Count, 8);
        return grid;
    }

    /// <summary>Moves a grid's cursor; while focused, the card whose item covers the cell is selected and highlighted.</summary>
    public void SetBackpackCursor(long grid, int x, int y, bool focused = true)
    {
        var selected = focused ? _uiCards[grid].FirstOrDefault(c => x >= c.X && x < c.EndX && y >= c.Y && y < c.EndY).Card : 0;
        Image.WriteInt64(grid + 848, selected);
        foreach (var cell in (int[])[856, 864])
        {
            Image.WriteInt32(grid + cell, x);
            Image.WriteInt32(grid + cell + 4, y);
        }

        Image.WriteBytes(grid + 992, [(byte)(focused ? 1 : 0)]);
        foreach (var card in _uiCards[grid])
            Image.WriteBytes(card.Card + 1576, [(byte)(card.Card == selected ? 1 : 0)]);
    }

    /// <summary>
    /// Two local players, Alda and Brin, in slot order, each with a 12x5 backpack whose PlayerData
    /// names its player in the owner field: Alda's is the example's backpack, Brin's holds two
    /// Chaos Orbs and a claw. Both backpacks are open in the UI: Alda's cursor is on her ring at
    /// (3,1), focused; Brin's grid is unfocused at (0,0).
    /// </summary>
    public static AreaImage TwoPlayers(out AreaEntity p1, out AreaEntity p2)
    {
        var area = new AreaImage();
        p1 = area.AddPlayer(10, "Alda", 100, 200);
        p2 = area.AddPlayer(11, "Brin", 104, 203);
        area.SetLocalPlayers(p1, p2);
        area.Image.WriteInt64(area.Image.PlayerData + PlayerDataOwnerOffset, p1.Address);
        var brin = area.Image.AddPlayerData(("Metadata/Items/Currency/CurrencyRerollRare", 0, 0, 1, 1, 2, 0), ("Metadata/Items/Weapons/OneHandWeapons/Claws/Claw1", 5, 2, 1, 3, 1, 2));
        area.Image.WriteInt64(brin + PlayerDataOwnerOffset, p2.Address);
        area.SetBackpackCursor(area.AddBackpackGrid(area.Image.PlayerData), 3, 1);
        area.SetBackpackCursor(area.AddBackpackGrid(brin), 0, 0, focused: false);
        return area;
    }

    /// <summary>
    /// TwoPlayers with loot near Alda (100,200): a ring allocated to her at (101,201), an Orb of Alchemy
    /// allocated to Brin at (103,204), and a stash at (110,200); Alda's interaction client (+48)
    /// names the ring as its world entity (+40) and its target (+304); an item card on screen for
    /// each of the two ground items and for each backpack item, owned by its player's PlayerData.
    /// </summary>
    public static AreaImage WithLoot(out AreaEntity p1, out AreaEntity p2)
    {
        var area = TwoPlayers(out p1, out p2);
        var ring = area.AddGroundItem(30, "Metadata/Items/Rings/Ring2", 101, 201, p1);
        var orb = area.AddGroundItem(31, "Metadata/Items/Currency/CurrencyUpgradeToRare", 103, 204, p2);
        area.Position(area.Add(32, "Metadata/MiscellaneousObjects/Stash", EntityMap.Live, "Positioned", "Render", "Targetable"), 110, 200);
        var client = area.Image.Alloc(0x200);
        area.Image.WriteInt64(p1.Address + 48, client);
        area.Image.WriteInt64(client + 40, ring.Wrapper.Address);
        area.Image.WriteInt64(client + 304, ring.Wrapper.Address);
        area.AddItemCard(ring.Item, area.Image.AllPlayerData[0]);
        area.AddItemCard(orb.Item, area.Image.AllPlayerData[1]);
        foreach (var item in area.Image.Entities.Take(2))
            area.AddItemCard(item, area.Image.AllPlayerData[0]);
        foreach (var item in area.Image.Entities.Skip(4))
            area.AddItemCard(item, area.Image.AllPlayerData[1]);
        return area;
    }

    /// <summary>A monster at a grid position with its rarity (0..3), health and modifier ids.</summary>
    public AreaEntity AddMonster(uint id, string path, EntityMap map, float gridX, float gridY, int rarity, int health, params string[] modifierIds)
    {
        var monster = Add(id, path, map, "Positioned", "Render", "Life", "Targetable", E.ObjectMagicPropertiesComponentName);
        Position(monster, gridX, gridY);
        Image.WriteInt32(monster["Life"] + E.LifeHealthOffset, health);
        Image.WriteInt32(monster["Life"] + E.LifeHealthOffset + 4, health);
        var magic = monster[E.ObjectMagicPropertiesComponentName];
        Image.WriteInt32(magic + E.ObjectMagicPropertiesRarityOffset, rarity);
        var elements = Image.Alloc(modifierIds.Length * ModifierElementSize);
        for (var i = 0; i < modifierIds.Length; i++)
            Image.WriteInt64(elements + i * ModifierElementSize + ModifierRecordOffset, Image.Store([Text(modifierIds[i])]));
        Image.WriteVector(magic + ModifierVectorOffset, elements, modifierIds.Length, ModifierElementSize);
        return monster;
    }

    /// <summary>The area's id and its terrain grid of columns x rows tiles; the given tiles name their tile files.</summary>
    public void SetTerrain(string areaId, int columns, int rows, params (int Tile, string Path)[] tiles)
    {
        var grid = Image.Alloc(columns * rows * TileStride);
        foreach (var (tile, path) in tiles)
            Image.WriteInt64(grid + tile * TileStride + TileDetailsOffset, Image.Store([Text(path)]));
        Image.WriteInt64(Area + AreaIdPointerOffset, Text(areaId));
        Image.WriteInt32(Area + TerrainOffset, columns);
        Image.WriteInt32(Area + TerrainOffset + 4, rows);
        Image.WriteVector(Area + TerrainOffset + 8, grid, columns * rows, TileStride);
    }

    /// <summary>
    /// Radar content around TwoPlayers' Alda (100,200): a rare archer close by with two modifiers,
    /// a rat beside her and another out of range, a unique boss far away, a rare totem asleep after
    /// 300 sleeping rocks (so the dormant scan takes two passes), and the terrain of MapTrenches,
    /// whose tile 23 is its boss arena.
    /// </summary>
    public AreaImage AddRadarScene()
    {
        AddMonster(20, "Metadata/Monsters/Skeletons/SkeletonArcher", EntityMap.Live, 110, 200, 2, 300, "MonsterColdResist", "MonsterHasteAura");
        AddMonster(21, "Metadata/Monsters/Rats/Rat", EntityMap.Live, 103, 206, 0, 40);
        AddMonster(22, "Metadata/Monsters/Rats/Rat", EntityMap.Live, 600, 200, 0, 40);
        AddMonster(23, "Metadata/Monsters/Lord/LordBoss", EntityMap.Live, 400, 500, 3, 9000);
        for (uint id = 1000; id < 1300; id++)
            Add(id, "Metadata/Terrain/Doodads/Rock", EntityMap.Sleeping);
        AddMonster(2000, "Metadata/Monsters/Totems/Totem", EntityMap.Sleeping, 160, 260, 2, 500);
        SetTerrain("MapTrenches", 10, 5, (23, "Metadata/Terrain/Maps/Trenches/Tiles/mudburrow_devourertrap_01.tdt"));
        return this;
    }

    /// <summary>
    /// Writes TwoPlayers with the radar scene and what the probe's diagnostics read: character-select rows (Alda
    /// selected, Brin), a UI tree whose node /0 shows a skill icon and /1/0 a bind prompt, P1's three
    /// skills and its bind slots (at the probe's placeholder offsets, ProbeSession.Core.cs). The file
    /// "path.next" holds the same area a moment later, for the watches: Brin selected instead, another
    /// icon, P1's health at 30 and a flipped state byte in the IngameState.
    /// </summary>
    public static void WriteProbeSample(string path)
    {
        var area = TwoPlayers(out var p1, out _).AddRadarScene();
        var rows = area.AddCharacterRows("Alda", "Alda", "Brin");
        var icon = area.AddUiNode("Art/2DArt/SkillIcons/frostbolt.dds");
        area.SetUiRoot(area.AddUiNode(null, icon, area.AddUiNode(null, area.AddUiNode("Select button to bind this skill"))));
        area.AddSkills(p1, (0, "BasicAttackPlayer"), (1, "FrostboltPlayer"), (2, "DodgeRollPlayer"));
        area.AddBindSlots(area.Image.PlayerData, (0x40, 13), 0x100, 0x1B0, (0, 1, "Flask1"), (1, 2, "Flask2"), (36, 3, "Weapon"));
        area.WriteFile(path);
        area.Image.WriteBytes(rows[0] + CharacterRowSelectedOffset, [0]);
        area.Image.WriteBytes(rows[1] + CharacterRowSelectedOffset, [1]);
        area.Image.WriteInt64(icon + UiTextOffset, area.Text("Art/2DArt/SkillIcons/fireball.dds"));
        area.Image.WriteInt32(p1["Life"] + E.LifeHealthOffset, 30);
        area.Image.WriteBytes(area.Image.IngameState + 0x1F8, [1]);
        area.WriteFile(path + ".next");
    }

    /// <summary>The image file of <see cref="Records"/>, in the stand-in game's format.</summary>
    public void WriteFile(string path)
    {
        Image.WriteFile(path, Records);
    }

    /// <summary>A UI node of the given size under its parent; vtable RVA 0 marks a card.</summary>
    private long UiNode(long parent, int size, long vtableRva)
    {
        var node = Image.Alloc(size);
        Image.WriteInt64(node, DemoImage.ModuleBase + vtableRva);
        Image.WriteInt64(node + 8, node);
        Image.WriteInt64(node + 136, size);
        Image.WriteInt64(node + 184, parent);
        Image.WriteInt32(node + 360, 0x800);
        return node;
    }

    /// <summary>Head node (nil, parent = root), then each node: left = head, parent = the one before, right = the next.</summary>
    private void WriteMap(long header, List<(uint Id, long Entity)> entries)
    {
        var sorted = entries.OrderBy(e => e.Id).ToArray();
        var head = Image.Alloc(E.MapNodeSize);
        var nodes = sorted.Select(_ => Image.Alloc(E.MapNodeSize)).Append(head).ToArray();
        Image.WriteBytes(head + E.MapNodeIsNilOffset, [1]);
        Image.WriteInt64(head + E.MapNodeParentOffset, nodes[0]);
        for (var i = 0; i < sorted.Length; i++)
        {
            Image.WriteInt64(nodes[i] + E.MapNodeLeftOffset, head);
            Image.WriteInt64(nodes[i] + E.MapNodeParentOffset, i == 0 ? head : nodes[i - 1]);
            Image.WriteInt64(nodes[i] + E.MapNodeRightOffset, nodes[i + 1]);
            Image.WriteInt32(nodes[i] + E.MapNodeKeyOffset, (int)sorted[i].Id);
            Image.WriteInt64(nodes[i] + E.MapNodeValueOffset, sorted[i].Entity);
        }

        Image.WriteInt64(header, head);
        Image.WriteInt64(header + 8, sorted.Length);
    }
}

public sealed record AreaEntity(long Address, IReadOnlyDictionary<string, long> Components)
{
    public long this[string component] => Components[component];

    public static implicit operator nint(AreaEntity entity) => (nint)entity.Address;
}
