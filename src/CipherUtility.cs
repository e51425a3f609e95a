using System;
using System.Security.Cryptography;
using System.Text;

namespace Gardatra.Updater.Common;

/// <summary>
/// Symmetric AES encoding of texts (the passwords of stored connection strings): the key and the
/// IV are derived from the password and the salt (at least 8 characters), the result is Base64.
/// </summary>
public static class CipherUtility
{
    private const int Iterations = 1000;

    public static string Encrypt(string text, string password, string salt)
    {
        using Aes aes = CreateAes(password, salt);
        byte[] plain = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(aes.EncryptCbc(plain, aes.IV));
    }

    public static string Decrypt(string text, string password, string salt)
    {
        using Aes aes = CreateAes(password, salt);
        byte[] cipher = Convert.FromBase64String(text);
        return Encoding.UTF8.GetString(aes.DecryptCbc(cipher, aes.IV));
    }

    private static Aes CreateAes(string password, string salt)
    {
        byte[] saltBytes = Encoding.UTF8.GetBytes(salt);
        if (saltBytes.Length < 8)
            throw new ArgumentException("The salt must be at least 8 characters long.", nameof(salt));

        // 32 bytes of key and 16 bytes of IV from one derivation.
        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(password, saltBytes, Iterations, HashAlgorithmName.SHA256, 48);
        Aes aes = Aes.Create();
        aes.Key = derived[..32];
        aes.IV = derived[32..];
        return aes;
    }
}
