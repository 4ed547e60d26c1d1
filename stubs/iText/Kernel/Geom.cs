// Stand-in for iText 7 (not served by any registry here): the rectangle type of
// iText.Kernel.Geom, lower-left corner plus size.
namespace iText.Kernel.Geom;

public class Rectangle
{
    private readonly float x, y, width, height;

    public Rectangle(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }

    public Rectangle(float width, float height) : this(0, 0, width, height) { }

    public float GetX() => x;
    public float GetY() => y;
    public float GetWidth() => width;
    public float GetHeight() => height;
    public float GetLeft() => x;
    public float GetBottom() => y;
    public float GetRight() => x + width;
    public float GetTop() => y + height;

    internal iTextSharp.text.Rectangle ToSharp() => new(x, y, x + width, y + height);

    internal static Rectangle FromSharp(iTextSharp.text.Rectangle r) => new(r.Left, r.Bottom, r.Width, r.Height);
}
