// Stand-in for iText 7 (not served by any registry here): the iText.Kernel.Pdf types the
// callers use, each handing the work on to iTextSharp.LGPLv2.Core (PdfReader, PdfStamper).
using System.Reflection;
using System.Text.RegularExpressions;
using iText.Kernel.Exceptions;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Annot;
using TS = iTextSharp.text.pdf;

namespace iText.Kernel.Pdf;

/// <summary>Opens a PDF for reading; the document built on it owns the parsing.</summary>
public class PdfReader : IDisposable
{
    internal readonly TS.PdfReader Reader;

    public PdfReader(string filename) => Reader = new TS.PdfReader(filename);

    public void Dispose() => Reader.Close();
}

/// <summary>Destination of a document that is written (a stream, or a file it creates).</summary>
public class PdfWriter : IDisposable
{
    internal readonly Stream Stream;

    public PdfWriter(Stream stream) => Stream = stream ?? throw new ArgumentNullException(nameof(stream));

    public PdfWriter(string filename) : this(new FileStream(filename, FileMode.Create, FileAccess.Write)) { }

    public void Dispose() => Stream.Dispose();
}

public class StampingProperties
{
    internal bool Append;

    /// <summary>Writes changes as an incremental update after the original bytes.</summary>
    public StampingProperties UseAppendMode()
    {
        Append = true;
        return this;
    }
}

/// <summary>
/// A document being read (reader only) or changed (reader plus writer, through an iTextSharp
/// PdfStamper: incremental in append mode, a full rewrite otherwise).
/// </summary>
public class PdfDocument : IDisposable
{
    // PdfStamperImp.MarkUsed is not public; in append mode it decides which existing objects
    // are written again in the new revision.
    private static readonly MethodInfo MarkUsedMethod = typeof(TS.PdfStamperImp).GetMethod(
        "MarkUsed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
        null, new[] { typeof(TS.PdfObject) }, null);

    internal readonly TS.PdfReader Reader;
    internal readonly TS.PdfStamper Stamper;
    private readonly bool ownsStamper;
    private bool closed;

    public PdfDocument(PdfReader reader) => Reader = reader.Reader;

    public PdfDocument(PdfReader reader, PdfWriter writer) : this(reader, writer, new StampingProperties()) { }

    public PdfDocument(PdfReader reader, PdfWriter writer, StampingProperties properties)
    {
        Reader = reader.Reader;
        CheckAppendable(Reader, properties.Append);
        Stamper = new TS.PdfStamper(Reader, writer.Stream, '\0', properties.Append);
        ownsStamper = true;
    }

    /// <summary>Used by PdfSigner: the stamper belongs to the signature.</summary>
    internal PdfDocument(TS.PdfReader reader, TS.PdfStamper stamper)
    {
        Reader = reader;
        Stamper = stamper;
    }

    internal static void CheckAppendable(TS.PdfReader reader, bool append)
    {
        if (append && reader.IsRebuilt())
        {
            throw new PdfException("Append mode requires a document without errors, even if recovery is possible.");
        }
    }

    internal TS.PdfWriter Writer => Stamper?.Writer ?? throw new InvalidOperationException("The document is open for reading only.");

    internal void MarkUsed(TS.PdfObject obj) => MarkUsedMethod.Invoke(Writer, new object[] { obj });

    public int GetNumberOfPages() => Reader.NumberOfPages;

    public PdfPage GetPage(int pageNum)
    {
        if (pageNum < 1 || pageNum > Reader.NumberOfPages)
        {
            throw new PdfException($"Requested page number {pageNum} is out of bounds.");
        }
        return new PdfPage(this, pageNum);
    }

    public PdfCatalog GetCatalog() => new(new PdfDictionary(Reader.Catalog));

    /// <summary>Adds the intent to the catalogue's /OutputIntents, in the revision being written.</summary>
    public void AddOutputIntent(PdfOutputIntent outputIntent)
    {
        var writer = Writer;
        var intent = outputIntent.Dict;
        var profile = TS.IccProfile.GetInstance(outputIntent.IccBytes);
        intent.Put(TS.PdfName.Destoutputprofile, writer.AddToBody(new TS.PdfIccBased(profile)).IndirectReference);

        var catalog = Reader.Catalog;
        if (TS.PdfReader.GetPdfObject(catalog.Get(TS.PdfName.Outputintents)) is TS.PdfArray intents)
        {
            intents.Add(intent);
            MarkUsed(intents);
        }
        else
        {
            catalog.Put(TS.PdfName.Outputintents, new TS.PdfArray(intent));
        }
        MarkUsed(catalog);
    }

    /// <summary>Writes the document out (once); the reader is released too.</summary>
    public void Close()
    {
        if (closed)
        {
            return;
        }
        closed = true;
        if (ownsStamper)
        {
            Stamper.Close();
        }
        Reader.Close();
    }

    public void Dispose() => Close();
}

public class PdfCatalog
{
    private readonly PdfDictionary dictionary;

    internal PdfCatalog(PdfDictionary dictionary) => this.dictionary = dictionary;

    public PdfDictionary GetPdfObject() => dictionary;
}

public class PdfPage
{
    private readonly PdfDocument document;
    private readonly int number;

    internal PdfPage(PdfDocument document, int number)
    {
        this.document = document;
        this.number = number;
    }

    /// <summary>The /CropBox, or the /MediaBox when the page has none.</summary>
    public Rectangle GetCropBox() => Rectangle.FromSharp(document.Reader.GetCropBox(number));

    public Rectangle GetMediaBox() => Rectangle.FromSharp(document.Reader.GetPageSize(number));

    public int GetRotation() => document.Reader.GetPageRotation(number);

    /// <summary>Adds the annotation with its /Rect exactly as given (no rotation applied).</summary>
    public PdfPage AddAnnotation(PdfAnnotation annotation)
    {
        annotation.AddTo(document, number);
        return this;
    }
}

/// <summary>Wrapper over an iTextSharp object; indirect references are resolved on reading.</summary>
public class PdfObject
{
    internal readonly TS.PdfObject Obj;

    internal PdfObject(TS.PdfObject obj) => Obj = obj;

    internal static PdfObject Wrap(TS.PdfObject obj) => TS.PdfReader.GetPdfObject(obj) switch
    {
        null => null,
        TS.PdfDictionary d => new PdfDictionary(d),
        TS.PdfArray a => new PdfArray(a),
        TS.PdfName n => new PdfName(n),
        var o => new PdfObject(o),
    };
}

public class PdfDictionary : PdfObject
{
    /// <summary>The XObject this dictionary describes, when it stands for one.</summary>
    internal object Owner;

    public PdfDictionary() : base(new TS.PdfDictionary()) { }

    internal PdfDictionary(TS.PdfDictionary dictionary) : base(dictionary) { }

    internal TS.PdfDictionary Dict => (TS.PdfDictionary)Obj;

    public void Put(PdfName key, PdfObject value) => Dict.Put(key.Name, value.Obj);

    public PdfObject Get(PdfName key) => Wrap(Dict.Get(key.Name));

    public PdfArray GetAsArray(PdfName key) => Get(key) as PdfArray;

    public PdfName GetAsName(PdfName key) => Get(key) as PdfName;

    public bool ContainsKey(PdfName key) => Dict.Contains(key.Name);
}

public class PdfArray : PdfObject
{
    internal PdfArray(TS.PdfArray array) : base(array) { }

    public int Size() => ((TS.PdfArray)Obj).Size;

    public PdfDictionary GetAsDictionary(int index) => Wrap(((TS.PdfArray)Obj)[index]) as PdfDictionary;
}

public class PdfName : PdfObject
{
    public static readonly PdfName Interpolate = new(TS.PdfName.Interpolate);
    public static readonly PdfName SMask = new(TS.PdfName.Smask);
    public static readonly PdfName Type = new(TS.PdfName.TYPE);
    public static readonly PdfName Group = new(TS.PdfName.Group);
    public static readonly PdfName S = new(TS.PdfName.S);
    public static readonly PdfName Transparency = new(TS.PdfName.Transparency);
    public static readonly PdfName CS = new(TS.PdfName.Cs);
    public static readonly PdfName DeviceRGB = new(TS.PdfName.Devicergb);
    public static readonly PdfName M = new(TS.PdfName.M);
    public static readonly PdfName OutputIntents = new(TS.PdfName.Outputintents);
    public static readonly PdfName GTS_PDFA1 = new(TS.PdfName.GtsPdfa1);
    public static readonly PdfName DestOutputProfile = new(TS.PdfName.Destoutputprofile);

    internal PdfName(TS.PdfName name) : base(name) { }

    internal TS.PdfName Name => (TS.PdfName)Obj;

    public override bool Equals(object obj) => obj is PdfName other && Name.Equals(other.Name);

    public override int GetHashCode() => Name.GetHashCode();
}

public class PdfBoolean : PdfObject
{
    public static readonly PdfBoolean FALSE = new(TS.PdfBoolean.Pdffalse);

    private PdfBoolean(TS.PdfBoolean value) : base(value) { }
}

public class PdfDate
{
    private readonly DateTime date;

    public PdfDate(DateTime date) => this.date = date;

    /// <summary>The date as a PDF date string, D:YYYYMMDDHHmmSS+HH'mm'.</summary>
    public PdfObject GetPdfObject() => new(new TS.PdfDate(date));
}

/// <summary>A /GTS_PDFA1 output intent whose /DestOutputProfile is the given ICC profile.</summary>
public class PdfOutputIntent
{
    internal readonly TS.PdfDictionary Dict = new(TS.PdfName.Outputintent);
    internal readonly byte[] IccBytes;

    public PdfOutputIntent(string outputConditionIdentifier, string outputCondition, string registryName, string info, Stream iccStream)
    {
        Dict.Put(TS.PdfName.S, TS.PdfName.GtsPdfa1);
        Dict.Put(TS.PdfName.Outputconditionidentifier, Text(outputConditionIdentifier));
        Dict.Put(TS.PdfName.Outputcondition, Text(outputCondition));
        Dict.Put(TS.PdfName.Registryname, Text(registryName));
        Dict.Put(TS.PdfName.Info, Text(info));
        using var buffer = new MemoryStream();
        iccStream.CopyTo(buffer);
        IccBytes = buffer.ToArray();
    }

    // A null value leaves the entry out.
    private static TS.PdfString Text(string value) => value == null ? null : new TS.PdfString(value);
}

/// <summary>PDF/A part and conformance letter, as declared in the XMP metadata.</summary>
public sealed class PdfAConformanceLevel
{
    private readonly string name;

    private PdfAConformanceLevel(string name) => this.name = name;

    public override string ToString() => name;

    /// <summary>Reads pdfaid:part (attribute or element form); null when it is absent.</summary>
    internal static PdfAConformanceLevel FromXmp(byte[] xmp)
    {
        string text = xmp == null ? "" : System.Text.Encoding.UTF8.GetString(xmp);
        string Find(string key) => Regex.Match(text, @"pdfaid:" + key + @"\s*(?:=\s*[""']|>)\s*([^""'<\s]+)").Groups[1].Value;
        string part = Find("part");
        return part.Length == 0 ? null : new PdfAConformanceLevel("PDF/A-" + part + Find("conformance"));
    }
}
