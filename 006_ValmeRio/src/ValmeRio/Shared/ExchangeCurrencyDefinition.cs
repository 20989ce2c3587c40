/*
 * Immutable currency entry identified by Id, preselected unless SelectedByDefault is false.
 */
namespace ValmeRio.Shared;

public sealed record ExchangeCurrencyDefinition(
    string Id,
    string Name,
    string Group,
    bool SelectedByDefault = true);
