using System.Security.Cryptography;
using System.Text;

namespace WatermarkDesktop.Models;

/// <summary>
/// The template files' format: AES over the JSON text, keyed by SHA-256 of the file key, the IV first, all in Base64.
/// </summary>
public static class Cipher
{
    public static string Encrypt(string plain, string key)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        var data = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. data]);
    }

    public static string Decrypt(string cipher, string key)
    {
        var bytes = Convert.FromBase64String(cipher.Trim());
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
    }
}
