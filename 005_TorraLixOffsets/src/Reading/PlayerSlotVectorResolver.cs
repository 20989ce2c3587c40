using TorraLix.Memory.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;

namespace TorraLix.Offsets.Reading;

/// <summary>
/// The local players in slot order (slot 1 first), where they were read, and what a later
/// revalidation compares: the area and each player's entity id.
/// </summary>
public sealed record PlayerSlotResolution(bool IsReliable, IReadOnlyList<nint> OrderedPlayers, string Source)
{
    public nint Area { get; init; }

    public IReadOnlyList<uint> PlayerIds { get; init; } = [];

    public static PlayerSlotResolution Unresolved(string reason) => new(false, [], reason);
}

/// <summary>
/// Finds the normal local-player vector of the area: every slot must hold a plausible pointer that
/// is in the area's entity list, whose id reads and whose path is a character's; otherwise the
/// order is unresolved and nobody is guessed.
/// </summary>
public static class PlayerSlotVectorResolver
{
    private static readonly string VectorSource = $"normal local-player vector area+0x{E.LocalPlayerVectorOffset:X}";

    public static PlayerSlotResolution Resolve(ProcessMemoryReader reader, nint area, IReadOnlyList<nint> entities, EntityPathCache pathCache)
    {
        if (!TryReadLocalPlayers(reader, area, out var players))
        {
            return PlayerSlotResolution.Unresolved($"{VectorSource} was not readable");
        }

        var live = entities.ToHashSet();
        var ids = new uint[players.Length];
        for (var i = 0; i < players.Length; i++)
        {
            if (!live.Contains(players[i]))
            {
                return PlayerSlotResolution.Unresolved($"{VectorSource}: slot {i + 1} is not in the area entity list");
            }

            ids[i] = MonsterEntityReader.ReadId(reader, players[i]);
            if (ids[i] == 0 || !IsCharacterPath(pathCache.GetOrRead(reader, players[i], ids[i])))
            {
                return PlayerSlotResolution.Unresolved($"{VectorSource}: slot {i + 1} is not a readable character");
            }
        }

        return players.Distinct().Count() != players.Length
            ? PlayerSlotResolution.Unresolved($"{VectorSource} repeats a player")
            : new PlayerSlotResolution(true, players, VectorSource) { Area = area, PlayerIds = ids };
    }

    /// <summary>A full resolve is due for an unreliable cache, another area, or once the window has passed.</summary>
    public static bool NeedsFullRefresh(PlayerSlotResolution cached, nint cachedArea, nint area, long lastFullAt, long now, long windowMs)
        => !cached.IsReliable || cachedArea != area || now - lastFullAt >= windowMs;

    /// <summary>The vector must still hold the same players, with the same ids and character paths.</summary>
    public static bool TryRevalidate(ProcessMemoryReader reader, PlayerSlotResolution cached, EntityPathCache pathCache, out PlayerSlotResolution revalidated)
    {
        revalidated = cached;
        if (!cached.IsReliable || !TryReadLocalPlayers(reader, cached.Area, out var players) || !players.SequenceEqual(cached.OrderedPlayers) || cached.PlayerIds.Count != players.Length)
        {
            return false;
        }

        for (var i = 0; i < players.Length; i++)
        {
            var id = MonsterEntityReader.ReadId(reader, players[i]);
            if (id != cached.PlayerIds[i] || !IsCharacterPath(pathCache.GetOrRead(reader, players[i], id)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The ordered players first, in slot order, then every entity of the list.</summary>
    public static IEnumerable<nint> SelectPlayerReadEntities(PlayerSlotResolution slots, IReadOnlyList<nint> entities)
        => slots.IsReliable ? slots.OrderedPlayers.Concat(entities) : entities;

    internal static bool IsCharacterPath(string? path) => path?.StartsWith(E.CharacterPathPrefix, StringComparison.Ordinal) == true;

    /// <summary>1..MaxLocalPlayers plausible pointers in a std::vector of 8-byte elements.</summary>
    internal static bool TryReadLocalPlayers(ProcessMemoryReader reader, nint area, out nint[] players)
    {
        players = AreaEntityListReader.TryReadPointerArray(reader, area + E.LocalPlayerVectorOffset, E.MaxLocalPlayers, out var values)
            && values.All(static value => value.IsPlausibleUserPointer())
                ? values.Select(static value => (nint)value).ToArray()
                : [];
        return players.Length > 0;
    }
}
