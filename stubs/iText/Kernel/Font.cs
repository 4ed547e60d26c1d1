// Stand-in for iText 7 (not served by any registry here): fonts, as iTextSharp BaseFonts.
using TS = iTextSharp.text.pdf;

namespace iText.Kernel.Font;

public class PdfFont
{
    internal readonly TS.BaseFont BaseFont;

    internal PdfFont(TS.BaseFont baseFont) => BaseFont = baseFont;
}

public static class PdfFontFactory
{
    /// <summary>
    /// Loads a TrueType/OpenType font file, embedded (subset) with Identity-H encoding so any
    /// Unicode text it covers, Vietnamese included, can be shown.
    /// </summary>
    public static PdfFont CreateFont(string fontProgram) =>
        new(TS.BaseFont.CreateFont(fontProgram, TS.BaseFont.IDENTITY_H, TS.BaseFont.EMBEDDED));
}
