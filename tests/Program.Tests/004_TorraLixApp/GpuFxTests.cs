using System.Diagnostics;
using System.Numerics;
using TorraLix.App.Gpu.Fx;
using static TorraLix.App.Gpu.Fx.GpuFxDiagnostics;

namespace Program.Tests.App;

public class GpuFxTests
{
    [Theory]
    [InlineData(true, 960, 540, 960, 540, -1, -1, nameof(BloomAction.UseExisting))]
    [InlineData(false, 960, 540, 0, 0, 0, 0, nameof(BloomAction.Build))] // first use: 0×0 never latches
    [InlineData(true, 480, 270, 960, 540, -1, -1, nameof(BloomAction.Build))] // resized
    [InlineData(false, 960, 540, 0, 0, 960, 540, nameof(BloomAction.SkipLatched))]
    [InlineData(false, 480, 270, 0, 0, 960, 540, nameof(BloomAction.Build))] // a new size clears the latch
    public void BloomTargetsAreKeptSkippedWhileLatchedOrBuilt(
        bool have, int w, int h, int rtW, int rtH, int failW, int failH, string expected)
        => Assert.Equal(expected, DecideBloomTargets(have, w, h, rtW, rtH, failW, failH).ToString());

    [Fact]
    public void ShaderCompileErrorNamesEntryAndProfileAndAppendsTrimmedDetail()
    {
        Assert.Equal("HLSL compile failed: PSMain (ps_4_0): error X3000: bad",
            ShaderCompileError("PSMain", "ps_4_0", "  error X3000: bad\r\n"));
        Assert.Equal("HLSL compile failed: VSMain (vs_4_0)", ShaderCompileError("VSMain", "vs_4_0", null));
        Assert.Equal("HLSL compile failed: VSMain (vs_4_0)", ShaderCompileError("VSMain", "vs_4_0", " \n"));
    }

    [Fact]
    public void WithoutD3D11ThePipelineStaysInertAndLogsOnceEvenIfTheLogFails()
    {
        var log = new StringWriter();
        var capture = new TextWriterTraceListener(log);
        var broken = new BrokenListener();
        Trace.Listeners.Add(capture);
        Trace.Listeners.Add(broken);
        try
        {
            using var fx = new GpuFxPipeline(null!);
            capture.Flush();

            Assert.False(fx.Ready);
            var line = Assert.Single(log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.Contains("ERROR [gpu-fx] GpuFxPipeline init failed; GPU effects disabled for this session.", line);
            Assert.Contains(nameof(DllNotFoundException), line);

            GlowInstance[] glows = [new(new Vector2(10, 10), 5, 0xFF0000FF)];
            fx.RenderGlows(null!, null!, 800, 600, glows);
            fx.RenderBloom(null!, null!, 800, 600, glows);
        }
        finally
        {
            Trace.Listeners.Remove(capture);
            Trace.Listeners.Remove(broken);
        }
    }

    sealed class BrokenListener : TraceListener
    {
        public override void Write(string? message) => throw new IOException("log sink gone");
        public override void WriteLine(string? message) => throw new IOException("log sink gone");
    }
}
