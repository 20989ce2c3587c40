/*
 * Declares three immutable positional records that only carry values, comparing by value and
 * holding no logic.
 */
namespace MultiPilot.MemoryProbe;

internal sealed record QuestInteractionTargetDto(
    int Player,
    string Context,
    string Target,
    string? CorroboratingTarget,
    bool Authoritative);

internal sealed record QuestDialogOptionDto(int Index, int ActionId, byte State, bool Eligible);

/// <summary>
/// Pointer is held as a string, unlike the integer Offset field.
/// </summary>
internal sealed record QuestUiPointerDiagnosticDto(
    string Owner,
    int Offset,
    string Pointer,
    int NodeId,
    int Flags,
    bool Active,
    int ChildCount);
