namespace TorraLix.App;

/// <summary>
/// Gives each window a fresh random title, so no window carries a fixed one.
/// </summary>
public static class WindowTitleRandomizer
{
    public static string NewTitle() => Guid.NewGuid().ToString("N")[..12];
}
