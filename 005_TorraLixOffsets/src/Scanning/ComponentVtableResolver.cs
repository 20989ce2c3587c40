using System.Buffers.Binary;
using System.Text;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;

namespace TorraLix.Offsets.Scanning;

public readonly record struct ComponentVtable(nint Address);

/// <summary>
/// Finds a component's vtable in the game module by its type name through the module's C++ type
/// information, and falls back to module base + the built-in RVA when that fails.
/// </summary>
public static class ComponentVtableResolver
{
    private const int ChunkBytes = 1 << 20;

    /// <summary>A null module gives address 0, which no component matches.</summary>
    public static ComponentVtable ResolveOrFallback(
        ProcessMemoryReader reader,
        ProcessInfo? module,
        string componentTypeName,
        int fallbackRva)
    {
        if (module is null)
        {
            return new ComponentVtable(nint.Zero);
        }

        var image = ReadModule(reader, module);
        return new ComponentVtable(TryFindVtable(image, module.BaseAddress, componentTypeName, out var vtable)
            ? vtable
            : module.BaseAddress + fallbackRva);
    }

    /// <summary>
    /// The type descriptor holds the decorated name ".?AV&lt;name&gt;@@" 16 bytes in. The primary
    /// complete-object locator (signature 1, offset 0) names the descriptor and itself by RVA, and
    /// the 8 bytes just before the vtable hold the locator's address.
    /// </summary>
    internal static bool TryFindVtable(byte[] image, nint moduleBase, string typeName, out nint vtable)
    {
        vtable = nint.Zero;
        var name = Encoding.ASCII.GetBytes($".?AV{typeName}@@\0");
        var nameAt = image.AsSpan().IndexOf(name);
        if (nameAt < 16)
        {
            return false;
        }

        var descriptorRva = nameAt - 16;
        Span<byte> descriptorNeedle = stackalloc byte[4];
        Span<byte> locatorNeedle = stackalloc byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(descriptorNeedle, descriptorRva);
        for (var at = 12; (at = IndexOf(image, descriptorNeedle, at)) >= 0; at++)
        {
            var locatorRva = at - 12;
            if (locatorRva % 4 != 0
                || at + 12 > image.Length
                || BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(locatorRva)) != 1
                || BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(locatorRva + 4)) != 0
                || BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(locatorRva + 20)) != locatorRva)
            {
                continue;
            }

            BinaryPrimitives.WriteInt64LittleEndian(locatorNeedle, moduleBase + locatorRva);
            for (var slot = 0; (slot = IndexOf(image, locatorNeedle, slot)) >= 0; slot++)
            {
                if (slot % 8 == 0)
                {
                    vtable = moduleBase + slot + 8;
                    return true;
                }
            }
        }

        return false;
    }

    private static int IndexOf(byte[] image, ReadOnlySpan<byte> needle, int start)
    {
        if (start >= image.Length)
        {
            return -1;
        }

        var found = image.AsSpan(start).IndexOf(needle);
        return found < 0 ? -1 : start + found;
    }

    /// <summary>Unreadable chunks stay zero.</summary>
    private static byte[] ReadModule(ProcessMemoryReader reader, ProcessInfo module)
    {
        var image = new byte[Math.Max(0, module.ModuleSize)];
        for (var offset = 0; offset < image.Length; offset += ChunkBytes)
        {
            var length = Math.Min(ChunkBytes, image.Length - offset);
            if (reader.TryReadBytesPartial(module.BaseAddress + offset, length, out var bytes, out _))
            {
                bytes.CopyTo(image, offset);
            }
        }

        return image;
    }
}
