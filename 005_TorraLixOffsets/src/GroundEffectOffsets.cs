/*
 * Describes where ten fields sit in a placed ground effect and its effect-type row, as an
 * immutable record whose every member must be set in an object initializer.
 */
namespace TorraLix.Offsets;

// Field offsets of a placed ground effect and of its effect-type row.
// The default instance deliberately carries out-of-range sentinel values, so it fails validation unless
// the caller supplies the real offsets.
public sealed record GroundEffectOffsets
{
    public const string ComponentName = "GroundEffect";

    /// <summary>
    /// The one sentinel used for all ten members; 0x7F000000 is 2,130,706,432, just under
    /// int.MaxValue.
    /// </summary>
    private const int UnsetOffset = 0x7F000000;

    /// <summary>
    /// Being required and init-only, this must be set at construction and cannot change afterwards;
    /// the other nine members follow the same rule.
    /// </summary>
    public required int OwnerEntityOffset
    {
        get;
        init;
    }

    public required int RowPtrOffset
    {
        get;
        init;
    }

    public required int RadiusOffset
    {
        get;
        init;
    }

    public required int RemainingLifeOffset
    {
        get;
        init;
    }

    public required int ExpiredFlagOffset
    {
        get;
        init;
    }

    public required int RowTypeRowPtrOffset
    {
        get;
        init;
    }

    public required int RowTableRefPtrOffset
    {
        get;
        init;
    }

    public required int TableRefBaseOffset
    {
        get;
        init;
    }

    /// <summary>
    /// Unlike the other members, this holds a stride between type rows rather than a field offset,
    /// yet Default still fills it with the sentinel.
    /// </summary>
    public required int TypeRowStride
    {
        get;
        init;
    }

    public required int RowAppliedStatOffset
    {
        get;
        init;
    }

    public static GroundEffectOffsets Default
    {
        get
        {
            return Garbage;
        }
    }

    /// <summary>
    /// Each access builds a new instance, so `with` copies made from Default never share state.
    /// </summary>
    private static GroundEffectOffsets Garbage => new GroundEffectOffsets
    {
        OwnerEntityOffset = UnsetOffset,
        RowPtrOffset = UnsetOffset,
        RadiusOffset = UnsetOffset,
        RemainingLifeOffset = UnsetOffset,
        ExpiredFlagOffset = UnsetOffset,
        RowTypeRowPtrOffset = UnsetOffset,
        RowTableRefPtrOffset = UnsetOffset,
        TableRefBaseOffset = UnsetOffset,
        TypeRowStride = UnsetOffset,
        RowAppliedStatOffset = UnsetOffset
    };
}
