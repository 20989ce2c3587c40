/// <summary>
/// Immutable records describe item cards, prompt-related text and inventory selection arrivals,
/// holding pointers and vtables as strings beside numeric vtable RVAs, with value-based equality
/// throughout.
/// </summary>
internal sealed record InteractionPromptRelatedText(
    string Owner,
    int TextFieldOffset,
    string Text,
    string TextPointer,
    string Vtable,
    long VtableRva);

/// <summary>
/// IsTargetable, Distance and Player are nullable, so each may be unset, and ChildFingerprint is
/// null unless supplied.
/// </summary>
internal sealed record InteractionItemCardObject(
    string Object,
    string SelectedItem,
    string CardKind,
    long CardVtableRva,
    string PointerKind,
    string BaseId,
    string Name,
    bool? IsTargetable,
    double? Distance,
    int? Player,
    InventoryCardChildFingerprint? ChildFingerprint = null)
{
    /// <summary>Prompt-UI candidates whose text matched this card; empty when none was scanned.</summary>
    public IReadOnlyList<InteractionPromptUiCandidate> PromptUiTextMatches { get; init; } = [];
}

/// <summary>
/// A readonly record struct, so two fingerprints are equal when Primary, Begin and End all match.
/// </summary>
internal readonly record struct InventoryCardChildFingerprint(
    long Primary,
    long Begin,
    long End);

internal sealed record InventorySelectionArrivalDto(
    long Sequence,
    long TickMs,
    string Card,
    int Player,
    string Inventory,
    string Entity,
    int X,
    int Y,
    string BaseId,
    string Name);
