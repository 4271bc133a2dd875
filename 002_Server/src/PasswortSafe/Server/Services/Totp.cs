using System.Security.Cryptography;
using PasswortSafe.Server.Data;

namespace PasswortSafe.Server.Services;

/// <summary>Zeitbasierte Einmal-Codes nach RFC 6238 (HMAC-SHA1, 30 s, 6 Stellen).</summary>
public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>Prüft den Code im Fenster ±window Zeitschritte.</summary>
    public static bool Verify(string? secret, string? code, int window)
    {
        // A missing secret or code is rejected before any computation.
        if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(code)) return false;
        var key = Base32Decode(secret);
        // Time steps are 30 seconds counted from the Unix epoch.
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        // Spaces are removed, so "123 456" matches "123456".
        var given = code.Replace(" ", "").Trim();
        // A window of 1 accepts the previous, the current and the next step, about 90 seconds in
        // all.
        for (var i = -window; i <= window; i++)
            if (CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(Compute(key, step + i)), System.Text.Encoding.ASCII.GetBytes(given)))
                return true;
        return false;
    }

    public static string Compute(byte[] key, long step)
    {
        var counter = BitConverter.GetBytes(step);
        // The counter must be 8 bytes big-endian, so it is reversed on little-endian machines.
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        // The low 4 bits of the last byte choose an offset from 0 to 15. offset + 3 is at most 18
        // and stays within the 20-byte SHA-1 hash.
        var offset = hash[^1] & 0x0F;
        // Masking the top bit keeps the 31-bit value non-negative before the modulo.
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        // D6 pads with leading zeros, so 42 becomes "000042".
        return (value % 1_000_000).ToString("D6");
    }

    public static string Base32Encode(byte[] data)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0, bits = 0, buffer = 0; i < data.Length; i++)
        {
            buffer = (buffer << 8) | data[i]; bits += 8;
            // Only the low "bits" bits of the buffer are still needed, so older bits pushed out of
            // the int do not matter.
            while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
            // The last partial group is padded on the right with zero bits, and no "=" is added.
            // 20 bytes make 160 bits, which is exactly 32 characters.
            if (i == data.Length - 1 && bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        }
        return sb.ToString();
    }

    public static byte[] Base32Decode(string text)
    {
        var result = new List<byte>();
        int buffer = 0, bits = 0;
        // Case is ignored and trailing "=" is removed. Characters outside the alphabet are skipped
        // in the loop.
        foreach (var c in text.Trim().TrimEnd('=').ToUpperInvariant())
        {
            var v = Alphabet.IndexOf(c);
            if (v < 0) continue;
            buffer = (buffer << 5) | v; bits += 5;
            // Fewer than 8 bits left over at the end are dropped.
            if (bits >= 8) { result.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return result.ToArray();
    }
}

/// <summary>Zwei-Faktor-Anmeldung per Authenticator-App.</summary>
public class TotpService(AppDbContext db)
{
    /// <summary>
    /// 20 random bytes give a 32-character Base32 secret with no padding.
    /// </summary>
    public static string GenerateSecret() => Totp.Base32Encode(RandomNumberGenerator.GetBytes(20));

    /// <summary>
    /// Codes are accepted one 30-second step early or late.
    /// </summary>
    public static bool Verify(string? secret, string? code) => Totp.Verify(secret, code, 1);

    /// <summary>
    /// Issuer and email are escaped. The Base32 secret holds only letters and the digits 2–7, so it
    /// needs no escaping.
    /// </summary>
    public static string ProvisioningUri(string email, string secret, string issuer) =>
        $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(email)}?secret={secret}&issuer={Uri.EscapeDataString(issuer)}&digits=6&period=30";

    /// <summary>Beim Start: jedes Konto ohne 2FA-Schlüssel erhält einen.</summary>
    public void EnsureKey()
    {
        foreach (var user in db.Users.Where(u => u.TwoFactorSecret == "").ToList())
            user.TwoFactorSecret = GenerateSecret();
        // All newly assigned secrets are saved in one call.
        db.SaveChanges();
    }
}
