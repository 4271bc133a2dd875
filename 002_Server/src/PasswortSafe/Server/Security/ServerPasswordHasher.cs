/*
 * Hashes passwords with salted PBKDF2-SHA256 as "iterations.salt.hash". Verify re-derives the key
 * using the stored iteration count and hash length, so stored hashes with other parameters still
 * verify.
 */
using System.Security.Cryptography;
namespace PasswortSafe.Server.Security;
public class ServerPasswordHasher
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 210_000;

    public string Hash(string input)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(input, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(key)}";
    }

    public bool Verify(string input, string stored)
    {
        var parts = stored.Split('.', 3);
        if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations)) return false;
        var salt = Convert.FromBase64String(parts[1]);
        var expected = Convert.FromBase64String(parts[2]);
        var actual = Rfc2898DeriveBytes.Pbkdf2(input, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        // The constant-time comparison keeps timing independent of how many leading bytes match.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
