using System.Collections.Generic;

namespace MultiPilotMemoryProbe;

/// <summary>
/// One pass of the strict per-player backpack feed. Ok only when the chain resolved reliably and
/// every player's read stayed fresh; Ui is added by the selection capture.
/// </summary>
internal sealed record InventoryFeedDto(
    bool Ok,
    long TickMs,
    bool Fresh,
    string Authority,
    string Status,
    bool PlayerOrderReliable,
    string PlayerOrderSource,
    int ExpectedPlayerCount,
    int ResolvedPlayerCount,
    IReadOnlyList<InventoryFeedPlayerDto> Players,
    InventoryUiAuthorityDto? Ui);
