/*
 * Immutable records carry character-select probe results: byte changes keyed by offset from a
 * name, grouped per list row or per labelled state block.
 */
using System.Collections.Generic;

internal sealed record CharacterSelectSelectionDto(
    int List,
    int Index,
    string Name,
    string Owner,
    int SelectedOffsetFromName,
    byte Flag);

internal sealed record CharacterSelectByteDiffDto(
    int OffsetFromName,
    byte Before,
    byte After);

internal sealed record CharacterSelectRowDiffDto(
    int List,
    int Index,
    string Name,
    string Owner,
    IReadOnlyList<CharacterSelectByteDiffDto> Changes);

/// <summary>
/// Address is held as a string, while each change inside uses a numeric offset.
/// </summary>
internal sealed record CharacterSelectStateBlockDiffDto(
    string Label,
    string Address,
    IReadOnlyList<CharacterSelectByteDiffDto> Changes);
