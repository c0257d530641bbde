using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PrivaNia;

/// <summary>This PC's id: the lowercase hex SHA-256 of Windows' MachineGuid, or empty when it can't be read.</summary>
static class DeviceIdentity {
    public static string Current {
        get {
            try {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is not string guid || guid.Length == 0) return "";
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(guid))).ToLowerInvariant();
            } catch { return ""; }
        }
    }
}
