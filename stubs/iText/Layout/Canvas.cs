// Stand-in for iText 7 (not served by any registry here): lays paragraphs out in a rectangle of
// a PdfCanvas, with iTextSharp's ColumnText doing the line wrapping.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas;
using iText.Layout.Element;
using iText.Layout.Properties;
using TS = iTextSharp.text.pdf;

namespace iText.Layout;

public class Canvas : IDisposable
{
    // Line height as a multiple of the font size.
    private const float LeadingFactor = 1.2f;

    private readonly PdfCanvas pdfCanvas;
    private readonly Rectangle area;

    public Canvas(PdfCanvas pdfCanvas, Rectangle rootArea)
    {
        this.pdfCanvas = pdfCanvas;
        area = rootArea;
    }

    /// <summary>
    /// Draws the paragraph now: lines wrap at the area's width, start at its top, or sit at its
    /// bottom with VerticalAlignment.BOTTOM. Lines that do not fit are left out.
    /// </summary>
    public Canvas Add(Paragraph paragraph)
    {
        var baseFont = paragraph.Font?.BaseFont
            ?? TS.BaseFont.CreateFont(TS.BaseFont.HELVETICA, TS.BaseFont.WINANSI, TS.BaseFont.NOT_EMBEDDED);
        var font = new iTextSharp.text.Font(baseFont, paragraph.FontSize);
        float leading = paragraph.FontSize * LeadingFactor;

        TS.ColumnText Column(float down)
        {
            var column = new TS.ColumnText(pdfCanvas.Content);
            column.SetSimpleColumn(new iTextSharp.text.Phrase(paragraph.Text, font),
                area.GetLeft(), area.GetBottom() - down, area.GetRight(), area.GetTop() - down,
                leading, iTextSharp.text.Element.ALIGN_LEFT);
            return column;
        }

        float shift = 0;
        if (paragraph.VerticalAlignment == VerticalAlignment.BOTTOM)
        {
            // A dry run finds the last baseline; the block then moves down until its
            // descender touches the bottom edge.
            var dryRun = Column(0);
            if (!TS.ColumnText.HasMoreText(dryRun.Go(true)))
            {
                float descent = -baseFont.GetFontDescriptor(TS.BaseFont.DESCENT, paragraph.FontSize);
                shift = Math.Max(0, dryRun.YLine - descent - area.GetBottom());
            }
        }
        Column(shift).Go();
        return this;
    }

    public void Dispose() { }
}
