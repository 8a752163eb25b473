using System.Security.Cryptography;
using System.Text;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;

namespace Ellera.FieldComponentLibrary.Abstractions.Services;

/// <summary>
/// AES encryption of text with the device's resilient file encryption key. The key is asked for on
/// each call through <paramref name="getKeyAsync" />, which lets the key's keeper use this class to
/// generate keys without a construction cycle. Cipher text is Base64 of the IV followed by the
/// encrypted UTF-8 bytes.
/// </summary>
public class Cryptor(Func<CancellationToken, Task<byte[]?>> getKeyAsync) : ICryptor
{
    public string Encrypt(string plainText)
    {
        using var aes = CreateAes();
        var encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. encrypted]);
    }

    public string Decrypt(string cipherText)
    {
        var data = Convert.FromBase64String(cipherText);
        using var aes = CreateAes();
        var ivLength = aes.BlockSize / 8;
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength)));
    }

    public byte[] GenerateKey() => RandomNumberGenerator.GetBytes(32);

    private Aes CreateAes()
    {
        var aes = Aes.Create();
        aes.Key = getKeyAsync(CancellationToken.None).GetAwaiter().GetResult()
                  ?? throw new CryptographicException("The file encryption key is not available.");
        return aes;
    }
}
