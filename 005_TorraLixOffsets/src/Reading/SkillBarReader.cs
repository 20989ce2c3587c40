using System.Text;
using TorraLix.Memory.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;

namespace TorraLix.Offsets.Reading;

/// <summary>One skill of the actor: its bar slot and its internal id.</summary>
public sealed record SkillBarEntry(int Slot, string InternalId);

/// <summary>The skills of an entity's Actor component that sit on its skill bar.</summary>
public static class SkillBarReader
{
    private const int MaxSkills = 64;

    /// <summary>Skills with a slot (&gt;= 0) and a readable id, in the actor's order; empty without an Actor.</summary>
    public static IEnumerable<SkillBarEntry> Read(ProcessMemoryReader reader, nint entity, ComponentIndexCache? cache)
    {
        var actor = MonsterEntityReader.Component(reader, entity, E.ActorComponentName, null, cache);
        if (actor == 0 || !AreaEntityListReader.TryReadPointerArray(reader, actor + E.ActorSkillsVectorOffset, MaxSkills, out var skills))
        {
            return [];
        }

        var entries = new List<SkillBarEntry>();
        foreach (var skill in skills)
        {
            if (skill.IsPlausibleUserPointer()
                && reader.TryReadInt32((nint)skill + E.SkillBarSlotOffset, out var slot) && slot >= 0
                && ServerInventoryReader.ReadStdWString(reader, (nint)skill + E.SkillInternalIdOffset) is { Length: > 0 } id)
            {
                entries.Add(new SkillBarEntry(slot, id));
            }
        }

        return entries;
    }

    /// <summary>3..64 ASCII letters, digits or '_', beginning with a letter.</summary>
    public static bool LooksLikeSkillId(string id)
        => id.Length is >= 3 and <= 64 && char.IsAsciiLetter(id[0]) && id.All(static c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>The id without its "Player" suffix, in words: "ColdSnapPlayer" → "Cold Snap".</summary>
    public static string PrettyName(string internalId)
    {
        var id = internalId.EndsWith("Player", StringComparison.Ordinal) && internalId.Length > 6 ? internalId[..^6] : internalId;
        var words = new StringBuilder();
        foreach (var c in id.Replace('_', ' '))
        {
            if (char.IsAsciiLetterUpper(c) && words.Length > 0 && words[^1] != ' ')
            {
                words.Append(' ');
            }

            words.Append(c);
        }

        return words.ToString().Trim();
    }
}
