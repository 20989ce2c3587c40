/*
 * Declares immutable record types that carry one report: text, counts, byte and time totals, and
 * read-only lists of related records, with card vectors nesting ordered entries under a start
 * slot.
 */
using System.Collections.Generic;

/// <summary>
/// Record equality compares these list members by reference, so two reports with equal contents in
/// separate lists are unequal.
/// </summary>
internal sealed record InteractionPromptUiReport(
    string PromptText,
    int RegionCount,
    long BytesRead,
    long ElapsedMs,
    IReadOnlyList<string> TextBuffers,
    IReadOnlyList<string> StringObjects,
    IReadOnlyList<InteractionPromptUiCandidate> Candidates,
    IReadOnlyList<CharacterSelectRowReference> RowReferences,
    IReadOnlyList<CharacterSelectCardVectorDto> CardVectors,
    IReadOnlyList<InteractionPromptRelatedText> RelatedTexts);

internal sealed record CharacterSelectRowReference(
    string Slot,
    string Target,
    string RowNameOwner,
    long OffsetFromName);

internal sealed record CharacterSelectCardVectorDto(
    string StartSlot,
    IReadOnlyList<CharacterSelectCardVectorEntryDto> Entries);

internal sealed record CharacterSelectCardVectorEntryDto(
    int Order,
    string Slot,
    string RowRoot,
    string Name,
    string Level,
    string League);
