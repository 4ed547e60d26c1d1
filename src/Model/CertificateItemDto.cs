/*
 * Data holder for one certificate: names, serial, thumbprint, validity period and certificate data
 * as text.
 */
namespace DravaTo.Model;

public class CertificateItemDto
{
    public string Subject { get; set; }
    public string Issuer { get; set; }
    public string SerialNumber { get; set; }
    public string Thumbprint { get; set; }
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    public string CertData { get; set; }
}
