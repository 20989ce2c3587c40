using TorraLix.App.Gpu.Animation;

namespace Program.Tests.App;

public class EasingTests
{
    [Fact]
    public void TweenEasesBetweenFromAndToAndJumpsToToWithoutDuration()
    {
        Assert.Equal(75, new Tween(0, 100, 2, EasingKind.OutQuad).ValueAt(1), 9);
        Assert.Equal(50, new Tween(0, 100, 2).ValueAt(1), 9);
        Assert.Equal(100, new Tween(0, 100, 2, EasingKind.OutQuad).ValueAt(5), 9);
        Assert.Equal(7, new Tween(3, 7, 0).ValueAt(0));
    }

    [Theory]
    [InlineData(EasingKind.Linear)]
    [InlineData(EasingKind.OutQuad)]
    [InlineData(EasingKind.InOutCubic)]
    [InlineData(EasingKind.OutExpo)]
    [InlineData(EasingKind.OutBack)]
    [InlineData(EasingKind.OutElastic)]
    public void EveryCurveStartsAtZeroEndsExactlyAtOneAndHoldsOutOfRange(EasingKind kind)
    {
        Assert.Equal(0, Easing.Evaluate(kind, 0), 12);
        Assert.Equal(1.0, Easing.Evaluate(kind, 1));
        Assert.Equal(0, Easing.Evaluate(kind, -3), 12);
        Assert.Equal(1.0, Easing.Evaluate(kind, 4));
    }

    [Fact]
    public void CurveShapesMatchTheirDescriptions()
    {
        Assert.Equal(0.5, Easing.InOutCubic(0.5), 12);
        Assert.Equal(0.75, Easing.OutQuad(0.5), 12);

        var (peakT, peak) = Enumerable.Range(0, 1001).Select(i => i / 1000.0)
            .Select(t => (t, v: Easing.OutBack(t))).MaxBy(p => p.v);
        Assert.InRange(peak, 1.09, 1.11);
        Assert.InRange(peakT, 0.55, 0.61);

        Assert.True(Easing.OutElastic(0.2) > 1); // overshoots before settling
        Assert.True(double.IsNaN(Easing.Clamp01(double.NaN)));
        Assert.Equal(0.3, Easing.Evaluate((EasingKind)99, 0.3)); // unknown kind is Linear
    }
}
