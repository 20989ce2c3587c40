using System;

namespace TorraLix.App.Gpu.Animation;

/// <summary>
/// Pure animation math: easing curves mapping a normalized time t in [0,1] to a progress value.
/// </summary>
public static class Easing
{
    /// <summary>Clamps <paramref name="t"/> to [0,1] — public so a caller's tick math can apply the exact same normalization as
    /// <see cref="Evaluate"/>.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static double Clamp01(double t) => t < 0 ? 0 : t > 1 ? 1 : t;

    /// <summary>
    /// Kinds without a case fall back to Linear. Every curve clamps t first, so out-of-range time
    /// holds the end values; NaN passes Clamp01 unchanged.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static double Evaluate(EasingKind easing, double t) => easing switch
    {
        EasingKind.OutQuad => OutQuad(t),
        EasingKind.InOutCubic => InOutCubic(t),
        EasingKind.OutExpo => OutExpo(t),
        EasingKind.OutBack => OutBack(t),
        EasingKind.OutElastic => OutElastic(t),
        _ => Linear(t),
    };

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static double Linear(double t) => Clamp01(t);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static double OutQuad(double t)
    {
        t = Clamp01(t);
        return 1 - (1 - t) * (1 - t);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static double InOutCubic(double t)
    {
        t = Clamp01(t);
        // Both branches give 0.5 at t = 0.5, so the curve has no jump.
        return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static double OutExpo(double t)
    {
        t = Clamp01(t);
        // The formula alone gives 1 - 2^-10 ≈ 0.99902 at t = 1, so the end is snapped to exactly
        // 1.
        return t >= 1 ? 1 : 1 - Math.Pow(2, -10 * t);
    }

    /// <summary>Overshoots past 1 then settles back to 1.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static double OutBack(double t)
    {
        t = Clamp01(t);
        // Starts at 0 and ends at 1; it peaks at about 1.10 near t ≈ 0.58, so callers must accept
        // values above 1.
        return 1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2);
    }

    /// <summary>Damped oscillation around 1, settling at 1.</summary>
    public static double OutElastic(double t)
    {
        t = Clamp01(t);
        if (t <= 0) return 0;
        // At t = 1 the formula gives about 1.0005, so the end is snapped to exactly 1.
        if (t >= 1) return 1;
        const double c4 = 2 * Math.PI / 3;
        return Math.Pow(2, -10 * t) * Math.Sin((t * 10 - 0.75) * c4) + 1;
    }
}

/// <summary>
/// From/To over a fixed duration with an easing curve.
/// </summary>
public readonly record struct Tween(double From, double To, double DurationSeconds, EasingKind Easing = EasingKind.Linear)
{
    public double ValueAt(double elapsedSeconds)
    {
        // A zero or negative duration jumps straight to To and avoids dividing by zero.
        if (DurationSeconds <= 0) return To;
        var t = elapsedSeconds / DurationSeconds;
        // Fully qualified because the Easing property shadows the class name. Example: 0→100 over
        // 2 s with OutQuad at 1 s gives t = 0.5, eased 0.75, value 75.
        var eased = TorraLix.App.Gpu.Animation.Easing.Evaluate(Easing, t);
        return From + (To - From) * eased;
    }
}
