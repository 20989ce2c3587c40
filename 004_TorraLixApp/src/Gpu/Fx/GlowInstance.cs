using System.Numerics;

namespace TorraLix.App.Gpu.Fx;

/// <summary>
/// One glow for <see cref="GpuFxPipeline"/>: centre and radius in overlay pixels (y down), and the
/// colour packed 0xAABBGGRR (R in the low byte), read by the shader as R8G8B8A8_UNorm.
/// </summary>
public readonly record struct GlowInstance(Vector2 Center, float Radius, uint ColorAbgr);
