// Stand-in for iText 7 (not served by any registry here): a paragraph of text; its lines are
// laid out by iText.Layout.Canvas.
using iText.Kernel.Font;
using iText.Layout.Properties;

namespace iText.Layout.Element;

public class Paragraph
{
    internal readonly string Text;
    internal PdfFont Font;
    internal float FontSize = 12;
    internal VerticalAlignment? VerticalAlignment;

    /// <summary>'\n' in the text starts a new line.</summary>
    public Paragraph(string text) => Text = text ?? "";

    public Paragraph SetFont(PdfFont font)
    {
        Font = font;
        return this;
    }

    public Paragraph SetFontSize(float fontSize)
    {
        FontSize = fontSize;
        return this;
    }

    /// <summary>LEFT, the only alignment there is here, is how Canvas lays lines out.</summary>
    public Paragraph SetTextAlignment(TextAlignment alignment) => this;

    public Paragraph SetVerticalAlignment(VerticalAlignment alignment)
    {
        VerticalAlignment = alignment;
        return this;
    }
}
