/*
 * Encrypts strings with Windows DPAPI for the current user plus fixed entropy and stores them as
 * Base64; Unprotect reverses this. Null or empty input becomes an empty string either way.
 */
using System.Security.Cryptography;
using System.Text;
using BraneLio.Core.Services;

namespace BraneLio;

public sealed class DpapiSecretProtector : ISecretProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BraneLio.v4");

    public string Protect(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return "";
        var bytes = Encoding.UTF8.GetBytes(plaintext);
        var cipher = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }

    public string Unprotect(string protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue)) return "";
        try
        {
            var cipher = Convert.FromBase64String(protectedValue);
            // Only the same Windows user with the same Entropy bytes can decrypt; bad Base64 and
            // failed decryption both land in the catch.
            var bytes = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return "";   // corrupted / moved between users
        }
    }
}
