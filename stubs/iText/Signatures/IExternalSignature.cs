// Stand-in for iText 7 (not served by any registry here): the signing interface that
// PdfSigner.SignDetached calls. See README, "Stand-ins".
namespace iText.Signatures;

public interface IExternalSignature
{
    /// <summary>Digest name, such as "SHA-256".</summary>
    string GetHashAlgorithm();

    /// <summary>Key algorithm, such as "RSA".</summary>
    string GetEncryptionAlgorithm();

    /// <summary>Signs the message (hashing it with GetHashAlgorithm()).</summary>
    byte[] Sign(byte[] message);
}
