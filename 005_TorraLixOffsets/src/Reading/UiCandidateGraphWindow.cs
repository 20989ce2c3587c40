namespace TorraLix.Offsets.Reading;

/// <summary>
/// One captured window from the UI graph walk. <see cref="RootOffset"/> is the byte
/// offset into the UI root struct that this window starts at; <see cref="Depth"/> is
/// the number of pointer hops from the UI root to this address chain.
/// </summary>
public sealed record UiCandidateGraphWindow(
    int RootOffset,
    int Depth,
    byte[] Bytes,
    nint Address = default);
