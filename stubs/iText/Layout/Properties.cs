// Stand-in for iText 7 (not served by any registry here): the layout alignments the callers use.
namespace iText.Layout.Properties;

public enum TextAlignment
{
    LEFT,
}

public enum VerticalAlignment
{
    BOTTOM,
}
