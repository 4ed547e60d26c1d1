/*
 * Exercises the public PDF and image calls end to end: stamp placement on rotated pages, repeated
 * signing, base64 image parsing, resizing, repair of a damaged cross-reference table, and the
 * folder access check. Signed output is read back with iTextSharp directly, so the assertions look
 * at the written annotations and signature fields rather than at the call's own result.
 */
using System.Security.Cryptography.X509Certificates;
using DravaTo.Model;
using Xunit;
using ITP = iTextSharp.text.pdf;

namespace DravaTo.Tests;

/// <summary>The public image and PDF calls, and the stamp placement that signing rests on.</summary>
[Collection("service")]
public class PdfTests
{
    private static X509Certificate2 Token => TestFiles.TokenCertificate();

    /// <summary>
    /// Signs into a fresh path and fails the test with the result's Message when Success is false,
    /// so each caller gets the path of a signed file.
    /// </summary>
    private static string Sign(string input, List<SignatureInfo> stamps)
    {
        var output = TestFiles.NewPath();
        var result = PdfSignerUtil.SignPdfMultiple(input, output, Token, null, stamps);
        Assert.True(result.Success, result.Message);
        return output;
    }

    [Fact]
    public void SignPdfMultiple_PlacesStampsWhereShownOnRotatedPages()
    {
        var input = TestFiles.WritePdf(new[] { 0, 90, 180, 270 });
        var stamps = Enumerable.Range(1, 4).Select(page => new SignatureInfo
        {
            Page = page, X = 100, Y = 50, Width = 150, Height = 50, SignType = "TEXT", Text = "Trang " + page
        }).ToList();

        var reader = new ITP.PdfReader(Sign(input, stamps));

        // (x, y) is the stamp's lower left corner on the page as shown; the page is 600x800.
        float[][] expected =
        {
            new float[] { 100, 50, 250, 100 },
            new float[] { 500, 100, 550, 250 },
            new float[] { 350, 700, 500, 750 },
            new float[] { 50, 550, 100, 700 },
        };
        // Each stamp is 150 by 50 at X 100, Y 50 on the page as shown. On the 180° page 3 this
        // maps to x = 600 − 100 − 150 = 350 and y = 800 − 50 − 50 = 700. On the 90° and 270° pages
        // width and height swap, giving a rectangle 50 wide and 150 tall.
        for (int page = 1; page <= 4; page++)
        {
            // The first /Annots entry is an indirect reference and is resolved with GetPdfObject
            // before its /Subtype and /Rect are read.
            var annotation = (ITP.PdfDictionary)ITP.PdfReader.GetPdfObject(reader.GetPageN(page).GetAsArray(ITP.PdfName.Annots)[0]);
            var rect = annotation.GetAsArray(ITP.PdfName.Rect);
            Assert.Equal(ITP.PdfName.Stamp, annotation.GetAsName(ITP.PdfName.Subtype));
            Assert.Equal(expected[page - 1], Enumerable.Range(0, 4).Select(i => rect.GetAsNumber(i).FloatValue).ToArray());
        }
    }

    [Fact]
    public void SignPdfMultiple_SecondSignatureKeepsTheFirstValid_AndPdfAGainsAnOutputIntent()
    {
        var once = Sign(TestFiles.WritePdf(new[] { 0 }, pdfA: true), new List<SignatureInfo>());
        Thread.Sleep(1100); // the field name holds the signing time to the second
        // The signed file is signed again, and both signatures must still verify afterwards.
        var twice = Sign(once, new List<SignatureInfo>());

        var reader = new ITP.PdfReader(twice);
        var fields = reader.AcroFields;
        Assert.Equal(2, fields.GetSignatureNames().Count);
        Assert.All(fields.GetSignatureNames(), name => Assert.True(fields.VerifySignature(name).Verify()));
        Assert.NotNull(reader.Catalog.GetAsArray(ITP.PdfName.Outputintents));
        Assert.True(SignerService.VerifyAllSignatures_EGov_Final(twice).IsAllValid);
    }

    [Fact]
    public void TryParseBase64Image_ReadsDataUrlsAndWebp_RefusesOtherData()
    {
        var png = TestFiles.Image();
        var webp = TestFiles.Image(SkiaSharp.SKEncodedImageFormat.Webp);

        Assert.True(PdfSignerUtil.TryParseBase64Image("data:image/png;base64," + Convert.ToBase64String(png), out var fromUrl));
        Assert.Equal(png, fromUrl);
        // The WebP data has its '=' padding trimmed and still parses, and it comes back as PNG
        // bytes, as the first four bytes show.
        Assert.True(PdfSignerUtil.TryParseBase64Image(Convert.ToBase64String(webp).TrimEnd('='), out var fromWebp));
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, fromWebp.Take(4).ToArray());
        // Three bytes are valid base64 but no image, so the call returns false and sets the output
        // to null.
        Assert.False(PdfSignerUtil.TryParseBase64Image(Convert.ToBase64String(new byte[] { 1, 2, 3 }), out var none));
        Assert.Null(none);
    }

    [Fact]
    public void ResizeImage_GivesAPngOfTheSizeAsked()
    {
        var resized = PdfSignerUtil.ResizeImage(TestFiles.Image(), 80, 10);

        using var image = System.Drawing.Image.FromStream(new MemoryStream(resized));
        Assert.Equal(new System.Drawing.Size(80, 10), image.Size);
        Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, image.RawFormat);
    }

    [Fact]
    public void RepairPdfIfNeeded_RewritesABrokenCrossReferenceTable()
    {
        var good = TestFiles.WritePdf(new[] { 0 });
        var bytes = File.ReadAllBytes(good);
        var text = System.Text.Encoding.ASCII.GetString(bytes);
        // The offset assumes a single newline after "startxref". Setting the first two digits to
        // '9' makes the recorded cross-reference position wrong while the rest of the file stays
        // intact.
        int offset = text.LastIndexOf("startxref", StringComparison.Ordinal) + "startxref\n".Length;
        bytes[offset] = (byte)'9';
        bytes[offset + 1] = (byte)'9';
        var broken = TestFiles.NewPath();
        File.WriteAllBytes(broken, bytes);

        Assert.Equal(good, PdfSignerUtil.RepairPdfIfNeeded(good));
        var repaired = PdfSignerUtil.RepairPdfIfNeeded(broken);
        Assert.NotEqual(broken, repaired);
        Assert.Equal(repaired, PdfSignerUtil.RepairPdfIfNeeded(repaired));
        Assert.Throws<FileNotFoundException>(() => PdfSignerUtil.RepairPdfIfNeeded(broken + ".none"));
    }

    [Fact]
    public void HasReadWriteAccess_FalseWhereNoFolderCanBe()
    {
        var file = TestFiles.NewPath(".txt");
        File.WriteAllText(file, "x");

        Assert.True(SignerService.HasReadWriteAccess(Path.Combine(Path.GetTempPath(), "dravato-rw")));
        // A path under an existing regular file can never be a folder, so access is reported as
        // false.
        Assert.False(SignerService.HasReadWriteAccess(Path.Combine(file, "sub")));
    }
}
