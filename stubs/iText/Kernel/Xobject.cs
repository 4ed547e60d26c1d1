// Stand-in for iText 7 (not served by any registry here): form and image XObjects, backed by
// an iTextSharp PdfTemplate and an iTextSharp Image.
using iText.IO.Image;
using iText.Kernel.Geom;
using TS = iTextSharp.text.pdf;

namespace iText.Kernel.Pdf.Xobject;

/// <summary>
/// A form XObject. Its iTextSharp template needs the document's writer, so it is made when a
/// PdfCanvas draws on it or when an annotation uses it, whichever comes first.
/// </summary>
public class PdfFormXObject
{
    private readonly Rectangle bBox;
    private readonly PdfDictionary dictionary = new();
    private TS.PdfTemplate template;
    private bool registered;

    public PdfFormXObject(Rectangle bBox)
    {
        this.bBox = bBox;
        dictionary.Owner = this;
    }

    /// <summary>Entries put here are carried over to the written form (/Group is supported).</summary>
    public PdfDictionary GetPdfObject() => dictionary;

    internal TS.PdfTemplate GetTemplate(PdfDocument document)
    {
        if (template == null)
        {
            template = TS.PdfTemplate.CreateTemplate(document.Writer, bBox.GetWidth(), bBox.GetHeight());
            template.BoundingBox = bBox.ToSharp();
        }
        return template;
    }

    /// <summary>Returns the template, queued to be written with the document's shared objects.</summary>
    internal TS.PdfTemplate Materialize(PdfDocument document)
    {
        var form = GetTemplate(document);
        if (dictionary.Dict.GetAsDict(TS.PdfName.Group) is { } group)
        {
            var transparencyGroup = new TS.PdfTransparencyGroup();
            transparencyGroup.Merge(group);
            form.Group = transparencyGroup;
        }
        if (!registered)
        {
            // Templates are written only once something draws them; a throwaway template that
            // draws this one registers it with the writer without touching any page.
            TS.PdfTemplate.CreateTemplate(document.Writer, 0, 0).AddTemplate(form, 0, 0);
            registered = true;
        }
        return form;
    }
}

/// <summary>An image XObject; written when a PdfCanvas draws it.</summary>
public class PdfImageXObject
{
    private static readonly TS.PdfName[] PreviewOnly = { TS.PdfName.TYPE, TS.PdfName.Subtype, TS.PdfName.Smask, TS.PdfName.Mask };

    internal readonly iTextSharp.text.Image Image;
    private readonly PdfDictionary dictionary;

    public PdfImageXObject(ImageData image)
    {
        Image = image.Image;
        // A preview of the image dictionary, so that ContainsKey answers as for the written image.
        var preview = new TS.PdfDictionary(TS.PdfName.Xobject);
        preview.Put(TS.PdfName.Subtype, TS.PdfName.Image);
        if (Image.ImageMask != null)
        {
            // Only a marker (iTextSharp drops null values); the real reference is written with the image.
            preview.Put(Image.Smask ? TS.PdfName.Smask : TS.PdfName.Mask, TS.PdfBoolean.Pdftrue);
        }
        dictionary = new PdfDictionary(preview);
    }

    /// <summary>/Interpolate and other entries put here go into the written image dictionary.</summary>
    public PdfDictionary GetPdfObject() => dictionary;

    /// <summary>Hands entries put on the dictionary over to the iTextSharp image before it is written.</summary>
    internal iTextSharp.text.Image Prepare()
    {
        foreach (var key in dictionary.Dict.Keys)
        {
            var value = dictionary.Dict.Get(key);
            if (key.Equals(TS.PdfName.Interpolate))
            {
                Image.Interpolation = value is TS.PdfBoolean { BooleanValue: true };
            }
            // Additional is merged into the image dictionary (by iTextSharp, for decoded images).
            if (!PreviewOnly.Contains(key))
            {
                (Image.Additional ??= new TS.PdfDictionary()).Put(key, value);
            }
        }
        return Image;
    }
}
