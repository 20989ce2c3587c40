using TorraLix.Memory.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;

namespace TorraLix.Offsets.Reading;

public readonly record struct Vital(int Current, int Maximum);

/// <summary>A vital is null when the entity has no Life component or the field did not read.</summary>
public sealed record PlayerVitals(Vital? Health, Vital? Mana, Vital? EnergyShield);

/// <summary>Health, mana and energy shield from the player's Life component.</summary>
public static class PlayerVitalsReader
{
    public static PlayerVitals ReadForEntity(ProcessMemoryReader reader, nint entity, ComponentIndexCache cache)
    {
        var life = MonsterEntityReader.Component(reader, entity, E.LifeComponentName, null, cache);
        Vital? Read(int offset) => life != 0 && MonsterEntityReader.TryReadVital(reader, life + offset, out var vital) ? vital : null;
        return new PlayerVitals(Read(E.LifeHealthOffset), Read(E.LifeManaOffset), Read(E.LifeEnergyShieldOffset));
    }
}

/// <summary>Name and level from the Player component; Class is the last segment of the character path ("" when unknown).</summary>
public sealed record PlayerIdentity(string? Name, string Class, int? Level);

public static class PlayerIdentityReader
{
    public static PlayerIdentity Read(ProcessMemoryReader reader, nint entity, ComponentIndexCache cache)
    {
        var path = ServerInventoryReader.ReadEntityPath(reader, entity);
        var characterClass = PlayerSlotVectorResolver.IsCharacterPath(path) ? path[(path.LastIndexOf('/') + 1)..] : "";
        var player = MonsterEntityReader.Component(reader, entity, E.PlayerComponentName, path, cache);
        if (player == 0)
        {
            return new PlayerIdentity(null, characterClass, null);
        }

        var name = ServerInventoryReader.ReadStdWString(reader, player + E.PlayerNameOffset);
        int? level = reader.TryRead<byte>(player + E.PlayerLevelOffset, out var raw) && raw is >= 1 and <= E.MaxCharacterLevel ? raw : null;
        return new PlayerIdentity(name.Length > 0 ? name : null, characterClass, level);
    }
}
