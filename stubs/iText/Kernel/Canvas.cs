// Stand-in for iText 7 (not served by any registry here): a content stream drawn through the
// iTextSharp PdfTemplate behind a form XObject.
using iText.Kernel.Pdf.Xobject;
using TS = iTextSharp.text.pdf;

namespace iText.Kernel.Pdf.Canvas;

public class PdfCanvas
{
    internal readonly TS.PdfContentByte Content;

    /// <summary>Draws into the form, whose resources are written by the document's writer.</summary>
    public PdfCanvas(PdfFormXObject xObj, PdfDocument document)
    {
        Content = xObj.GetTemplate(document);
    }

    public PdfCanvas ConcatMatrix(double a, double b, double c, double d, double e, double f)
    {
        Content.ConcatCtm((float)a, (float)b, (float)c, (float)d, (float)e, (float)f);
        return this;
    }

    /// <summary>Paints the image with the matrix [a b c d e f] mapping its unit square.</summary>
    public PdfCanvas AddXObjectWithTransformationMatrix(PdfImageXObject xObject, float a, float b, float c, float d, float e, float f)
    {
        Content.AddImage(xObject.Prepare(), a, b, c, d, e, f);
        return this;
    }

    /// <summary>Nothing to free: the template is written with the document.</summary>
    public void Release() { }
}
