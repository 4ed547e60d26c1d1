/*
 * Checks the certificate lookups against the test token certificate that TestFiles provides in
 * CurrentUser/My. It covers the store listing, lookup by provider name, candidate selection and
 * loading from config.json. The class is in the "service" collection, so xUnit runs its tests one
 * at a time alongside the other classes there, which share that store and config.json.
 */
using Xunit;

namespace DravaTo.Tests;

/// <summary>The public certificate calls, over the token stand-in in CurrentUser/My.</summary>
[Collection("service")]
public class CertificateTests
{
    private static readonly string Thumbprint = TestFiles.TokenCertificate().Thumbprint;

    [Fact]
    public void CertificateLookups_FindTheToken()
    {
        var listed = PdfSignerUtil.GetAvailableCertificates().Single(c => c.Thumbprint == Thumbprint);
        Assert.True(listed.HasPrivateKey);
        Assert.Equal("CurrentUser/My", listed.StoreLocation);

        Assert.Equal(Thumbprint, PdfSignerUtil.LoadCertificateByProvider("Nguyễn Văn Thử").Thumbprint);
        // Lookup failures come back as a plain Exception wrapping the cause. Assert.Throws needs
        // exactly Exception, so the InnerException type is checked separately.
        var missing = Assert.Throws<Exception>(() => PdfSignerUtil.LoadCertificateByProvider("Không có ai"));
        Assert.IsType<InvalidOperationException>(missing.InnerException);

        var candidates = SignerService.GetCandidateSigningCertificates();
        Assert.Contains(candidates, c => c.Thumbprint == Thumbprint);
        Assert.Equal(Thumbprint, SignerService.SelectCertificateWithWindowsUI(false).Thumbprint);
        Assert.Null(SignerService.AutoSelectUsbTokenCert(new List<System.Security.Cryptography.X509Certificates.X509Certificate2>(), out var reason));
        Assert.Equal("Danh sách chứng thư rỗng", reason);
        Assert.False(PdfSignerUtil.IsTokenConnected());
    }

    [Fact]
    public void LoadCertificateFromConfig_NeedsACertName()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        try
        {
            // An empty JSON object carries no certificate name. The finally removes the file so
            // that later tests start without a config.json.
            File.WriteAllText(path, "{}");
            var error = Assert.Throws<Exception>(() => PdfSignerUtil.LoadCertificateFromConfig());
            Assert.IsType<InvalidOperationException>(error.InnerException);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
