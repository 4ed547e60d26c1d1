// Stand-in for iText 7 (not served by any registry here): image decoding through iTextSharp's
// Image.GetInstance (PNG, JPEG, GIF, BMP, TIFF, JPEG 2000, WMF; WEBP and others throw).
namespace iText.IO.Image;

public class ImageData
{
    internal readonly iTextSharp.text.Image Image;

    internal ImageData(iTextSharp.text.Image image) => Image = image;

    /// <summary>Width in pixels.</summary>
    public float GetWidth() => Image.Width;

    /// <summary>Height in pixels.</summary>
    public float GetHeight() => Image.Height;
}

public static class ImageDataFactory
{
    /// <summary>Decodes the bytes; throws for a format that cannot be read.</summary>
    public static ImageData Create(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 4)
        {
            throw new ArgumentException("Image data is missing or too short.", nameof(bytes));
        }
        return new ImageData(iTextSharp.text.Image.GetInstance(bytes));
    }
}
