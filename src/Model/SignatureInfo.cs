namespace DravaTo.Model;

/// <summary>
/// One visible signature: page, box position and size, image size, a type, a base64 image, text and
/// font size.
/// </summary>
public class SignatureInfo
{
    public int Page { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float ImageWidth { get; set; }
    public float ImageHeight { get; set; }
    public string SignType { get; set; }
    public string Base64Image { get; set; }
    public string Text { get; set; }
    public int FontSize { get; set; }
}
