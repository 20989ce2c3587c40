using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace TorraLix.Licensing;

// Composite hardware fingerprint binding one license to one machine.
// Inputs, joined with "|" and SHA-256 hashed together with a salt:
//
//   1. a hardware identity value read from HKLM
//   2. HKLM\...\MachineGuid                  — OS-install identity
//   3. Environment.MachineName
//   4. serial number of the system volume
//
// If none of them is available, MachineName + ProcessorCount is hashed instead.
// The result is emitted as uppercase hex (64 chars).
[SupportedOSPlatform("windows")]
public static class HardwareId
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string? rootPathName,
        StringBuilder? volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength, out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);

    public static string Current()
    {
        var signals = new[]
        {
            ReadRegistryValue("HARDWARE_ID_SUBKEY", "HARDWARE_ID_VALUE"),
            ReadRegistryValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "MachineGuid"),
            Environment.MachineName,
            ReadVolumeSerial(),
        };

        // Empty signals are dropped before joining, so a missing registry value shifts the
        // remaining fields rather than leaving an empty slot; the fingerprint changes whenever any
        // signal appears or disappears.
        var composite = string.Join("|", signals.Where(s => !string.IsNullOrEmpty(s)));

        // Only reached when every signal is empty, including MachineName.
        if (string.IsNullOrWhiteSpace(composite))
        {
            // Last-resort: hash MachineName + ProcessorCount only (deterministic across restarts).
            composite = $"{Environment.MachineName}|{Environment.ProcessorCount}";
        }

        // The salt is prepended, so changing its text changes every fingerprint and breaks
        // existing device bindings.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(HwidSalt + composite));
        return Convert.ToHexString(hash); // uppercase, 64 chars
    }

    private const string HwidSalt = "TORRALIX-HWID-v1|";

    private static string ReadRegistryValue(string subKeyPath, string valueName)
    {
        try
        {
            // Forcing the 64-bit view reads the same hive from 32-bit and 64-bit processes,
            // keeping the hash stable across builds.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(subKeyPath);

            // A missing key or value yields an empty string, which the join then skips.
            return key?.GetValue(valueName)?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ReadVolumeSerial()
    {
        try
        {
            // Query the volume that holds the system directory.
            var rootPath = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            // The serial is formatted as eight uppercase hex digits, e.g. 0x1A2B3C4D becomes
            // "1A2B3C4D".
            if (GetVolumeInformation(rootPath, null, 0, out var serial, out _, out _, null, 0))
                return serial.ToString("X8");
        }
        catch { }
        // A failed call or exception yields an empty string, never a partial value.
        return string.Empty;
    }
}
