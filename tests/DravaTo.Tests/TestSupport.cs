/*
 * Builds the shared test environment and the input files the tests use. ServiceFixture configures
 * logging first, starts the time-stamp and storage servers on ports 9791 and 9792 with a fresh
 * storage folder, then starts SignerService on 9790; the "service" collection shares one instance
 * across a test class and stops the service on dispose. Parallel runs are switched off for the
 * whole assembly, since the tests share fixed ports and one display. TestFiles finds the token
 * certificate and writes PDFs with chosen page rotations and optional padding or PDF/A metadata,
 * along with small images.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DravaTo.Logging;
using DravaTo.Stubs;
using Xunit;
using ITS = iTextSharp.text;
using ITP = iTextSharp.text.pdf;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravaTo.Tests;

/// <summary>
/// The program's parts as Program joins them: Serilog into the log sink and SignerService on
/// 127.0.0.1:9790, with the time-stamp and storage stand-ins on 9791 and 9792.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    /// <summary>
    /// The trailing slash in the base address lets relative paths such as "ping" or
    /// "signed-file/id" resolve under it.
    /// </summary>
    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:9790/") };
    /// <summary>
    /// A new folder name on each run keeps uploads from different runs apart.
    /// </summary>
    public string StorageDir { get; } = Path.Combine(Path.GetTempPath(), "dravato-storage-" + Guid.NewGuid().ToString("N"));
    private readonly SignerService _service = new();

    public ServiceFixture()
    {
        LoggingSetup.Configure();
        StubServer.Start(9791, 9792, StorageDir);
        _service.Start();
    }

    /// <summary>
    /// The body is parsed as JSON whatever the status code, so refusals are read through their
    /// success and message fields.
    /// </summary>
    public async Task<JsonNode> PostAsync(string path, object body)
    {
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var response = await Http.PostAsync(path, content);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    public void Dispose() => _service.Stop();
}

/// <summary>
/// The name matches the Collection attribute on ServiceTests, which ties that class to this
/// fixture.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>
{
}

internal static class TestFiles
{
    /// <summary>The signing certificate that stubs/token.sh puts into CurrentUser/My.</summary>
    public static X509Certificate2 TokenCertificate()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // Single throws when no matching certificate with a private key is present, or when there
        // is more than one.
        return store.Certificates.Cast<X509Certificate2>()
            .Single(c => c.HasPrivateKey && c.Issuer.Contains("Ban Cơ yếu Chính phủ"));
    }

    /// <summary>
    /// A GUID in the name keeps paths unique; the file goes in the temp folder unless a folder is
    /// given.
    /// </summary>
    public static string NewPath(string suffix = ".pdf", string folder = null) =>
        Path.Combine(folder ?? Path.GetTempPath(), "dravato-test-" + Guid.NewGuid().ToString("N") + suffix);

    /// <summary>
    /// A PDF with a 600x800 page for each rotation given, optionally padded with an unreferenced
    /// stream of random bytes, or declaring PDF/A-1b in its XMP metadata.
    /// </summary>
    public static byte[] Pdf(int[] rotations, int padding = 0, bool pdfA = false)
    {
        // The document is written in two passes: iTextSharp first lays out one page per rotation,
        // then a stamper sets each page's Rotate entry.
        var plain = new MemoryStream();
        var doc = new ITS.Document(new ITS.Rectangle(600, 800));
        var writer = ITP.PdfWriter.GetInstance(doc, plain);
        if (pdfA)
        {
            writer.XmpMetadata = Encoding.UTF8.GetBytes(
                "<?xpacket begin='' id='W5M0MpCehiHzreSzNTczkc9d'?><x:xmpmeta xmlns:x='adobe:ns:meta/'>" +
                "<rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#'><rdf:Description rdf:about='' " +
                "xmlns:pdfaid='http://www.aiim.org/pdfa/ns/id/'><pdfaid:part>1</pdfaid:part>" +
                "<pdfaid:conformance>B</pdfaid:conformance></rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end='w'?>");
        }
        doc.Open();
        for (int i = 0; i < rotations.Length; i++)
        {
            // Page one comes from doc.Open, so a new page is only added from the second rotation
            // on.
            if (i > 0) doc.NewPage();
            doc.Add(new ITS.Paragraph("Trang " + (i + 1)));
        }
        doc.Close();

        var reader = new ITP.PdfReader(plain.ToArray());
        var output = new MemoryStream();
        var stamper = new ITP.PdfStamper(reader, output);
        for (int i = 0; i < rotations.Length; i++)
            reader.GetPageN(i + 1).Put(ITP.PdfName.Rotate, new ITP.PdfNumber(rotations[i]));
        if (padding > 0)
        {
            var random = new byte[padding];
            // Seed 1 makes the padding bytes the same on every run.
            new Random(1).NextBytes(random);
            // The stream is added to the body without any page or object pointing to it, so it
            // only adds size to the file.
            stamper.Writer.AddToBody(new ITP.PdfStream(random));
        }
        stamper.Close();
        return output.ToArray();
    }

    public static string WritePdf(int[] rotations, int padding = 0, bool pdfA = false, string folder = null)
    {
        var path = NewPath(folder: folder);
        File.WriteAllBytes(path, Pdf(rotations, padding, pdfA));
        return path;
    }

    /// <summary>A 40x20 PNG with transparency, drawn with SkiaSharp, or encoded as WEBP.</summary>
    public static byte[] Image(SkiaSharp.SKEncodedImageFormat format = SkiaSharp.SKEncodedImageFormat.Png)
    {
        using var bitmap = new SkiaSharp.SKBitmap(40, 20);
        // Alpha 160 out of 255 gives a half-transparent red fill.
        bitmap.Erase(new SkiaSharp.SKColor(200, 0, 0, 160));
        using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, 90);
        return data.ToArray();
    }
}
