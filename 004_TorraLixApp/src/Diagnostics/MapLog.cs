namespace TorraLix.App.Diagnostics;

/// <summary>
/// The app's error log: one line per error to <see cref="System.Diagnostics.Trace"/>, where any
/// attached listener (debugger, file) picks it up. Line breaks in the exception message become
/// spaces, so each error stays on one line.
/// </summary>
public static class MapLog
{
    /// <summary>
    /// Called from catch blocks whose contract is "never throws", so this swallows its own failures.
    /// </summary>
    public static void Error(string category, string message, Exception ex)
    {
        try
        {
            System.Diagnostics.Trace.WriteLine(
                $"{DateTime.UtcNow:O} ERROR [{category}] {message} {ex.GetType().Name}: {ex.Message.ReplaceLineEndings(" ")}");
        }
        catch
        {
        }
    }
}
