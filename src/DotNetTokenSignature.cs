using System.Security.Cryptography;
using iText.Signatures;

namespace DravaTo;

/// <summary>
/// Signs through a .NET RSA key (the token's), so the PIN prompt comes from the token's own
/// provider when the key is used.
/// </summary>
public class DotNetTokenSignature : IExternalSignature
{
    private readonly RSA _key;
    private readonly string _hashAlgorithm;

    public DotNetTokenSignature(RSA key, string hashAlgorithm)
    {
        _key = key;
        _hashAlgorithm = hashAlgorithm;
    }

    public string GetHashAlgorithm() => _hashAlgorithm;

    public string GetEncryptionAlgorithm() => "RSA";

    public byte[] Sign(byte[] message)
    {
        // "SHA-256" -> SHA256, the name HashAlgorithmName expects.
        var name = new HashAlgorithmName(_hashAlgorithm.Replace("-", "").ToUpperInvariant());
        return _key.SignData(message, name, RSASignaturePadding.Pkcs1);
    }
}
