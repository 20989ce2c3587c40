using System;
using System.Numerics;
using TorraLix.App.Diagnostics;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace TorraLix.App.Gpu.Fx;

/// <summary>
/// D3D11 GPU-effects pipeline. It owns its own shaders, vertex/constant buffers and (for bloom) its own offscreen render targets; the
/// caller hands it the render-target view to draw into.
///
/// <para><b>Pipelines shipped here.</b>
/// <list type="bullet">
///   <item>the glowing radial-falloff sprite pipeline: one quad per <see cref="GlowInstance"/>, an HLSL vertex+pixel shader pair with
///   additive blending, and a vertex buffer filled from a grow-only scratch array by one block copy.</item>
///   <item>an offscreen bloom pass: render the same glows into a half-resolution target, run a 9-tap separable Gaussian blur (two 1-D
///   passes, fullscreen-triangle vertex shader, no vertex buffer), then composite additively onto the target. Driven by
///   <see cref="BloomEnabled"/>/<see cref="BloomIntensity"/>.</item>
/// </list>
/// </para>
///
/// <para><b>Failure containment.</b> <see cref="Ready"/> is <c>false</c> after the constructor unless every fixed-size D3D11 resource
/// (shaders, input layout, state objects, constant buffer, sampler) was built; any failure leaves the pipeline inert. Bloom target
/// textures are built lazily per overlay size; on failure bloom latches off for that size until the size changes. Logging goes through
/// <see cref="MapLog"/>.
/// </para>
/// </summary>
public sealed class GpuFxPipeline : IDisposable
{
    /// <summary>One 6-vertex quad per instance (two triangles): 2 floats pos + 2 floats UV + packed ABGR color = 20 bytes per vertex.</summary>
    private const int Stride = 20;

    private readonly ID3D11Device _device;

    // ---- glowing quad pipeline (input: per-instance quads in NDC) ----
    private ID3D11VertexShader? _glowVs;
    private ID3D11PixelShader? _glowPs;
    private ID3D11InputLayout? _glowLayout;
    private ID3D11Buffer? _vbuf;           // grow-only: (re)created when a frame needs more verts than it holds
    private ID3D11BlendState? _additive;   // (One, One): additive blend — luminous, and stacking rings brighten where they overlap.
    private ID3D11RasterizerState? _raster; // solid fill, no cull
    private ID3D11DepthStencilState? _noDepth; // depth test off
    private int _vbufVerts;
    private Vtx[] _scratch = [];           // grow-only CPU staging, block-copied into _vbuf each frame

    // ---- fullscreen-blur pipeline (input: none — fullscreen triangle by vertex ID) ----
    private ID3D11VertexShader? _fsVs;
    private ID3D11PixelShader? _blurPs;
    private ID3D11PixelShader? _compositePs;
    private ID3D11Buffer? _cb;             // 16-byte constant buffer { float2 dir; float intensity; float pad; }
    private ID3D11SamplerState? _sampler;

    // ---- offscreen bloom targets (lazily sized to half the overlay viewport) ----
    private ID3D11Texture2D? _texA;        // half-res render target (SampleDescription(1,0) — single buffer, no resolve)
    private ID3D11Texture2D? _texB;        //   …and the second blur target
    private ID3D11RenderTargetView? _rtvA;
    private ID3D11RenderTargetView? _rtvB;
    private ID3D11ShaderResourceView? _srvA;
    private ID3D11ShaderResourceView? _srvB;
    private int _rtW, _rtH;
    private bool _ok;

    /// <summary>Per-tap spread multiplier, turned into a UV offset at blur time as <c>BlurSpread / _rtW</c> or <c>BlurSpread / _rtH</c>
    /// (see <see cref="BlurPass"/>): the 9-tap kernel's outer tap sits at ±3.2308 times that offset per axis.</summary>
    private const float BlurSpread = 0.6f;

    /// <summary>The glow shaders — plain HLSL, compiled at runtime via Vortice.D3DCompiler. The VS input matches <see cref="Vtx"/>:
    /// 8 bytes pos, 8 bytes UV, 4 bytes color. The PS emits premultiplied alpha (radial falloff × RGB).</summary>
    private const string GlowHlsl = @"
struct VSIn  { float2 pos : POSITION; float2 uv : TEXCOORD0; float4 col : COLOR0; };
struct PSIn  { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; float4 col : COLOR0; };
PSIn VSMain(VSIn i) { PSIn o; o.pos = float4(i.pos, 0.0, 1.0); o.uv = i.uv; o.col = i.col; return o; }
float4 PSMain(PSIn i) : SV_TARGET {
    float2 d = i.uv * 2.0 - 1.0;
    float  g = saturate(1.0 - dot(d, d));
    float  a = g * g * i.col.a;
    return float4(i.col.rgb * a, a);
}";

    /// <summary>The two fullscreen-triangle post passes share one vertex shader (no input assembler — UVs from SV_VertexID) and one
    /// constant buffer: the 9-tap Gaussian blur along a given direction, and the composite that scales the blurred result by the intensity.</summary>
    private const string PostHlsl = @"
struct FSOut { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };
FSOut FsVS(uint id : SV_VertexID) {
    FSOut o;
    float2 uv = float2((id << 1) & 2, id & 2);  // (0,0) (2,0) (0,2)
    o.uv = uv;
    o.pos = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
    return o;
}
Texture2D tex0 : register(t0);
SamplerState samp0 : register(s0);
cbuffer PostCB : register(b0) { float2 dir; float intensity; float pad; };
float4 BlurPS(FSOut i) : SV_TARGET {
    const float w0 = 0.2270270270, w1 = 0.3162162162, w2 = 0.0702702703;
    float2 o1 = dir * 1.3846153846;
    float2 o2 = dir * 3.2307692308;
    float4 c = tex0.Sample(samp0, i.uv) * w0;
    c += tex0.Sample(samp0, i.uv + o1) * w1;
    c += tex0.Sample(samp0, i.uv - o1) * w1;
    c += tex0.Sample(samp0, i.uv + o2) * w2;
    c += tex0.Sample(samp0, i.uv - o2) * w2;
    return c;
}
float4 CompositePS(FSOut i) : SV_TARGET {
    return tex0.Sample(samp0, i.uv) * intensity;  // additive blend (One,One) adds it onto the overlay
}";

    /// <summary>
    /// Bloom target size at which creation last failed; -1 after a successful build, so a later
    /// failure at any size is latched again.
    /// </summary>
    private int _bloomFailW;
    private int _bloomFailH;

    /// <summary>Bloom switch and strength, per instance. <see cref="RenderBloom"/> does nothing while bloom is disabled.</summary>
    public bool BloomEnabled { get; set; } = true;
    /// <summary>
    /// Composite scale before the pulse: at the default 0.18 the effective strength swings between
    /// about 0.137 and 0.18.
    /// </summary>
    public float BloomIntensity { get; set; } = 0.18f;

    public GpuFxPipeline(ID3D11Device device)
    {
        _device = device;
        try
        {
            // Checked before any GPU work because the input layout offsets (0, 8, 16), the
            // vertex-buffer stride and the block copy all assume exactly 20 bytes per Vtx; a
            // mismatch throws into the catch below and leaves the pipeline inert.
            if (System.Runtime.CompilerServices.Unsafe.SizeOf<Vtx>() != Stride)
                throw new InvalidOperationException($"Vtx size {System.Runtime.CompilerServices.Unsafe.SizeOf<Vtx>()} != stride {Stride}");

            // ---- glow pipeline ----
            var vsB = CompileOrThrow(GlowHlsl, "VSMain", "vs_4_0");
            var psB = CompileOrThrow(GlowHlsl, "PSMain", "ps_4_0");
            _glowVs = device.CreateVertexShader(vsB);
            _glowPs = device.CreatePixelShader(psB);
            var layoutDesc = new[]
            {
                new InputElementDescription("POSITION", 0, Format.R32G32_Float, 0,  0, InputClassification.PerVertexData, 0),
                new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 8,  0, InputClassification.PerVertexData, 0),
                new InputElementDescription("COLOR",    0, Format.R8G8B8A8_UNorm, 16, 0, InputClassification.PerVertexData, 0),
            };
            _glowLayout = device.CreateInputLayout(layoutDesc, vsB);
            // The vertex bytecode must outlive CreateInputLayout, which validates the layout
            // against its input signature, so it is disposed only here.
            vsB.Dispose(); psB.Dispose(); // the bytecode blobs are no longer needed once the shaders and layout exist

            // ---- post / bloom pipeline ----
            var fsVsB = CompileOrThrow(PostHlsl, "FsVS", "vs_4_0");
            var postBlurPsB = CompileOrThrow(PostHlsl, "BlurPS", "ps_4_0");
            var postCompositePsB = CompileOrThrow(PostHlsl, "CompositePS", "ps_4_0");
            _fsVs = device.CreateVertexShader(fsVsB);
            _blurPs = device.CreatePixelShader(postBlurPsB);
            _compositePs = device.CreatePixelShader(postCompositePsB);
            fsVsB.Dispose(); postBlurPsB.Dispose(); postCompositePsB.Dispose();

            // ---- state ----
            _additive = device.CreateBlendState(new BlendDescription(Blend.One, Blend.One, Blend.One, Blend.One)); // additive for color and alpha
            // No culling, so triangle winding never hides a quad.
            _raster = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid) { MultisampleEnable = false, ScissorEnable = false });
            _noDepth = device.CreateDepthStencilState(new DepthStencilDescription(false, DepthWriteMask.All, ComparisonFunction.Always));
            // 16 bytes matches the cbuffer and meets the D3D11 rule that constant buffer sizes are
            // multiples of 16.
            _cb = device.CreateBuffer(new BufferDescription(16, BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
            // Clamp addressing stops blur taps near an edge from sampling the opposite edge;
            // linear filtering also smooths the half-res upscale in the composite.
            _sampler = device.CreateSamplerState(new SamplerDescription(Filter.MinMagMipLinear, TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp, 0, 1, ComparisonFunction.Always, 0, 0));

            _ok = true;
        }
        catch (Exception ex) // expected setup failure — see class doc
        {
            // Construction never throws: resources built before the failure stay in their fields
            // and Dispose releases them, since every Release is null-conditional.
            MapLog.Error("gpu-fx", "GpuFxPipeline init failed; GPU effects disabled for this session.", ex);
            _ok = false;
        }
    }

    public bool Ready => _ok;

    private static Blob CompileOrThrow(string hlsl, string entry, string profile)
    {
        // The error blob can carry warnings even when bytecode was produced, so it is read and
        // disposed on both paths.
        Compiler.Compile(hlsl, entry, "gpufx", profile, out var bytecode, out var error);
        var detail = ReadBlobText(error);
        error?.Dispose();    // dispose only after the detail text has been read
        if (bytecode is null)
            throw new InvalidOperationException(GpuFxDiagnostics.ShaderCompileError(entry, profile, detail));
        return bytecode;
    }

    private static string? ReadBlobText(Blob? error)
    {
        if (error is null) return null;
        try
        {
            int len = (int)(uint)error.BufferSize;
            // Any failure reading the text yields null, so a missing detail never replaces the
            // compile error itself.
            return len > 0 ? System.Runtime.InteropServices.Marshal.PtrToStringAnsi(error.BufferPointer, len) : null;
        }
        catch { return null; }
    }

    // ---------------------- public render API ----------------------

    /// <summary>Animation clock in seconds, set by the caller; drives the bloom composite's slow sine breathe (see CompositePass).</summary>
    public float Time { get; set; }

    /// <summary>Draws one glow-quad batch into <paramref name="target"/> with additive blending. Does nothing when the pipeline is not
    /// ready, the batch is empty or the size is not positive.</summary>
    public void RenderGlows(ID3D11DeviceContext ctx, ID3D11RenderTargetView target, int width, int height, ReadOnlySpan<GlowInstance> glows)
    {
        // The size guard also keeps MakeVtx from dividing by zero.
        if (!_ok || glows.Length == 0 || width <= 0 || height <= 0) return;
        int verts = UploadGlowVerts(ctx, glows, width, height);
        SetTarget(ctx, target);
        DrawGlowGeometry(ctx, width, height, verts);
        // Leaves texture slot 0 empty for whatever draws next on this context.
        ctx.PSSetShaderResource(0, null);
    }

    /// <summary>Bloom pass: the glows render into the offscreen half-res target, are blurred with two 1-D 9-tap Gaussian passes, then
    /// composited additively (One,One) onto <paramref name="target"/>. Returns without drawing when bloom is disabled or its targets
    /// could not be built for this size.</summary>
    public void RenderBloom(ID3D11DeviceContext ctx, ID3D11RenderTargetView target, int width, int height, ReadOnlySpan<GlowInstance> glows)
    {
        if (!_ok || !BloomEnabled || glows.Length == 0 || width <= 0 || height <= 0) return;
        if (!EnsureBloomTargets(width, height)) return;

        // The batch is uploaded again here so bloom never depends on RenderGlows having run first.
        int verts = UploadGlowVerts(ctx, glows, width, height);

        // 1) Offscreen draw: glows (colored falloff circles) into the half-res target A.
        ctx.ClearRenderTargetView(_rtvA!, new Color4(0, 0, 0, 0));
        // The clear above is required: with additive blending, target A would otherwise accumulate
        // every earlier frame's glows.
        SetTarget(ctx, _rtvA!);
        // Positions are already in NDC, which is independent of viewport size, so the same
        // vertices land in the same place on the half-size target.
        DrawGlowGeometry(ctx, _rtW, _rtH, verts);

        // 2) Two 1-D Gaussian passes, A→B then B→A — a Gaussian is separable, so the pair equals one 2-D blur.
        BlurPass(ctx, _rtvB!, _srvA!, _rtW, _rtH, new Vector2(BlurSpread / _rtW, 0f));
        // The second pass writes into A, which the first pass read; SetTarget unbinds A as a
        // source first. At 960×540 the steps are 0.6/960 ≈ 0.000625 and 0.6/540 ≈ 0.00111 UV, i.e.
        // 0.6 texel, so the outer tap is about 1.94 texels out. The blur weights sum to 1, so
        // total brightness is kept.
        BlurPass(ctx, _rtvA!, _srvB!, _rtW, _rtH, new Vector2(0f, BlurSpread / _rtH));

        // 3) Additive composite back onto the overlay target at the full viewport.
        CompositePass(ctx, target, _srvA!, width, height);
        // The composite left A bound as t0; unbinding it lets the next frame bind A as a render
        // target without a read/write conflict.
        ctx.PSSetShaderResource(0, null);
    }

    // ------------------------- internals -------------------------

    /// <summary>Packs one 6-vertex quad per instance into the grow-only _scratch array, then block-copies the used span into _vbuf.</summary>
    private int UploadGlowVerts(ID3D11DeviceContext ctx, ReadOnlySpan<GlowInstance> glows, int width, int height)
    {
        int verts = glows.Length * 6;
        // Grows to the exact request and never shrinks; entries past verts are never copied.
        if (_scratch.Length < verts) _scratch = new Vtx[verts];
        int vi = 0;
        foreach (var g in glows)
        {
            float cx = g.Center.X, cy = g.Center.Y, r = g.Radius;
            float x0 = cx - r, x1 = cx + r, y0 = cy - r, y1 = cy + r;
            // NDC (-1..1, +y up) ← overlay pixels (0..width/height, +y down).
            var p0 = MakeVtx(x0, y0, 0f, 0f, g.ColorAbgr, width, height);
            var p1 = MakeVtx(x1, y0, 1f, 0f, g.ColorAbgr, width, height);
            var p2 = MakeVtx(x1, y1, 1f, 1f, g.ColorAbgr, width, height);
            var p3 = MakeVtx(x0, y1, 0f, 1f, g.ColorAbgr, width, height);
            // Two triangles p0-p1-p2 and p0-p2-p3 share the diagonal p0-p2; UV (0,0) is the quad's
            // top-left pixel corner.
            _scratch[vi++] = p0; _scratch[vi++] = p1; _scratch[vi++] = p2;
            _scratch[vi++] = p0; _scratch[vi++] = p2; _scratch[vi++] = p3;
        }

        EnsureVbuf(verts);
        // WriteDiscard hands back fresh memory, so all verts must be written on every call;
        // EnsureVbuf guarantees verts*Stride bytes fit.
        var map = ctx.Map(_vbuf!, 0, MapMode.WriteDiscard);
        // Block copy: contiguous `Vtx[]` → contiguous bytes, one memcpy.
        System.Runtime.CompilerServices.Unsafe.CopyBlockUnaligned(
            ref System.Runtime.InteropServices.MemoryMarshal.GetReference(map.AsSpan<byte>(verts * Stride)),
            ref System.Runtime.InteropServices.MemoryMarshal.GetReference(
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(_scratch.AsSpan(0, verts))),
            (uint)(verts * Stride));
        ctx.Unmap(_vbuf!, 0);
        return verts;
    }

    /// <summary>Draws the packed glow-quad batch (uploaded separately via <see cref="UploadGlowVerts"/>) at one viewport size into the
    /// target the caller has bound via <see cref="SetTarget"/>.</summary>
    private void DrawGlowGeometry(ID3D11DeviceContext ctx, int vpW, int vpH, int verts)
    {
        ctx.RSSetViewport(new Viewport(0, 0, vpW, vpH, 0f, 1f));
        ctx.OMSetBlendState(_additive!, new Color4(0, 0, 0, 0));
        ctx.OMSetDepthStencilState(_noDepth);
        ctx.RSSetState(_raster);
        ctx.IASetInputLayout(_glowLayout);
        ctx.IASetVertexBuffer(0, _vbuf!, Stride, 0);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_glowVs);
        ctx.PSSetShader(_glowPs);
        ctx.GSSetShader(null);
        ctx.Draw((uint)verts, 0);
    }

    /// <summary>One 1-D blur pass from <paramref name="src"/> into <paramref name="dst"/>, blending disabled.</summary>
    private void BlurPass(ID3D11DeviceContext ctx, ID3D11RenderTargetView dst, ID3D11ShaderResourceView src, int vpW, int vpH, Vector2 dir)
    {
        // BlurPS ignores intensity; 1 just fills the slot.
        WriteCb(ctx, dir, 1f);
        SetTarget(ctx, dst);
        ctx.RSSetViewport(new Viewport(0, 0, vpW, vpH, 0f, 1f));
        // A null blend state means plain overwrite, so each blur pass replaces its destination
        // rather than adding to it.
        ctx.OMSetBlendState(null, new Color4(0, 0, 0, 0));
        ctx.IASetInputLayout(null);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_fsVs);
        ctx.PSSetShader(_blurPs);
        ctx.GSSetShader(null);
        ctx.PSSetSampler(0, _sampler);
        ctx.PSSetConstantBuffer(0, _cb);
        ctx.PSSetShaderResource(0, src);
        ctx.Draw(3, 0);
    }

    /// <summary>Final additive composite onto the overlay target. Intensity breathes ±12% on a slow sine of <see cref="Time"/>; the
    /// additive blend accumulates it on the target rather than overwriting.</summary>
    private void CompositePass(ID3D11DeviceContext ctx, ID3D11RenderTargetView dst, ID3D11ShaderResourceView src, int vpW, int vpH)
    {
        // Ranges from 0.76 to 1.0 with a period of 2π/1.6 ≈ 3.9 seconds.
        float pulse = 0.88f + 0.12f * MathF.Sin(Time * 1.6f);
        WriteCb(ctx, Vector2.Zero, BloomIntensity * pulse);
        SetTarget(ctx, dst);
        ctx.RSSetViewport(new Viewport(0, 0, vpW, vpH, 0f, 1f));
        ctx.OMSetBlendState(_additive!, new Color4(0, 0, 0, 0));
        ctx.IASetInputLayout(null);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_fsVs);
        ctx.PSSetShader(_compositePs);
        ctx.GSSetShader(null);
        ctx.PSSetSampler(0, _sampler);
        ctx.PSSetConstantBuffer(0, _cb);
        ctx.PSSetShaderResource(0, src);
        ctx.Draw(3, 0);
    }

    private static void SetTarget(ID3D11DeviceContext ctx, ID3D11RenderTargetView rtv)
    {
        ctx.PSSetShaderResource(0, null); // detach any stale SRV — a texture can't be bound as source and destination at once
        ctx.OMSetRenderTargets(rtv, null);
    }

    private void WriteCb(ID3D11DeviceContext ctx, Vector2 dir, float intensity)
    {
        var map = ctx.Map(_cb!, 0, MapMode.WriteDiscard);
        var span = map.AsSpan<float>(4); // {dirX, dirY, intensity, pad} — _cb is always 16 bytes (matches the HLSL cbuffer exactly)
        span[0] = dir.X; span[1] = dir.Y; span[2] = intensity; span[3] = 0f;
        ctx.Unmap(_cb!, 0);
    }

    private bool EnsureBloomTargets(int width, int height)
    {
        // Half size, at least 1: 1920×1080 gives 960×540; a width of 1 gives 1, not 0.
        int w = Math.Max(1, width / 2), h = Math.Max(1, height / 2);
        var action = GpuFxDiagnostics.DecideBloomTargets(_texA is not null, w, h, _rtW, _rtH, _bloomFailW, _bloomFailH);
        if (action == GpuFxDiagnostics.BloomAction.UseExisting) return true;
        // Any other action falls through and rebuilds both targets at w×h.
        if (action == GpuFxDiagnostics.BloomAction.SkipLatched) return false;

        DisposeBloomTargets();
        try
        {
            var texDesc = new Texture2DDescription
            {
                Format = Format.R8G8B8A8_UNorm, Width = (uint)w, Height = (uint)h, ArraySize = 1, MipLevels = 1,
                SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource, Usage = ResourceUsage.Default,
                CPUAccessFlags = CpuAccessFlags.None, MiscFlags = ResourceOptionFlags.None,
            };
            _texA = _device.CreateTexture2D(texDesc);
            _texB = _device.CreateTexture2D(texDesc);
            _rtvA = _device.CreateRenderTargetView(_texA);
            _rtvB = _device.CreateRenderTargetView(_texB);
            _srvA = _device.CreateShaderResourceView(_texA);
            _srvB = _device.CreateShaderResourceView(_texB);
            // Clears the failure latch.
            _rtW = w; _rtH = h; _bloomFailW = _bloomFailH = -1;
            return true;
        }
        catch (Exception ex) // plain RenderGlows still works on a bloom-target miss — see class doc
        {
            MapLog.Error("gpu-fx", "Bloom target creation failed; bloom disabled this size (latched until resize).", ex);
            DisposeBloomTargets();
            _bloomFailW = w; _bloomFailH = h;
            return false;
        }
    }

    private static Vtx MakeVtx(float sx, float sy, float u, float v, uint col, int w, int h)
    {
        // Example: at 800×600, pixel (200, 150) maps to NDC (-0.5, 0.5); y is flipped because
        // pixels grow downward and NDC grows upward.
        return new Vtx { Pos = new Vector2(sx / w * 2f - 1f, 1f - sy / h * 2f), Uv = new Vector2(u, v), Col = col };
    }

    private void EnsureVbuf(int verts)
    {
        if (_vbuf is not null && _vbufVerts >= verts) return;
        _vbuf?.Dispose();
        // At least 256 vertices (5120 bytes), enough for 42 quads; above that it is sized to the
        // exact request.
        _vbufVerts = Math.Max(verts, 256);
        _vbuf = _device.CreateBuffer(new BufferDescription((uint)(_vbufVerts * Stride), BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
    }

    private void DisposeBloomTargets()
    {
        // Views are released before the textures they reference; _rtW/_rtH return to 0 so no stale
        // size remains.
        _srvA?.Release(); _srvB?.Release(); _rtvA?.Release(); _rtvB?.Release(); _texA?.Release(); _texB?.Release();
        _srvA = _srvB = null; _rtvA = _rtvB = null; _texA = _texB = null; _rtW = _rtH = 0;
    }

    public void Dispose()
    {
        DisposeBloomTargets();
        _sampler?.Release(); _cb?.Release();
        _compositePs?.Release(); _blurPs?.Release(); _fsVs?.Release();
        _vbuf?.Release();
        _additive?.Release(); _raster?.Release(); _noDepth?.Release();
        _glowLayout?.Release(); _glowPs?.Release(); _glowVs?.Release();
    }

    /// <summary>One quad vertex: POSITION (2 floats) + TEXCOORD0 (2 floats) + packed COLOR (u32) — stride 20 (8 + 8 + 4, no padding).</summary>
    private struct Vtx
    {
        public Vector2 Pos;
        public Vector2 Uv;
        /// <summary>
        /// Packed ABGR read as R8G8B8A8_UNorm: on a little-endian host the low byte, R, comes first
        /// in memory, matching the format's byte order.
        /// </summary>
        public uint Col;
    }

}
