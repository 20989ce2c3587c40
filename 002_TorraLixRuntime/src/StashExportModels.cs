using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorraLix.Core;

namespace TorraLix.Runtime;

/// <summary>
/// The raw stash export: every tab with every item and its exact cell footprint.
/// </summary>
public sealed record ExportedItem(
    string Name,               // "Hubris Circlet"
    string Category,           // "UniqueHelmet"
    string MetadataPath,       // "Metadata/Items/Armours/Helmets/HelmetStrInt6"
    int CellX,                 // top-left cell column (game origin)
    int CellY,
    int Width,                 // footprint in cells
    int Height,
    int? StackSize,            // currency/stackables
    string Rarity,             // Normal/Magic/Rare/Unique
    string IconUrl,            // passed through for clients
    double ValueExalted = 0);  // valuation; 0 until priced

/// <summary>
/// A tab's Width and Height give its grid size in cells. Each item's CellX, CellY, Width and Height
/// mark the block it covers in that grid. An item ValueExalted of 0 can mean either unpriced or
/// worthless.
/// </summary>
public sealed record ExportedTab(
    string Name,
    int InventoryId,
    int Width,
    int Height,
    IReadOnlyList<ExportedItem> Items);

/// <summary>An item reference for "top items": the name, where it sits, what it's worth.</summary>
public sealed record ValuedItemRef(
    string Name,
    string Tab,                // which tab the item lives in
    int? StackSize,
    double ValueExalted,
    string IconUrl);

/// <summary>Per-tab roll-up: total value, item counts. PricedCount = items that got a price.</summary>
public sealed record TabValue(
    string Tab,
    double ValueExalted,
    int ItemCount,
    int PricedCount);

/// <summary>
/// One valuation covers a single League and reports its totals in both exalted and divine terms.
/// </summary>
public sealed record StashValuation(
    string League,
    double DivinePrice,
    double TotalExalted,
    double TotalDivine,
    int PricedItemCount,
    IReadOnlyList<ValuedItemRef> TopItems,
    IReadOnlyList<TabValue> TabValues);
