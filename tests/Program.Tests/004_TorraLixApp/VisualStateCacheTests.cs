using TorraLix.App.Gpu.Animation;

namespace Program.Tests.App;

public class VisualStateCacheTests
{
    static VisualState Read(VisualStateCache<string> cache, string key, double now)
    {
        Assert.True(cache.TryGet(key, now, out var state));
        return state;
    }

    static void Batch(VisualStateCache<string> cache, double now, params (string Key, VisualSample Sample)[] items)
    {
        cache.BeginUpdate(now);
        foreach (var (key, sample) in items) cache.Observe(key, sample);
        cache.EndUpdate();
    }

    [Fact]
    public void NewKeyFadesInAndGlidesToEachNewSample()
    {
        var cache = new VisualStateCache<string>();
        Batch(cache, 0, ("a", new VisualSample(0, 0)));

        Assert.Equal(0, Read(cache, "a", 0).Opacity, 9);
        Assert.Equal(0.75, Read(cache, "a", 0.08).Opacity, 9); // OutQuad half-way through 0.16 s
        Assert.Equal(1, Read(cache, "a", 0.5).Opacity, 9);

        Batch(cache, 1, ("a", new VisualSample(10, 20)));
        var half = Read(cache, "a", 1.04);
        Assert.Equal(5, half.X, 9);
        Assert.Equal(10, half.Y, 9);
        var end = Read(cache, "a", 2);
        Assert.Equal((10.0, 20.0, false), (end.X, end.Y, end.IsLeaving));
    }

    [Fact]
    public void LongJumpSnapsInsteadOfGliding()
    {
        var cache = new VisualStateCache<string>();
        Batch(cache, 0, ("a", new VisualSample(0, 0)));
        Batch(cache, 1, ("a", new VisualSample(60, 60)));

        var state = Read(cache, "a", 1);
        Assert.Equal((60.0, 60.0), (state.X, state.Y));
    }

    [Fact]
    public void HeadingTakesTheShortWayRoundAndIsNormalized()
    {
        var cache = new VisualStateCache<string>();
        double deg = Math.PI / 180;
        Batch(cache, 0, ("a", new VisualSample(0, 0, 170 * deg)), ("b", new VisualSample(0, 0, 3 * Math.PI / 2)));
        Batch(cache, 1, ("a", new VisualSample(0, 0, -170 * deg)), ("b", new VisualSample(0, 0, 3 * Math.PI / 2)));

        Assert.Equal(Math.PI, Math.Abs(Read(cache, "a", 1.04).HeadingRadians), 9);
        Assert.Equal(-Math.PI / 2, Read(cache, "b", 1.04).HeadingRadians, 9);
    }

    [Fact]
    public void MissedKeyFreezesWhereDrawnFadesFromShownOpacityAndIsRemovedWhenDone()
    {
        var cache = new VisualStateCache<string>();
        Batch(cache, 0, ("a", new VisualSample(0, 0)), ("b", new VisualSample(0, 0)));
        Batch(cache, 0.04, ("a", new VisualSample(10, 0)), ("b", new VisualSample(0, 0)));
        Batch(cache, 0.08, ("b", new VisualSample(0, 0)));

        var leaving = Read(cache, "a", 0.08);
        Assert.True(leaving.IsLeaving);
        Assert.Equal(5, leaving.X, 9); // frozen mid-glide
        Assert.Equal(0.75, leaving.Opacity, 9); // fade-in was at 0.75
        Assert.Equal(0.375, Read(cache, "a", 0.19).Opacity, 9); // InOutCubic half-way through 0.22 s
        Assert.Equal(5, Read(cache, "a", 0.19).X, 9);

        Assert.Equal(["b"], cache.Visible(0.31).Select(p => p.Key));
        Assert.Equal(1, cache.Count);
    }

    [Fact]
    public void ObservingALeavingKeyAgainRestartsItsFadeIn()
    {
        var cache = new VisualStateCache<string>();
        Batch(cache, 0, ("a", new VisualSample(0, 0)));
        Batch(cache, 1);
        Batch(cache, 1.1, ("a", new VisualSample(0, 0)));

        var state = Read(cache, "a", 1.1);
        Assert.Equal((false, 0.0, 0.0), (state.IsLeaving, state.EnterProgress, state.Opacity));
        Assert.Equal(1, Read(cache, "a", 2).Opacity, 9);
    }

    [Fact]
    public void ExplicitDefaultOptionsMeanNoGlideInstantFadesAndNoSnapping()
    {
        var cache = new VisualStateCache<string>(default(VisualStateCacheOptions));
        Batch(cache, 0, ("a", new VisualSample(0, 0, Opacity: 0.5)));
        Assert.Equal(0.5, Read(cache, "a", 0).Opacity);

        Batch(cache, 1, ("a", new VisualSample(1000, 0)));
        Assert.Equal(1000, Read(cache, "a", 1).X);

        Batch(cache, 2);
        Assert.False(cache.TryGet("a", 2, out _));
        Assert.Equal(0, cache.Count);
    }
}
