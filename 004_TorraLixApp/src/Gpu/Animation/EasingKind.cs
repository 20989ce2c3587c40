namespace TorraLix.App.Gpu.Animation;

/// <summary>
/// The curves <see cref="Easing.Evaluate"/> knows. Linear is first, so default(Tween) is linear.
/// </summary>
public enum EasingKind
{
    Linear,
    OutQuad,
    InOutCubic,
    OutExpo,
    OutBack,
    OutElastic,
}
