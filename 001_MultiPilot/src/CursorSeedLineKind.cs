/// <summary>
/// How a cursor-seed line on stdin was read: only Exact lines bind a cell; legacy `cell x y` lines
/// are counted and ignored.
/// </summary>
internal enum CursorSeedLineKind
{
    Invalid,
    LegacyUntrusted,
    Exact,
}
