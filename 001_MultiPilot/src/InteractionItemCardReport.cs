/*
 * Carries one scan's vtable RVA, selected-item offset, scan mode, page, byte and time counts, and
 * the objects it found.
 */
using TorraLix.Memory.Reading;

internal sealed record InteractionItemCardReport(string VtableRva, int SelectedItemOffset, string ScanMode, int CachedPageCount, long BytesRead, long ElapsedMs, IReadOnlyList<InteractionItemCardObject> Objects);
