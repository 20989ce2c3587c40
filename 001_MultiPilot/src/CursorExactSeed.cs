/// <summary>
/// A cursor target is valid only for player 1 or 2, a plausible inventory pointer, X 0–11, Y 0–4,
/// and positive epoch and revision.
/// </summary>
public sealed record CursorExactSeed(
    int Player,
    long Inventory,
    int X,
    int Y,
    long Epoch,
    long AcceptedTickMs,
    long Revision)
{
    public bool IsValid => Player is 1 or 2
        && CursorTracker.IsPlausiblePointer(Inventory)
        && X is >= 0 and <= 11
        && Y is >= 0 and <= 4
        && Epoch > 0
        && Revision > 0;
}
