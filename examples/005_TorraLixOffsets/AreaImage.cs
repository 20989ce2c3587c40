using TorraLix.Offsets.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;

namespace TorraLix.Offsets.Example;

/// <summary>
/// An area for the stand-in game, built on the example's image (anchors, GameState → IngameState →
/// AreaInstance, the inventory chain), with the offsets the library compiles with:
/// - the area's live, high-id and sleeping entity maps (std::map headers at EntityListOffset and
///   the deltas after it; each map's nodes form one chain in id order), and its local-player vector;
/// - entities (id, metadata path) with named components, each a zeroed block of ComponentSize bytes
///   that the helpers below and the callers fill (Positioned grid, Render world, Life vitals, ...).
/// Add entities, then start the game on <see cref="Records"/>; the maps are written there.
/// </summary>
public sealed class AreaImage
{
    public const int ComponentSize = 0x200;

    /// <summary>PlayerData's owner field: the player entity the probe joins that player's backpack to.</summary>
    public const int PlayerDataOwnerOffset = 0x300;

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

    public IEnumerable<(long Address, byte[] Bytes)> Records
    {
        get
        {
            WriteMap(Area + E.EntityListOffset, _maps[EntityMap.Live]);
            WriteMap(Area + E.EntityListOffset + E.HighIdEntityMapDelta, _maps[EntityMap.HighId]);
            WriteMap(Area + E.EntityListOffset + E.SleepingEntityMapDelta, _maps[EntityMap.Sleeping]);
            return Image.Records;
        }
    }

    /// <summary>
    /// Two local players, Alda and Brin, in slot order, each with a 12x5 backpack whose PlayerData
    /// names its player in the owner field: Alda's is the example's backpack, Brin's holds two
    /// Chaos Orbs and a claw.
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
        return area;
    }

    /// <summary>The image file of <see cref="Records"/>, in the stand-in game's format.</summary>
    public void WriteFile(string path)
    {
        _ = Records;
        Image.WriteFile(path);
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
