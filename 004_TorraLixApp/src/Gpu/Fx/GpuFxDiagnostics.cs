namespace TorraLix.App.Gpu.Fx;

/// <summary>
/// The pipeline's plain decisions and messages, kept apart from the D3D11 calls.
/// </summary>
internal static class GpuFxDiagnostics
{
    /// <summary>What <see cref="GpuFxPipeline"/> does with its bloom targets for this frame.</summary>
    internal enum BloomAction
    {
        /// <summary>The targets exist at this half size.</summary>
        UseExisting,
        /// <summary>Building failed at this very size; skip bloom until the size changes.</summary>
        SkipLatched,
        /// <summary>Rebuild both targets at the half size.</summary>
        Build,
    }

    /// <summary>
    /// Names the entry point and profile; the compiler's detail, when there is any, follows
    /// trimmed. Example: "HLSL compile failed: PSMain (ps_4_0): error X3000: …".
    /// </summary>
    internal static string ShaderCompileError(string entry, string profile, string? detail)
    {
        string head = $"HLSL compile failed: {entry} ({profile})";
        string text = detail?.Trim() ?? "";
        return text.Length == 0 ? head : $"{head}: {text}";
    }

    /// <summary>
    /// Existing targets of the same size are kept. Otherwise a size that failed last time is
    /// skipped (the latch), and any other size is built. The latch clears by itself when the
    /// size changes; the caller sets it to -1 after a build succeeds. The initial 0×0 never
    /// matches, since the half size is at least 1.
    /// </summary>
    internal static BloomAction DecideBloomTargets(bool haveTargets, int w, int h, int rtW, int rtH, int failW, int failH)
    {
        if (haveTargets && w == rtW && h == rtH) return BloomAction.UseExisting;
        if (w == failW && h == failH) return BloomAction.SkipLatched;
        return BloomAction.Build;
    }
}
