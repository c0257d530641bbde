using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PrivaNia;

/// <summary>Embedded mouse firmware for RP2350 boards in BOOT mode. Hash, BOOT identity and drive-root checks run before any copy.</summary>
static class RpBoard {
    public const string FirmwareName = "MelnelioUSB-RP2350-USB-A-Mouse-v12.uf2";
    /// <summary>
    /// Uppercase hex, because it is compared ordinally with Convert.ToHexString output, which is
    /// always uppercase; a lowercase value would never match.
    /// </summary>
    public const string FirmwareHash = "DE54A07C5D2BBE9BEB04B145A10EBBADB69804D06EA30C9469694D0C589B9F71";

    /// <summary>Reports whether a live RP HID interface identifies the expected CAFE/4005-4006 mouse runtime.</summary>
    public static bool RuntimeIdentity(string id) => Regex.IsMatch(id,
        """VID_CAFE&PID_400[56](?:&|\\|$)""", RegexOptions.IgnoreCase);

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfo { public uint Size; public Guid Class; public uint Instance; public nint Reserved; }
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint SetupDiGetClassDevsW(nint guid, nint enumerator, nint parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref DeviceInfo info);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(nint set, ref DeviceInfo info, uint prop, out uint type, byte[] data, uint size, out uint required);
    [DllImport("setupapi.dll")] private static extern bool SetupDiDestroyDeviceInfoList(nint set);
    /// <summary>Recognizes only the RP2350 BOOT label and its INFO_UF2 marker.</summary>
    public static bool IsBootInfo(string label, string info) =>
        label.Equals("RP2350", StringComparison.OrdinalIgnoreCase) &&
        info.Length <= 4096 &&
        info.Contains("UF2 Bootloader", StringComparison.OrdinalIgnoreCase) &&
        Regex.IsMatch(info, "(?im)^Board-ID:\\s*RP2350(?:[-\\s]|$)");

    /// <summary>Reads firmware from this assembly's embedded manifest resource, never a side-by-side file.</summary>
    public static byte[] Firmware() {
        using var stream = typeof(RpBoard).Assembly.GetManifestResourceStream("PrivaNia.Firmware")
            ?? throw new InvalidOperationException("Firmware missing");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        byte[] bytes = buffer.ToArray();
        // Length and SHA-256 must both match, so the embedded resource, this size and FirmwareHash
        // have to be replaced together.
        if (bytes.Length != 137728 || Convert.ToHexString(SHA256.HashData(bytes)) != FirmwareHash)
            throw new InvalidOperationException("Firmware integrity failed");
        return bytes;
    }

    /// <summary>Finds removable RP2350 drives whose INFO_UF2.TXT identifies the UF2 bootloader.</summary>
    public static string[] BootDrives() {
        var roots = new List<string>();
        foreach (var drive in DriveInfo.GetDrives()) {
            try {
                // IsReady is checked before VolumeLabel because the label of a drive that is not
                // ready cannot be read.
                if (drive.DriveType != DriveType.Removable || !drive.IsReady ||
                    !drive.VolumeLabel.Equals("RP2350", StringComparison.OrdinalIgnoreCase)) continue;
                string root = drive.RootDirectory.FullName;
                string info = Path.Combine(root, "INFO_UF2.TXT");
                // Read at most 4 KB before trusting anything. Windows reparse points are ignored outright.
                if (((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) || !File.Exists(info) ||
                    new FileInfo(info).Length > 4096 || (File.GetAttributes(info) & FileAttributes.ReparsePoint) != 0) continue;
                // The text read is held to 4096 characters again inside IsBootInfo.
                if (IsBootInfo(drive.VolumeLabel, File.ReadAllText(info))) roots.Add(root);
            } catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return roots.ToArray();
    }

    /// <summary>Copies only after the exact hash and BOOT drive root pass; a linked target is refused.</summary>
    public static async Task CopyFirmware(string root, byte[] bytes, CancellationToken token) {
        if (Convert.ToHexString(SHA256.HashData(bytes)) != FirmwareHash) throw new InvalidOperationException("Invalid firmware");
        // Drives are scanned again just before writing, so a board that left BOOT mode after
        // detection, or a different root, is refused.
        if (!BootDrives().Contains(root, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Board no longer in BOOT");
        string target = Path.Combine(root, FirmwareName);
        // Only an existing target is inspected; a plain existing file is overwritten by
        // FileMode.Create.
        if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Linked target refused");
        // FAT removal can turn off the device after the final bytes are flushed. Keep buffered data
        // exactly once and treat the inevitable IOException on that last close/dispose as success.
        int written = 0;
        try {
            using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.Read, 16384, FileOptions.Asynchronous);
            int offset = 0;
            while (offset < bytes.Length) {
                // Example: 137728 bytes are written as 8 chunks of 16384 plus a final chunk of
                // 6656.
                int size = Math.Min(16384, bytes.Length - offset);
                await output.WriteAsync(bytes.AsMemory(offset, size), token);
                offset += size;
                // written reaches bytes.Length only after the last chunk returns; the catch below
                // uses this to tell a complete write from a partial one.
                written = offset;
            }
            // An IOException before the final chunk completes is not caught and reaches the
            // caller.
            await output.FlushAsync(token);
        } catch (IOException) when (written == bytes.Length) {
            // Board accepted and rebooted; no second write to an unexpectedly removed FAT volume.
        }
    }

    /// <summary>Looks through present devices via SetupAPI for a hardware ID of the mouse runtime.</summary>
    public static bool Connected() {
        nint set = SetupDiGetClassDevsW(0, 0, 0, 0x00000006U);
        // An invalid handle means enumeration failed; report "not connected" instead of throwing.
        if (set == -1) return false;
        try {
            // Size must hold the struct size before enumeration, or SetupDiEnumDeviceInfo rejects
            // the call.
            var data = new DeviceInfo { Size = (uint)Marshal.SizeOf<DeviceInfo>() };
            var buffer = new byte[4096];
            // The loop ends when SetupDiEnumDeviceInfo returns false, at the end of the list or on
            // error.
            for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref data); index++)
                if (SetupDiGetDeviceRegistryPropertyW(set, ref data, 0x00000001U, out _, buffer, (uint)buffer.Length, out uint required) &&
                    RuntimeIdentity(Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(required, (uint)buffer.Length)))) return true;
            return false;
        } finally { SetupDiDestroyDeviceInfoList(set); }
    }
}
