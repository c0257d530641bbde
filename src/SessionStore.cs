/*
 * Keeps one remembered sign-in session as JSON encrypted with Windows DPAPI in CurrentUser scope,
 * using a fixed purpose string as extra entropy. Load and Save apply the same Valid check, so a
 * session is only written if it would read back as valid. Load turns every failure into null,
 * while Save throws on an invalid value.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrivaNia;

sealed record RememberedSession(string Token, long ExpiresAt, string Email, string Locale);

/// <summary>Opaque, protected session only: DPAPI CurrentUser plus strict backend-token shape/expiry/locale/email validation. Never stores or returns a password.</summary>
sealed class SessionStore {
    /// <summary>
    /// The same entropy bytes are required by Protect and Unprotect. Files written with different
    /// bytes fail to decrypt, and Load then returns null.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("ElveVio.account-session.v1.service.example");
    private readonly string file;
    public SessionStore(string file) => this.file = file;

    /// <summary>A bad, expired or tampered file yields no session.</summary>
    public RememberedSession? Load() {
        try {
            // The 16 KB cap is checked before any bytes are read or decrypted.
            if (!File.Exists(file) || new FileInfo(file).Length > 16 * 1024) return null;
            byte[] protectedBytes = File.ReadAllBytes(file);
            byte[] clear = ProtectedData.Unprotect(protectedBytes, Purpose, DataProtectionScope.CurrentUser);
            try {
                var value = JsonSerializer.Deserialize<RememberedSession>(clear);
                // A JSON literal null deserializes to null and is rejected here. The decrypted
                // buffer is zeroed whether or not validation passes.
                return value is not null && Valid(value) ? value : null;
            } finally { CryptographicOperations.ZeroMemory(clear); }
        } catch { return null; }
    }

    /// <summary>
    /// Expiry must be later than now but no more than 8 days ahead, in Unix milliseconds. For
    /// example, a token expiring 9 days out is rejected even if its shape is valid.
    /// </summary>
    private static bool Valid(RememberedSession s) =>
        Regex.IsMatch(s.Token ?? "", "^[a-f0-9]{64}$") &&
        s.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() &&
        s.ExpiresAt <= DateTimeOffset.UtcNow.AddDays(8).ToUnixTimeMilliseconds() &&
        new[] { "fr", "en", "es", "ru" }.Contains(s.Locale) &&
        s.Email.Length <= 254;

    /// <summary>Atomic fail-closed write of the backend session only.</summary>
    public void Save(RememberedSession value) {
        if (!Valid(value)) throw new InvalidOperationException("Invalid saved session");
        byte[] clear = JsonSerializer.SerializeToUtf8Bytes(value);
        try {
            byte[] encrypted = ProtectedData.Protect(clear, Purpose, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Bytes go to a temporary file that File.Move then uses to overwrite the target. A
            // crash during the write leaves the previous session file intact.
            string temp = file + ".tmp";
            File.WriteAllBytes(temp, encrypted);
            File.Move(temp, file, true);
        } finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public void Forget() { if (File.Exists(file)) File.Delete(file); }
}
