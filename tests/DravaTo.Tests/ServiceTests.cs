/*
 * Drives the signing service over HTTP as a web page would, through the fixture shared by the
 * "service" collection. It covers the ping and its origin check, certificate listing, raw hash
 * signing and PDF signing of uploaded bytes or home-folder paths. Signed results are fetched back
 * by id and checked with the project's verifier and iText. Further tests check the refusal of
 * inputs with untrusted or altered signatures and the chunked upload of a signed file, which
 * removes it from the service afterwards.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using DravaTo.Model;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;
using ITP = iTextSharp.text.pdf;

namespace DravaTo.Tests;

/// <summary>The HTTP API, as the web page calls it.</summary>
[Collection("service")]
public class ServiceTests
{
    private readonly ServiceFixture _service;

    public ServiceTests(ServiceFixture service) => _service = service;

    /// <summary>
    /// One visible stamp on page 1 at (50, 60), sized 200 by 60; the text holds a br tag, and IMAGE
    /// stamps carry base64 image bytes instead.
    /// </summary>
    private static object Stamp(string type = "TEXT", string image = null) => new
    {
        page = 1, x = 50, y = 60, width = 200, height = 60, signType = type, base64Image = image,
        text = "Ký bởi: [Tên đơn vị/người ký]<br/>Ngày ký: 13/12/2026", fontSize = 10
    };

    /// <summary>
    /// Sends the PDF inline as base64 under a fixed name, with any number of stamp descriptions.
    /// </summary>
    private async Task<JsonNode> SignAsync(byte[] pdf, params object[] stamps) =>
        await _service.PostAsync("sign-pdf", new { fileBase64 = Convert.ToBase64String(pdf), fileName = "a.pdf", listSignatureInfo = stamps });

    [Fact]
    public async Task Ping_AnswersInstalled_OnlyToAllowedOrigins()
    {
        var answer = await _service.PostAsync("ping", new { });
        async Task<HttpStatusCode> FromOrigin(string origin)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "ping") { Content = new StringContent("{}") };
            request.Headers.Add("Origin", origin);
            return (await _service.Http.SendAsync(request)).StatusCode;
        }

        Assert.True((bool)answer["success"]);
        Assert.Equal("DravaTo đã được cài đặt", (string)answer["message"]);
        // The same request is accepted or forbidden depending only on the Origin header.
        Assert.Equal(HttpStatusCode.OK, await FromOrigin("https://vanban.example"));
        Assert.Equal(HttpStatusCode.Forbidden, await FromOrigin("https://khac.example"));
    }

    [Fact]
    public async Task Certificates_ListTheTokenCertificate()
    {
        var answer = JsonNode.Parse(await _service.Http.GetStringAsync("certificates"));

        // Single fails the test if the token certificate is listed zero times or more than once.
        var item = answer["data"].AsArray().Single(c => (string)c["Thumbprint"] == TestFiles.TokenCertificate().Thumbprint);
        Assert.Contains("Ban Cơ yếu Chính phủ", (string)item["Issuer"]);
        Assert.Equal(TestFiles.TokenCertificate().RawData, Convert.FromBase64String((string)item["CertData"]));
    }

    [Fact]
    public async Task SignHash_SignatureVerifiesWithTheCertificate_AndNeedsData()
    {
        var hash = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });

        var answer = await _service.PostAsync("sign-hash", new { dataToBeSigned = Convert.ToBase64String(hash) });
        // This request has no dataToBeSigned, so it must come back as a failure with a message
        // instead of a signature.
        var missing = await _service.PostAsync("sign-hash", new { thumbprint = "x" });

        var cert = new X509Certificate2(Convert.FromBase64String((string)answer["data"]["certData"]));
        var signature = Convert.FromBase64String((string)answer["data"]["signature"]);
        // The signature is checked as PKCS#1 v1.5 over the given SHA-256 digest, so the service
        // must sign the hash as it is, without hashing it again.
        Assert.True(cert.GetRSAPublicKey().VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.False((bool)missing["success"]);
        Assert.Equal("Thiếu tham số dataToBeSigned", (string)missing["message"]);
    }

    [Fact]
    public async Task SignPdf_OneFile_GivesASignedFileThatVerifies()
    {
        var answer = await SignAsync(TestFiles.Pdf(new[] { 0 }), Stamp());

        Assert.True((bool)answer["success"], (string)answer["message"]);
        var signed = await _service.Http.GetByteArrayAsync("signed-file/" + (string)answer["signedFileId"]);
        // signedSize in the answer must match the number of bytes the download returns.
        Assert.Equal((long)answer["signedSize"], signed.Length);
        var path = TestFiles.NewPath();
        File.WriteAllBytes(path, signed);
        // The written copy goes through the service's own verifier and then through iText.
        var result = SignerService.VerifyAllSignatures_EGov_Final(path);
        Assert.True(result.IsAllValid);
        Assert.Empty(result.InvalidSignatures);
        using var doc = new iText.Kernel.Pdf.PdfDocument(new iText.Kernel.Pdf.PdfReader(path));
        var signatures = new iText.Signatures.SignatureUtil(doc);
        // Exactly one signature is expected, and it must carry a time-stamp token, which the
        // time-stamp server started by the fixture provides.
        Assert.NotNull(signatures.ReadSignatureData(signatures.GetSignatureNames().Single()).GetTimeStampToken());
    }

    [Fact]
    public async Task SignPdf_SeveralFiles_AnswersPerFile()
    {
        // Two files are placed under the user profile and one in the temp folder; only the first
        // two are expected to be found.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var first = TestFiles.WritePdf(new[] { 0 }, folder: home);
        var second = TestFiles.WritePdf(new[] { 0, 90 }, folder: home);
        var outsideHome = TestFiles.WritePdf(new[] { 0 });

        var answer = await _service.PostAsync("sign-pdf", new
        {
            isMultipleSign = true,
            listSignFile = new[] { new { filePath = first, code = "A" }, new { filePath = second, code = "B" }, new { filePath = outsideHome, code = "C" } },
            listSignatureInfo = new[] { Stamp("IMAGE", Convert.ToBase64String(TestFiles.Image())) }
        });
        File.Delete(first);
        File.Delete(second);

        var results = answer["data"].AsArray();
        // Results keep the order and codes of the request, including the one that failed.
        Assert.Equal(new[] { "A", "B", "C" }, results.Select(r => (string)r["code"]));
        Assert.All(results.Take(2), r => Assert.True((bool)r["success"], (string)r["message"]));
        // The failed entry reports the full path it could not use.
        Assert.Equal("Không tìm thấy file: " + outsideHome, (string)results[2]["message"]);
        var signed = await _service.Http.GetByteArrayAsync("signed-file/" + (string)results[1]["signedFileId"]);
        Assert.Equal((long)results[1]["signedSize"], signed.Length);
    }

    [Fact]
    public async Task SignPdf_RefusesUploadUrlAndInputWithUntrustedOrModifiedSignature()
    {
        // Any request carrying uploadUrl is refused before the file is looked at.
        var withUrl = await _service.PostAsync("sign-pdf", new { fileBase64 = "JVBERi0=", uploadUrl = "http://127.0.0.1:9792/x" });
        Assert.False((bool)withUrl["success"]);
        Assert.StartsWith("uploadUrl không còn dùng", (string)withUrl["message"]);

        // An earlier signature by a self-signed certificate that no trusted root vouches for.
        var keys = new RsaKeyPairGenerator();
        keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
        var pair = keys.GenerateKeyPair();
        var generator = new X509V3CertificateGenerator();
        var name = new X509Name("CN=Untrusted");
        generator.SetSerialNumber(BigInteger.One);
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
        generator.SetPublicKey(pair.Public);
        var cert = new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private)).GetEncoded());
        var rsa = DotNetUtilities.ToRSA((RsaPrivateCrtKeyParameters)pair.Private);
        var signedByOther = TestFiles.NewPath();
        // The project's signer applies this earlier signature with an empty stamp list.
        Assert.True(PdfSignerUtil.SignPdfMultiple(TestFiles.WritePdf(new[] { 0 }), signedByOther, cert, rsa, new List<SignatureInfo>()).Success);

        var answer = await SignAsync(File.ReadAllBytes(signedByOther), Stamp());

        Assert.False((bool)answer["success"]);
        Assert.Contains("Chuỗi chứng thư không tin cậy", (string)answer["message"]);

        // Signed by the token, then changed inside the signed bytes, or by a later revision.
        var signed = await _service.Http.GetByteArrayAsync("signed-file/" + (string)(await SignAsync(TestFiles.Pdf(new[] { 0 }), Stamp()))["signedFileId"]);
        // The copy gets byte 7 raised by one, near the start of the file, while the original stays
        // intact.
        var changedBytes = (byte[])signed.Clone();
        changedBytes[7]++;
        var changedLater = new MemoryStream();
        // Append mode writes the new Title as an incremental revision after the signed bytes and
        // leaves them untouched.
        var stamper = new ITP.PdfStamper(new ITP.PdfReader(signed), changedLater, '\0', true);
        stamper.MoreInfo = new System.util.NullValueDictionary<string, string> { ["Title"] = "Đã sửa" };
        stamper.Close();
        // Both inputs must be refused with the same message.
        foreach (var changed in new[] { changedBytes, changedLater.ToArray() })
        {
            var refused = await SignAsync(changed, Stamp());
            Assert.False((bool)refused["success"]);
            Assert.Contains("Tài liệu đã bị thay đổi sau khi ký", (string)refused["message"]);
        }
    }

    [Fact]
    public async Task SignedFile_UnknownId_Is404()
    {
        var response = await _service.Http.GetAsync("signed-file/khong-co");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task UploadSigned_PutsThePartsThatJoinToTheFile_ThenForgetsIt()
    {
        // About 3.3 MB of padding makes the signed file large enough that the test expects it to
        // need three parts.
        var answer = await SignAsync(TestFiles.Pdf(new[] { 0 }, padding: 3_300_000), Stamp());
        string id = (string)answer["signedFileId"];
        var signed = await _service.Http.GetByteArrayAsync("signed-file/" + id);
        var folder = Guid.NewGuid().ToString("N");
        var parts = Enumerable.Range(0, 3).Select(i => new { index = i, url = $"http://127.0.0.1:9792/bucket/{folder}/{i}" }).ToArray();

        // The parts are sent in reverse order, so the service must place each chunk by its index
        // rather than by list position.
        var upload = await _service.PostAsync("upload-signed", new { signedFileId = id, accessToken = "t", parts = parts.Reverse() });

        Assert.True((bool)upload["success"], (string)upload["message"]);
        // The storage server writes each part under StorageDir, following the URL path, so reading
        // parts 0, 1 and 2 in turn must rebuild the signed bytes.
        var joined = Enumerable.Range(0, 3).SelectMany(i => File.ReadAllBytes(Path.Combine(_service.StorageDir, "bucket", folder, i.ToString()))).ToArray();
        Assert.Equal(signed, joined);
        // A successful upload makes the service drop the file, so the id then answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _service.Http.GetAsync("signed-file/" + id)).StatusCode);
    }

    [Fact]
    public async Task UploadSigned_RefusesWrongCountGapAndUnknownId()
    {
        var answer = await SignAsync(TestFiles.Pdf(new[] { 0 }), Stamp());
        string id = (string)answer["signedFileId"];
        // Each part points under /refused/, so any write reaching storage would create that
        // folder.
        object Part(int i) => new { index = i, url = "http://127.0.0.1:9792/refused/" + i };

        // A small signed file is expected to need one part, so two parts are too many; a lone part
        // 1 leaves index 0 missing.
        var tooMany = await _service.PostAsync("upload-signed", new { signedFileId = id, parts = new[] { Part(0), Part(1) } });
        var gap = await _service.PostAsync("upload-signed", new { signedFileId = id, parts = new[] { Part(1) } });
        var unknown = await _service.PostAsync("upload-signed", new { signedFileId = "khong-co", parts = new[] { Part(0) } });

        Assert.StartsWith("Cần 1 mảnh", (string)tooMany["message"]);
        Assert.StartsWith("Danh sách mảnh không liên tục", (string)gap["message"]);
        Assert.StartsWith("Không tìm thấy tệp đã ký", (string)unknown["message"]);
        Assert.All(new[] { tooMany, gap, unknown }, a => Assert.False((bool)a["success"]));
        // None of the refused requests may write anything to storage.
        Assert.False(Directory.Exists(Path.Combine(_service.StorageDir, "refused")));
    }
}
