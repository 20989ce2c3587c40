/*
 * Immutable record holding a snapshot of quest UI state: six window flags, dialog text and
 * options, a reward count, diagnostics and interaction targets.
 */
using System.Collections.Generic;

internal sealed record QuestUiDto(
    bool Compatible,
    bool Authoritative,
    string Status,
    string GameUiRoot,
    bool NpcDialogOpen,
    bool NarrativeOpen,
    string NpcDialog,
    IReadOnlyList<QuestDialogOptionDto> DialogOptions,
    bool PrimaryAcceptOpen,
    bool SecondaryAcceptOpen,
    bool RewardChoiceOpen,
    int RewardChoiceCount,
    bool AllRewardsOpen,
    IReadOnlyList<QuestUiPointerDiagnosticDto> Diagnostics,
    IReadOnlyList<QuestInteractionTargetDto> Interactions)
{
    /// <summary>
    /// True if any of the six window flags is set; Compatible, Authoritative, Status and the lists
    /// are ignored.
    /// </summary>
    public bool Open => NpcDialogOpen || NarrativeOpen || PrimaryAcceptOpen || SecondaryAcceptOpen || RewardChoiceOpen || AllRewardsOpen;
}
