using TorraLix.Memory.Reading;

namespace TorraLix.PhysicsTap;

/// <summary>
/// Finds and follows the backpack cursor named by exact seeds. Seeds and tracked addresses share
/// the user-pointer bounds of the memory reader.
/// </summary>
public sealed class CursorTracker
{
    public static bool IsPlausiblePointer(long value) => value.IsPlausibleUserPointer();
}
