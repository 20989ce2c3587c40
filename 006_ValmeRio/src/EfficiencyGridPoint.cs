/// <summary>
/// Immutable pair of double coordinates, X and Y, used as a grid point.
/// </summary>
readonly record struct EfficiencyGridPoint(double X, double Y);
