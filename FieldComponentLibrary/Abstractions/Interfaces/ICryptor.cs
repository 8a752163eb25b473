namespace Ellera.FieldComponentLibrary.Abstractions.Interfaces;

/// <summary>
/// Symmetric encryption of text with the device's file encryption key.
/// </summary>
public interface ICryptor
{
    string Encrypt(string plainText);

    string Decrypt(string cipherText);

    byte[] GenerateKey();
}
