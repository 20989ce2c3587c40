namespace TorraLix.Offsets.Reading;

/// <summary>
/// Animation id → display name, for log and trace text. The repository holds no animation-name
/// table, so every id gives an empty name.
/// </summary>
public sealed class AnimationCatalog
{
    public static AnimationCatalog Default { get; } = new();

    public string Name(int animId) => "";
}
