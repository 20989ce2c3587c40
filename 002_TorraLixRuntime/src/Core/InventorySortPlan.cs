using TorraLix.Core.Scanning;

namespace TorraLix.Core.Sorting;

/// <summary>
/// What a live sort session was opened on: the backpack items as read when it opened. The executor
/// that would turn it into moves is not part of this program yet.
/// </summary>
public sealed record InventorySortPlan(IReadOnlyList<KeywordScanItem> Items);
