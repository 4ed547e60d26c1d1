// Stand-in for iText 7 (not served by any registry here): reading the signatures of a PDF
// through iTextSharp's AcroFields.
using iText.Kernel.Pdf;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using TS = iTextSharp.text.pdf;

namespace iText.Signatures;

public class SignatureUtil
{
    private readonly TS.AcroFields fields;

    public SignatureUtil(PdfDocument document) => fields = document.Reader.AcroFields;

    /// <summary>Names of the signed signature fields.</summary>
    public IList<string> GetSignatureNames() => fields.GetSignatureNames();

    public int GetTotalRevisions() => fields.TotalRevisions;

    /// <summary>The revision (1-based) that the named signature covers.</summary>
    public int GetRevision(string field) => fields.GetRevision(field);

    /// <summary>Whether the signature's byte range reaches the end of the file.</summary>
    public bool SignatureCoversWholeDocument(string name) => fields.SignatureCoversWholeDocument(name);

    public PdfPKCS7 ReadSignatureData(string signatureFieldName) => new(fields.VerifySignature(signatureFieldName));
}

/// <summary>The CMS container of a signature, as read from the PDF.</summary>
public class PdfPKCS7
{
    private readonly TS.PdfPkcs7 pkcs7;

    internal PdfPKCS7(TS.PdfPkcs7 pkcs7) => this.pkcs7 = pkcs7;

    public X509Certificate GetSigningCertificate() => pkcs7.SigningCertificate;

    /// <summary>The signing-time attribute, else the /M of the signature dictionary.</summary>
    public DateTime GetSignDate() => pkcs7.SignDate;

    /// <summary>The signature time-stamp token, or null.</summary>
    public TimeStampToken GetTimeStampToken() => pkcs7.TimeStampToken;

    /// <summary>The signed bytes still hash to the signed digest, and the signature checks out.</summary>
    public bool VerifySignatureIntegrityAndAuthenticity() => pkcs7.Verify();
}
