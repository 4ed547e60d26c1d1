// Stand-in for iText 7 (not served by any registry here): the PDF/A document type, here the
// document PdfSigner stamps into, reporting the conformance its XMP metadata declares.
using iText.Kernel.Pdf;
using TS = iTextSharp.text.pdf;

namespace iText.Pdfa;

public class PdfADocument : PdfDocument
{
    private readonly PdfAConformanceLevel conformanceLevel;

    internal PdfADocument(TS.PdfReader reader, TS.PdfStamper stamper) : base(reader, stamper)
    {
        conformanceLevel = PdfAConformanceLevel.FromXmp(reader.Metadata);
    }

    /// <summary>From pdfaid:part / pdfaid:conformance in the XMP; null when not PDF/A.</summary>
    public PdfAConformanceLevel GetConformanceLevel() => conformanceLevel;
}
