// Stand-in for iText 7 (not served by any registry here): annotations, recorded here and
// written through iTextSharp.LGPLv2.Core when PdfPage.AddAnnotation adds them to a page.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Xobject;
using TS = iTextSharp.text.pdf;

namespace iText.Kernel.Pdf.Annot;

public abstract class PdfAnnotation
{
    /// <summary>Annotation flag: print the annotation when the page is printed.</summary>
    public const int PRINT = 4;

    private readonly TS.PdfDictionary entries = new();
    private readonly Rectangle rect;
    private PdfFormXObject normalAppearance;

    protected PdfAnnotation(Rectangle rect, TS.PdfName subtype)
    {
        this.rect = rect;
        entries.Put(TS.PdfName.Subtype, subtype);
    }

    public PdfAnnotation SetNormalAppearance(PdfDictionary appearance)
    {
        normalAppearance = appearance.Owner as PdfFormXObject
            ?? throw new ArgumentException("The appearance must be the PdfObject of a PdfFormXObject.", nameof(appearance));
        return this;
    }

    public PdfAnnotation SetFlags(int flags) => Set(TS.PdfName.F, new TS.PdfNumber(flags));

    public PdfAnnotation SetBorder(PdfAnnotationBorder border) => Set(TS.PdfName.Border, border.Array);

    public PdfAnnotation SetContents(string contents) => Set(TS.PdfName.Contents, new TS.PdfString(contents, TS.PdfObject.TEXT_UNICODE));

    public PdfAnnotation Put(PdfName key, PdfObject value) => Set(key.Name, value.Obj);

    private PdfAnnotation Set(TS.PdfName key, TS.PdfObject value)
    {
        entries.Put(key, value);
        return this;
    }

    /// <summary>
    /// Writes the annotation into the page's /Annots. The /Rect is kept as given: the annotation
    /// is marked used before PdfStamper.AddAnnotation, which would otherwise turn it for /Rotate.
    /// </summary>
    internal void AddTo(PdfDocument document, int page)
    {
        var writer = document.Writer;
        var annotation = new TS.PdfAnnotation(writer, rect.ToSharp());
        annotation.Merge(entries);
        if (normalAppearance != null)
        {
            annotation.SetAppearance(TS.PdfAnnotation.AppearanceNormal, normalAppearance.Materialize(document));
        }
        annotation.SetUsed();
        document.Stamper.AddAnnotation(annotation, page);
        writer.AddToBody(annotation, annotation.IndirectReference);
    }
}

public class PdfStampAnnotation : PdfAnnotation
{
    public PdfStampAnnotation(Rectangle rect) : base(rect, TS.PdfName.Stamp) { }
}

public class PdfAnnotationBorder
{
    internal readonly TS.PdfBorderArray Array;

    public PdfAnnotationBorder(float hRadius, float vRadius, float width) => Array = new TS.PdfBorderArray(hRadius, vRadius, width);
}
