// Stand-in for iText 7 (not served by any registry here): detached CMS signing of a PDF, done
// with iTextSharp's PdfStamper.CreateSignature and PdfPkcs7.
using iText.Kernel.Pdf;
using iText.Pdfa;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TS = iTextSharp.text.pdf;

namespace iText.Signatures;

/// <summary>CRL and OCSP data are not embedded by this stand-in; callers pass null.</summary>
public interface ICrlClient { }

public interface IOcspClient { }

public class PdfSigner
{
    public enum CryptoStandard
    {
        /// <summary>adbe.pkcs7.detached</summary>
        CMS,
    }

    private readonly TS.PdfStamper stamper;
    private readonly PdfADocument document;
    private readonly PdfSignatureAppearance appearance = new();
    private string fieldName;

    /// <summary>
    /// Prepares signing of the reader's document into the stream. GetDocument() is the document
    /// whose changes go into the signed revision.
    /// </summary>
    public PdfSigner(PdfReader reader, Stream outputStream, StampingProperties properties)
    {
        PdfDocument.CheckAppendable(reader.Reader, properties.Append);
        stamper = TS.PdfStamper.CreateSignature(reader.Reader, outputStream, '\0', null, properties.Append);
        document = new PdfADocument(reader.Reader, stamper);
    }

    public PdfDocument GetDocument() => document;

    public void SetFieldName(string fieldName) => this.fieldName = fieldName;

    public PdfSignatureAppearance GetSignatureAppearance() => appearance;

    /// <summary>
    /// Signs in a new invisible field: a detached CMS (adbe.pkcs7.detached) over the byte
    /// ranges, signed by externalSignature, with the time-stamp token from tsaClient (if any) as
    /// an unsigned attribute. Writes and closes the output. estimatedSize 0 picks a size.
    /// </summary>
    public void SignDetached(IExternalSignature externalSignature, X509Certificate[] chain,
        ICollection<ICrlClient> crlList, IOcspClient ocspClient, ITSAClient tsaClient,
        int estimatedSize, CryptoStandard sigtype)
    {
        if (estimatedSize == 0)
        {
            estimatedSize = 8192 + chain.Sum(c => c.GetEncoded().Length)
                + (tsaClient == null ? 0 : tsaClient.GetTokenSizeEstimate() + 96);
        }

        var sap = stamper.SignatureAppearance;
        sap.Reason = appearance.Reason;
        sap.Location = appearance.Location;
        sap.SetVisibleSignature(new iTextSharp.text.Rectangle(0, 0, 0, 0), 1, fieldName ?? sap.GetNewSigName());
        sap.SetCrypto(null, chain, null, null);
        sap.CryptoDictionary = new TS.PdfSignature(TS.PdfName.AdobePpklite, TS.PdfName.AdbePkcs7Detached)
        {
            Reason = appearance.Reason,
            Location = appearance.Location,
            Date = new TS.PdfDate(sap.SignDate),
        };
        sap.PreClose(new System.util.NullValueDictionary<TS.PdfName, int>
        {
            [TS.PdfName.Contents] = estimatedSize * 2 + 2,
        });

        string hashAlgorithm = externalSignature.GetHashAlgorithm();
        var digest = DigestUtilities.GetDigest(hashAlgorithm);
        using (var range = sap.RangeStream)
        {
            var buffer = new byte[8192];
            int n;
            while ((n = range.Read(buffer, 0, buffer.Length)) > 0)
            {
                digest.BlockUpdate(buffer, 0, n);
            }
        }
        byte[] hash = DigestUtilities.DoFinal(digest);

        var pkcs7 = new TS.PdfPkcs7(null, chain, null, hashAlgorithm, false);
        byte[] attributes = pkcs7.GetAuthenticatedAttributeBytes(hash, null, null, iTextSharp.text.pdf.security.CryptoStandard.Cms);
        byte[] signature = externalSignature.Sign(attributes);
        pkcs7.SetExternalDigest(signature, null, externalSignature.GetEncryptionAlgorithm());
        byte[] encoded = pkcs7.GetEncodedPkcs7(hash, tsaClient == null ? null : new TsaAdapter(tsaClient, signature),
            null, null, iTextSharp.text.pdf.security.CryptoStandard.Cms);
        if (encoded.Length > estimatedSize)
        {
            throw new IOException($"Not enough space for the signature: {encoded.Length} > {estimatedSize} bytes.");
        }

        var contents = new byte[estimatedSize];
        Array.Copy(encoded, contents, encoded.Length);
        var update = new TS.PdfDictionary();
        update.Put(TS.PdfName.Contents, new TS.PdfString(contents).SetHexWriting(true));
        sap.Close(update);
    }

    /// <summary>
    /// iTextSharp asks its time-stamp client for a token over SHA-1(signature); the RFC 3161
    /// signature time-stamp wants the signature hashed with the client's own digest, so the
    /// imprint is recomputed here.
    /// </summary>
    private sealed class TsaAdapter : TS.ITsaClient
    {
        private readonly ITSAClient client;
        private readonly byte[] signature;

        public TsaAdapter(ITSAClient client, byte[] signature)
        {
            this.client = client;
            this.signature = signature;
        }

        public byte[] GetTimeStampToken(TS.PdfPkcs7 caller, byte[] imprint)
        {
            var digest = client.GetMessageDigest();
            digest.BlockUpdate(signature, 0, signature.Length);
            return client.GetTimeStampToken(DigestUtilities.DoFinal(digest));
        }

        public int GetTokenSizeEstimate() => client.GetTokenSizeEstimate();
    }
}

/// <summary>Reason and location of the signature dictionary.</summary>
public class PdfSignatureAppearance
{
    internal string Reason, Location;

    public PdfSignatureAppearance SetReason(string reason)
    {
        Reason = reason;
        return this;
    }

    public PdfSignatureAppearance SetLocation(string location)
    {
        Location = location;
        return this;
    }
}
